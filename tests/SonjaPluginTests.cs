/*
 * Tests the Sonja plug-in against the stubs. Each test builds a Bandit2Body prefab with
 * Program.Bandit2Body, then starts the plug-in, fills the body catalog and makes it available
 * through StartWith. It then checks the skin array, the log or a Language. Console output goes to
 * a per-test StringWriter, so the plug-in's warnings and errors can be searched. Static state
 * carries from one test to the next: ContentManager.unlockableDefs, BodyCatalog.skins and the hook
 * table in HookEndpointManager. Tests therefore set the statics they depend on, and the Awake hook
 * is removed in a finally block.
 */
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using Sonja;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;

// The tests share the game's static catalogs and standard output, so they stay in one class and run
// one at a time.
public class SonjaPluginTests
{
    private readonly StringWriter log = new StringWriter();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh, empty log.
    /// </summary>
    public SonjaPluginTests() => Console.SetOut(log);

    // Starts the plug-in as BepInEx does, then hands the bodies to the catalog and makes it
    // available, as the game does.
    private static void StartWith(params GameObject[] bodies)
    {
        // The previous test left the old instance available, so a callback registered with it
        // would run at once, before SetBodyPrefabs hands over the bodies.
        BodyCatalog.availability = new ResourceAvailability();
        // AddComponent runs the plug-in's Awake and Start immediately.
        new GameObject().AddComponent<SonjaPlugin>();
        BodyCatalog.SetBodyPrefabs(bodies);
        BodyCatalog.availability.MakeAvailable();
    }

    [Fact]
    public void AddsTheSonjaSkinLastToBandit2Body()
    {
        // Two unlockables check that the skin gets the one named Sonja, at index 1, not simply the
        // first.
        ContentManager.unlockableDefs = new[] { Program.Named<UnlockableDef>("Other"), Program.Named<UnlockableDef>("Sonja") };
        foreach (UnlockableDef unlockable in ContentManager.unlockableDefs)
        {
            unlockable.cachedName = unlockable.name;
        }
        GameObject body = Program.Bandit2Body(8);
        GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        SkinDef[] oldSkins = model.GetComponent<ModelSkinController>().skins;
        // The model has no Renderer of its own, so this array is renderer0 to renderer7 in order
        // and an index equals the child's number.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

        // CommandoBody comes first, so Bandit2Body sits at index 1 and must be found by name, not
        // by position.
        StartWith(new GameObject("CommandoBody"), body);

        SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
        SkinDef skin = skins.Last();
        Assert.Equal(oldSkins.Append(skin), skins);
        // The catalog entry must be the very array the controller now holds, not a copy.
        Assert.Same(skins, BodyCatalog.skins[1]);
        Assert.Equal(("sonjaskindef", "ALRATEC_SKIN_SONJASKINDEF_NAME", "sonjaskindefIcon"), (skin.name, skin.nameToken, skin.icon.name));
        Assert.Same(model, skin.rootObject);
        Assert.Same(oldSkins[0], Assert.Single(skin.baseSkins));
        Assert.Same(ContentManager.unlockableDefs[1], skin.unlockableDef);
        Shader hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        // Each entry reads as material name and renderer index: "sonja 2" is the material named
        // sonja on renderer2.
        Assert.Equal(new[] { "sonja 2", "shotgun 4", "revolvewr 7", "sword 5" }, skin.rendererInfos.Select(info => $"{info.defaultMaterial.name} {Array.IndexOf(renderers, info.renderer)}"));
        Assert.All(skin.rendererInfos, info => Assert.True(info.defaultMaterial.shader == hgStandard && info.defaultShadowCastingMode == ShadowCastingMode.On && !info.ignoreOverlays));
        // There are eight replacements, one for each renderer. Renderers 0, 1, 3 and 6 get a null
        // mesh, which ?.name prints as an empty name.
        Assert.Equal(new[] { "2 Head", "0 ", "1 ", "3 ", "6 ", "4 BanditShotgunMesh", "7 BanditPistolMesh", "5 mdlBanditKnife" }, skin.meshReplacements.Select(replacement => $"{Array.IndexOf(renderers, replacement.renderer)} {replacement.mesh?.name}"));
    }

    [Fact]
    public void HoldsOffSkinDefAwakeOnlyWhileTheSkinIsBuilt()
    {
        // Awake is private, so it needs the NonPublic flag.
        MethodInfo awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
        int awakes = 0;
        // The hook's first parameter type, Action<SkinDef>, is the orig delegate that
        // HookEndpointManager builds and passes in.
        Action<Action<SkinDef>, SkinDef> countAwakes = (orig, self) => { awakes++; orig(self); };
        // The body is built before the hook is added, so the Awake calls of its two skins are not
        // counted.
        GameObject body = Program.Bandit2Body(8);
        HookEndpointManager.Add(awake, countAwakes);
        try
        {
            StartWith(body);
            // No count here means that no SkinDef Awake reached the hook while the plug-in built
            // its skin.
            Assert.Equal(0, awakes);
            Assert.NotNull(ScriptableObject.CreateInstance<SkinDef>().rendererInfos);
            // A later CreateInstance goes through the hook exactly once, and orig still fills
            // rendererInfos, so the hold-off has ended.
            Assert.Equal(1, awakes);
        }
        finally
        {
            // Removing the hook empties its list but leaves the Harmony patch in place; the prefix
            // then lets Awake run as it was.
            HookEndpointManager.Remove(awake, countAwakes);
        }
    }

    [Fact]
    public void NamesTheSkinSonjaEachTimeTheLanguageLoads()
    {
        // No bodies are given, since only the language part is tested.
        StartWith();
        var language = new Language();
        language.LoadStrings();
        Assert.Equal("Sonja", language.GetLocalizedStringByToken("ALRATEC_SKIN_SONJASKINDEF_NAME"));
        language.SetStringByToken("BANDIT2_BODY_NAME", "stale");
        // The stale string is gone after this reload, so LoadStrings still clears, and the Sonja
        // name is added after that.
        language.LoadStrings();
        Assert.Equal("Sonja", language.GetLocalizedStringByToken("ALRATEC_SKIN_SONJASKINDEF_NAME"));
        Assert.Equal("BANDIT2_BODY_NAME", language.GetLocalizedStringByToken("BANDIT2_BODY_NAME"));
    }

    [Theory]
    [InlineData("body", "Failed to add \"sonjaskindef\" skin because \"Bandit2Body\" doesn't exist")]
    [InlineData("ModelLocator", "Failed to add \"sonjaskindef\" skin to \"Bandit2Body\" because it doesn't have \"ModelLocator\" component")]
    [InlineData("ModelSkinController", "Failed to add \"sonjaskindef\" skin to \"Bandit2Body\" because it doesn't have \"ModelSkinController\" component")]
    [InlineData("renderers", "Field causing issue: Renderer Infos")]
    public void WarnsAndLeavesTheSkinsWhenSomethingIsMissing(string missing, string warning)
    {
        // The ModelLocator case gets a bare object; the renderers case gets seven renderers
        // instead of eight.
        GameObject body = missing == "ModelLocator" ? new GameObject("Bandit2Body") : Program.Bandit2Body(missing == "renderers" ? 7 : 8);
        if (missing == "body")
        {
            // After the rename the catalog holds no Bandit2Body at all.
            body.name = "CommandoBody";
        }
        if (missing == "ModelSkinController")
        {
            // The replacement model has no ModelSkinController and no renderer children.
            body.GetComponent<ModelLocator>().modelTransform = new GameObject("mdlBandit2").transform;
        }

        StartWith(body);

        Assert.Contains("[Warning:Sonja] " + warning, log.ToString());
        // Every skin array of every body is flattened, so the skin must be absent everywhere.
        Assert.DoesNotContain(BodyCatalog.skins.SelectMany(skins => skins), skin => skin.name == "sonjaskindef");
        if (missing == "renderers")
        {
            Assert.Contains("[Warning:Sonja] Failed to add \"sonjaskindef\" skin to \"Bandit2Body\"", log.ToString());
            // With seven renderers only indexes 0 to 6 exist, so renderer 7, used for the
            // revolvewr material and BanditPistolMesh, is out of range, and the exception is
            // logged as an error after the general warning.
            Assert.Contains("[Error:Sonja] System.IndexOutOfRangeException", log.ToString());
        }
    }
}
