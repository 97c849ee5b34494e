// Stand-in for the game's own code (namespace RoR2), which is not rebuilt here: the body catalog,
// the components and skin data that the plug-in reads and writes, the content and the language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        // The game's side: one skin array per body, the one its model's ModelSkinController holds.
        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        // Fills in the skin at creation, as the game's does.
        private void Awake()
        {
            rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            meshReplacements = Array.Empty<MeshReplacement>();
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivation { }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // Reloads the language's strings, so any set before are dropped; kept out of line so that
        // a detour reaches every call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings() => strings.Clear();

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string localizedString) ? localizedString : token;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
