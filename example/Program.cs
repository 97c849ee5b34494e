// The start: does the host's part around the Sonja plug-in, as BepInEx and the game do, and prints
// what came of it.
using RoR2;
using RoR2.ContentManagement;
using Sonja;
using System;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        // The plug-in is added before the catalog is filled, so anything it queues on
        // BodyCatalog.availability runs at MakeAvailable below, once the bodies are set.
        new GameObject("BepInEx_Manager").AddComponent<SonjaPlugin>();

        ContentManager.unlockableDefs = new[] { Named<UnlockableDef>("Skins.Bandit2.Alt1") };
        // The stub's UnlockableDef keeps cachedName apart from the object name, so the name is
        // copied by hand.
        ContentManager.unlockableDefs[0].cachedName = ContentManager.unlockableDefs[0].name;
        GameObject body = Bandit2Body(8);
        // SetBodyPrefabs stores, for each body, the same skins array its ModelSkinController
        // holds; MakeAvailable then runs every queued callback and drops it.
        BodyCatalog.SetBodyPrefabs(new[] { body });
        BodyCatalog.availability.MakeAvailable();

        // This is read only after MakeAvailable; with a single prefab, FindBodyIndex gives 0.
        SkinDef[] skins = BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)];
        Console.WriteLine("Bandit2Body skins: " + string.Join(", ", skins.Select(skin => skin.name)));
        SkinDef sonja = skins.Last();
        // Name turns a null icon, skin or unlockable into none instead of throwing.
        Console.WriteLine($"{sonja.name}: name token {sonja.nameToken}, icon {Name(sonja.icon)}, base skin {Name(sonja.baseSkins[0])}, unlockable {Name(sonja.unlockableDef)}");
        foreach (CharacterModel.RendererInfo info in sonja.rendererInfos)
        {
            Console.WriteLine($"  renderer info: {info.renderer.gameObject.name}, material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
        }
        foreach (SkinDef.MeshReplacement replacement in sonja.meshReplacements)
        {
            Console.WriteLine($"  mesh replacement: {replacement.renderer.gameObject.name}, mesh {Name(replacement.mesh)}");
        }

        var language = new Language();
        // LoadStrings clears every string, so the name still shows on the second load only if it
        // is set again on each load.
        for (int load = 1; load <= 2; load++)
        {
            language.LoadStrings();
            Console.WriteLine($"Skin name after load {load}: {language.GetLocalizedStringByToken(sonja.nameToken)}");
        }
    }

    // Bandit2Body as the game builds it: a ModelLocator whose model holds a ModelSkinController
    // with two skins, and a child object with a Renderer for each renderer.
    public static GameObject Bandit2Body(int rendererCount)
    {
        var body = new GameObject("Bandit2Body");
        var model = new GameObject("mdlBandit2");
        model.transform.SetParent(body.transform);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        model.AddComponent<ModelSkinController>().skins = new[] { Named<SkinDef>("skinBandit2Default"), Named<SkinDef>("skinBandit2Alt") };
        // Each renderer sits on its own child, in order, so renderer i is the i-th one
        // GetComponentsInChildren finds; a count below eight lets a caller leave some out.
        for (int i = 0; i < rendererCount; i++)
        {
            var child = new GameObject("renderer" + i);
            child.AddComponent<Renderer>();
            child.transform.SetParent(model.transform);
        }
        return body;
    }

    public static T Named<T>(string name) where T : ScriptableObject, new()
    {
        // CreateInstance runs Awake, so a SkinDef comes back with empty rendererInfos and
        // meshReplacements arrays.
        T obj = ScriptableObject.CreateInstance<T>();
        obj.name = name;
        return obj;
    }

    private static string Name(UnityEngine.Object obj) => obj ? obj.name : "none";
}
