/*
 * Adds a new skin to the Bandit2Body character at startup. Start loads an asset bundle embedded in
 * the assembly, gives four of its materials the game's HGStandard shader, hooks
 * Language.LoadStrings so the skin's name token resolves, and defers skin building until the body
 * catalog is ready. Building the skin swaps SkinDef.Awake for a no-op, fills a new SkinDef whose
 * materials and meshes are tied to the body model's renderers by index, then appends it to the
 * model's skin controller and to the catalog's skin array. Each field assignment goes through a
 * wrapper that labels a failure with the field's name so the log shows which one broke.
 */
using BepInEx;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using RoR2.ContentManagement;
using UnityEngine.AddressableAssets;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using System;
using System.Collections.Generic;

namespace Sonja
{
    [BepInPlugin("com.ALRATEC.Sonja", "Sonja", "1.0.0")]
    public class SonjaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Receives each bundle material once its shader is swapped, holding a static reference to
        /// it.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Assigned once in Start; ReplaceShaders and the skin builder both load from it, so
        /// neither may run before Start.
        /// </summary>
        private static AssetBundle assetBundle;
        internal static SonjaPlugin Instance { get; private set; }
        /// <summary>
        /// Evaluates to null until Start assigns Instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        private void Start()
        {
            Instance = this;

            // The embedded resource name is the assembly's default namespace followed by the
            // bundle's file name.
            using (Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sonja.alratecsonja"))
            {
                SonjaPlugin.assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Skin building needs body prefabs and their skin arrays, so it waits until the body
            // catalog reports itself available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // The detour delegate receives the original method as its first argument and the
            // Language instance as the second.
            HookEndpointManager.Add(typeof(RoR2.Language).GetMethod(nameof(RoR2.Language.LoadStrings)), new Action<Action<RoR2.Language>, RoR2.Language>(LanguageLoadStrings));

            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // These are the same four material paths the renderer infos load later; reloading a
            // path from a loaded bundle returns the already loaded material, which by then uses
            // the game shader.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                    "Assets/sonja/sonja.mat", "Assets/sonja/shotgun.mat",
             "Assets/sonja/revolvewr.mat", "Assets/sonja/sword.mat");
        }
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks the caller until the Addressables load finishes, so the
            // shader is ready before any material is touched.
            Shader RoRShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string path in materialPaths)
            {
                var mat = SonjaPlugin.assetBundle.LoadAsset<Material>(path);
                // A path missing from the bundle makes LoadAsset return null, and this assignment
                // then throws.
                mat.shader = RoRShader;
                materialsWithRoRShader.Add(mat);
            }
        }

        private static void LanguageLoadStrings(Action<RoR2.Language> orig, RoR2.Language self)
        {
            // The game's strings load first, so the token set afterwards is not overwritten by
            // them.
            orig.Invoke(self);
            self.SetStringByToken("ALRATEC_SKIN_SONJASKINDEF_NAME", "Sonja");
        }
        /// <summary>
        /// Carries the label of the field being set as its message and the real failure as its
        /// inner exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }
        /// <summary>
        /// Stands in for SkinDef.Awake and never calls orig, so the original Awake body does not
        /// run while the hook is in place.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {

        }
        private static void BodyCatalogInit()
        {
            // Awake is non-public, hence the NonPublic instance binding flags.
            MethodInfo Awake_SkinDef = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // CreateInstance triggers Awake at once, before any of the new skin's fields are
            // filled; the no-op hook stops Awake from running on that empty skin.
            HookEndpointManager.Add(Awake_SkinDef, new Action<Action<SkinDef>, SkinDef>(Nothing));
        
            AddBandit2BodySonjaskindefSkin();
       
            // AddBandit2BodySonjaskindefSkin catches its own exceptions, so this line is reached
            // even when building the skin fails, and later SkinDefs run Awake normally.
            HookEndpointManager.Remove(Awake_SkinDef, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        private static void AddBandit2BodySonjaskindefSkin()
        {
            string bodyName = "Bandit2Body";
            string skinName = "sonjaskindef";
            try
            {
                SkinDef skin;
                ModelSkinController skinController;
                Renderer[] renderers;
                GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
                if (!body)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }
                ModelLocator modelLocator = body.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }
                GameObject model = modelLocator.modelTransform.gameObject;
                // The null-check on model lets a missing model fall through to the skin controller
                // warning below.
                skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }
                // Passing true includes inactive children, so the fixed indexes used below count
                // disabled renderers too. An index past the array's end throws inside a wrapper
                // and is reported under that field's label.
                renderers = model.GetComponentsInChildren<Renderer>(true);
                skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = SonjaPlugin.assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Sonja\Icons\sonjaskindefIcon.png"));
                skin.name = skinName;
                skin.nameToken = "ALRATEC_SKIN_SONJASKINDEF_NAME";
                skin.rootObject = model;
                // The controller's first skin serves as the base; an empty skins array throws here
                // and is logged as "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[1] { skinController.skins[0] });
                // FirstOrDefault yields null when no unlockable is cached as "Sonja", leaving the
                // skin without an unlockableDef.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Sonja"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // Renderers 2, 4, 7 and 5 get bundle materials here, and the same four indexes get
                // replacement meshes below.
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[4] {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = SonjaPlugin.assetBundle.LoadAsset<Material>(@"Assets/sonja/sonja.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = SonjaPlugin.assetBundle.LoadAsset<Material>(@"Assets/sonja/shotgun.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[4] // Shotgun
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = SonjaPlugin.assetBundle.LoadAsset<Material>(@"Assets/sonja/revolvewr.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[7] // Revolver
                    },
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = SonjaPlugin.assetBundle.LoadAsset<Material>(@"Assets/sonja/sword.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[5] // Sword
                    }
                });
                // All eight renderer indexes from 0 to 7 are covered: 2, 4, 5 and 7 receive bundle
                // meshes, while 0, 1, 3 and 6 are assigned no mesh.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[8] {
                    new SkinDef.MeshReplacement                    {
                        mesh = SonjaPlugin.assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Sonja\Meshes\Head.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[1]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[3]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[6]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = SonjaPlugin.assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Sonja\Meshes\BanditShotgunMesh.mesh"),
                        renderer = renderers[4]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = SonjaPlugin.assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Sonja\Meshes\BanditPistolMesh.mesh"),
                        renderer = renderers[7]
                    },
                     new SkinDef.MeshReplacement
                     {
                         mesh = SonjaPlugin.assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Sonja\Meshes\mdlBanditKnife.mesh"),
                         renderer = renderers[5]
                     },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());
                // Array.Resize allocates a new array one slot longer and copies the old entries,
                // so three skins become four and the new skin takes index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Resizing replaced the controller's array reference, so the catalog's entry for
                // this body is pointed at the new array as well.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)] = skinController.skins;
            }
            catch (FieldException exception)
            {
                // Reached only from a wrapped assignment; the message names the field and the
                // inner exception carries the real error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning("Field causing issue: " + exception.Message);
                InstanceLogger.LogError(exception.InnerException);
            }
            catch (Exception exception)
            {
                // Covers failures outside the wrappers, such as in the array resize or the catalog
                // update.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(exception);
            }

        }
        /// <summary>
        /// Wraps any exception thrown by action in a FieldException labelled with message; a null
        /// action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }
    }

}
