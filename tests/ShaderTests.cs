/*
 * Exercises the plugin's shader switching inside one shared, running game world. Each test builds
 * objects whose materials use new shader instances that share a name with one of the game's own
 * shaders. It then advances simulated time with World.Seconds so the plugin's periodic passes run.
 * Finally it checks that materials were swapped for copies on the game's shader instance, or left
 * alone, and reads the log captured since World.Mark. Every test restores settings and destroys
 * what it made in a finally block, so later tests in the "World" collection start clean. The last
 * three tests boot a separate host process with a config file and inspect only that process's log.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig.MonoBehaviours;
using MoreCompany.Cosmetics;
using TMPro;
using UnityEngine;
using Xunit;

namespace LCVRFixes.Tests;

/// <summary>
/// xUnit runs tests in the same collection one after another, so these tests never touch the shared
/// world at the same time as VRPlayerTests.
/// </summary>
[Collection("World")]
public class ShaderTests
{
    /// <summary>
    /// Reads the live entry from the loaded plugin instance, so a value set here takes effect on
    /// the plugin's next pass without a restart.
    /// </summary>
    static ConfigEntry<bool> Setting(string key) => (ConfigEntry<bool>)Chainloader.PluginInfos["jalviria.lcvrfixes"].Instance
        .Config[new ConfigDefinition("Shaders", key)];

    // The game's own shader instance, as carried by the player model.
    static Shader GameShader(string name) => StartOfRound.Instance.playerPrefab.GetComponentsInChildren<Renderer>(true)
        .SelectMany(r => r.sharedMaterials).Select(m => m.shader).First(s => s.name == name);

    /// <summary>
    /// The default of -1 keeps the shader's own render queue, and only a non-negative value
    /// overrides it. This lets a test give a material a custom queue, such as 3000 on "Scrap", and
    /// then check that the copy carries it over.
    /// </summary>
    static Material Mat(Shader shader, string name, int queue = -1)
    {
        var mat = new Material(shader) { name = name };
        if (queue >= 0) mat.renderQueue = queue;
        return mat;
    }

    /// <summary>
    /// A renderer is added only when materials are passed. Container objects such as "Cosmetic" or
    /// "Dungeon" therefore have no renderer of their own, and only their children are switched. The
    /// false flag keeps the child's local transform as created.
    /// </summary>
    static GameObject Make(string name, Transform parent = null, params Material[] materials)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        if (materials.Length > 0) go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return go;
    }

    /// <summary>
    /// Reads sharedMaterials rather than materials, because Unity's materials getter would create
    /// per-renderer instances and break the Assert.Same identity checks.
    /// </summary>
    static Material[] Mats(GameObject go) => go.GetComponent<Renderer>().sharedMaterials;

    /// <summary>
    /// Each text gets its own child GameObject under the given parent, and its font is set through
    /// the shared material, so several texts can point at one font material.
    /// </summary>
    static TMP_Text Text(string name, Transform parent, Material font)
    {
        var text = Make(name, parent).AddComponent<TextMeshProUGUI>();
        text.fontSharedMaterial = font;
        return text;
    }

    /// <summary>
    /// Splitting on the phrase yields one more piece than it has occurrences: "a X b X" split on
    /// "X" gives three pieces, so the count is 2.
    /// </summary>
    static int Count(string log, string text) => log.Split(text).Length - 1;

    /// <summary>
    /// Object.Destroy only takes effect at the end of the frame, so one World.Frame is run to
    /// finish the destruction before the next test starts.
    /// </summary>
    static void Destroy(params Object[] objects)
    {
        foreach (var o in objects) Object.Destroy(o);
        World.Frame();
    }

    /// <summary>
    /// A valid replacement is a distinct material on the game's shader instance that keeps the
    /// source's render queue. Whether the source itself stayed untouched is checked separately.
    /// </summary>
    static void AssertCopyOn(Shader shader, Material source, Material copy)
    {
        Assert.NotSame(source, copy);
        Assert.Same(shader, copy.shader);
        Assert.Equal(source.renderQueue, copy.renderQueue);
    }

    [Fact]
    public void ConfigMenuTextCosmeticsItemsAndInteriorsMoveToVrSafeShaders()
    {
        // The game's instances come from the player prefab. The new shaders below carry the same
        // names but are different objects, and this name match is what the plugin is expected to
        // resolve.
        Shader gameLit = GameShader("HDRP/Lit"), gameSkin = GameShader("Shader Graphs/Skin");
        Shader modLit = new Shader("HDRP/Lit", 2225), modSkin = new Shader("Shader Graphs/Skin", 2100), modText = new Shader("TextMeshPro/Distance Field");
        Material fontA = Mat(modText, "FontA"), fontB = Mat(modText, "FontB"), fontC = Mat(modText, "FontC");
        Material hat = Mat(modLit, "Hat"), scrap = Mat(modLit, "Scrap", 3000), wall = Mat(modLit, "Wall"), moss = Mat(modSkin, "Moss");

        // Title, Hidden and the submesh sit under ConfigMenu, and Notice under
        // ConfigMenuNotifications; all of them are expected to switch. Other sits under Tooltip
        // and is expected to stay on FontC.
        var canvas = Make("LethalConfigCanvas");
        var menu = Make("ConfigMenu", canvas.transform);
        menu.AddComponent<ConfigMenu>();
        var title = Text("Title", menu.transform, fontA);
        var hidden = Text("Hidden", menu.transform, fontB);
        // The text is inactive, yet it is still expected to switch, so the plugin must find
        // inactive children too.
        hidden.gameObject.SetActive(false);
        // The submesh shares FontA with its parent text, so it must receive the very same copy,
        // not a second one.
        var sub = Make("Sub", title.transform).AddComponent<TMP_SubMeshUI>();
        sub.sharedMaterial = fontA;
        var notice = Text("Notice", Make("ConfigMenuNotifications", canvas.transform).transform, fontA);
        var other = Text("Other", Make("Tooltip", canvas.transform).transform, fontC);

        var cosmetic = Make("Cosmetic");
        cosmetic.AddComponent<CosmeticInstance>();
        // Brim and Crown share one material, and the test expects them to end up sharing one copy
        // as well.
        GameObject brim = Make("Brim", cosmetic.transform, hat), crown = Make("Crown", cosmetic.transform, hat);
        // Scrap has queue 3000, and the copy is checked to keep that queue.
        var item = Make("Scrap", null, scrap);
        item.AddComponent<GrabbableObject>();

        var round = RoundManager.Instance;
        var dungeon = Make("Dungeon");
        GameObject tile = Make("Tile", dungeon.transform, wall), rock = Make("Rock", tile.transform, moss);
        var flow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
        flow.name = "ModFlow";
        int mark = World.Mark();
        try
        {
            // These three assignments stand in for a finished dungeon generation; the interior
            // pass looks at Root once dungeonCompletedGenerating is true.
            round.dungeonGenerator.Generator.Root = dungeon;
            round.dungeonGenerator.Generator.DungeonFlow = flow;
            round.dungeonCompletedGenerating = true;
            // 1.05 seconds runs the first pass, which covers text, cosmetics and items. The
            // interior is only asserted after the further 1.1 seconds at the later step.
            World.Seconds(1.05f);

            var vrText = LCVR.Assets.AssetManager.TMPAlwaysOnTop;
            var copyA = title.fontSharedMaterial;
            // All three texts on FontA resolve to one copy on LCVR's always-on-top text shader,
            // and the FontA material itself keeps the new shader.
            Assert.Same(vrText, copyA.shader);
            Assert.NotSame(fontA, copyA);
            Assert.Same(copyA, sub.sharedMaterial);
            Assert.Same(copyA, notice.fontSharedMaterial);
            Assert.Same(vrText, hidden.fontSharedMaterial.shader);
            Assert.Same(fontC, other.fontSharedMaterial);
            Assert.Same(modText, fontA.shader);

            var hatCopy = Mats(brim)[0];
            AssertCopyOn(gameLit, hat, hatCopy);
            Assert.Same(hatCopy, Mats(crown)[0]);
            AssertCopyOn(gameLit, scrap, Mats(item)[0]);

            // Once the further time has passed, both the wall and the moss interior materials are
            // expected to be on the game's shaders.
            World.Seconds(1.1f);
            AssertCopyOn(gameLit, wall, Mats(tile)[0]);
            AssertCopyOn(gameSkin, moss, Mats(rock)[0]);
            string log = World.LogSince(mark);
            // Three text objects are switched, but the message must appear exactly once.
            Assert.Equal(1, Count(log, "Switched LethalConfig text to LCVR's VR text shader"));
            // The two materials are Wall on Tile and Moss on Rock, each on its own renderer.
            Assert.Contains("Interior: switched 2 material(s) on 2 renderers", log);
            // This line is searched in the whole log rather than since the mark, so it passes even
            // when the prefab scan was logged before this test began.
            Assert.Contains("Game shaders from player prefab: HDRP/Lit, Shader Graphs/Skin", World.Log);
        }
        finally
        {
            // Clearing the generation state keeps the next test from seeing a finished dungeon.
            round.dungeonCompletedGenerating = false;
            round.dungeonGenerator.Generator.Root = null;
            round.dungeonGenerator.Generator.DungeonFlow = null;
            // The shaders and the flow asset created by this test are destroyed too, so their
            // instances do not remain in the world.
            Destroy(canvas, cosmetic, item, dungeon, flow, modLit, modSkin, modText);
        }
    }

    [Fact]
    public void ItemMaterialsOnTheGameShaderOrAnUnknownShaderAreLeftAloneAndUnknownNamedOnce()
    {
        var gameLit = GameShader("HDRP/Lit");
        // Glow has no same-named shader in the game, so there is nothing to switch it to.
        Shader modLit = new Shader("HDRP/Lit", 2225), glow = new Shader("Mod/Glow");
        Material own = Mat(gameLit, "Own"), mod = Mat(modLit, "Mod"), odd = Mat(glow, "Odd");
        // One renderer holds three slots: one already on the game shader, one switchable and one
        // unknown. Each slot is judged on its own.
        var item = Make("GlowStick", null, own, mod, odd);
        item.AddComponent<GrabbableObject>();
        int mark = World.Mark();
        try
        {
            World.Seconds(2.1f); // two passes
            var mats = Mats(item);
            Assert.Same(own, mats[0]);
            AssertCopyOn(gameLit, mod, mats[1]);
            Assert.Same(odd, mats[2]);
            Assert.Same(glow, odd.shader);
            string log = World.LogSince(mark);
            // The unknown shader is reported once across both passes, not once per pass.
            Assert.Equal(1, Count(log, "Can't fix item 'GlowStick': shader 'Mod/Glow' has no game version"));
            // The copy made on the first pass is on the game's shader and isn't copied or counted again.
            Assert.Equal(1, Count(log, "cosmetic/item material(s) to the game's shaders"));
            // Only the Mod slot is counted; the Own slot was already on the game shader.
            Assert.Contains("Switched 1 cosmetic/item material(s)", log);
        }
        finally
        {
            Destroy(item, modLit, glow);
        }
    }

    [Fact]
    public void ADestroyedCachedCopyIsRebuilt()
    {
        var gameLit = GameShader("HDRP/Lit");
        var modLit = new Shader("HDRP/Lit", 2225);
        var mod = Mat(modLit, "Bolt", 2600);
        var item = Make("Bolt", null, mod);
        item.AddComponent<GrabbableObject>();
        try
        {
            World.Seconds(1.05f);
            var first = Mats(item)[0];
            AssertCopyOn(gameLit, mod, first);
            // Destroying the copy leaves a destroyed object in any cache keyed by the source.
            Destroy(first);
            // The source is put back, so the next pass sees a switchable material again.
            item.GetComponent<Renderer>().sharedMaterials = new[] { mod };
            World.Seconds(1.05f);
            var second = Mats(item)[0];
            Assert.NotNull(second);
            // A new copy must be made: the destroyed one cannot be handed out again, and Unity
            // reports destroyed objects as equal to null.
            Assert.NotSame(first, second);
            AssertCopyOn(gameLit, mod, second);
        }
        finally
        {
            Destroy(item, modLit);
        }
    }

    [Fact]
    public void FixItemsAndFixCosmeticsOffLeaveTheirKindAlone()
    {
        var gameLit = GameShader("HDRP/Lit");
        var modLit = new Shader("HDRP/Lit", 2225);
        Material hat = Mat(modLit, "Cap"), scrap = Mat(modLit, "Can");
        var cosmetic = Make("Cap", null, hat);
        cosmetic.AddComponent<CosmeticInstance>();
        var item = Make("Can", null, scrap);
        item.AddComponent<GrabbableObject>();
        try
        {
            // With FixItems off, only the item is expected to keep its material, while the
            // cosmetic is still switched.
            Setting("FixItems").Value = false;
            World.Seconds(1.05f);
            Assert.Same(scrap, Mats(item)[0]);
            AssertCopyOn(gameLit, hat, Mats(cosmetic)[0]);

            Setting("FixItems").Value = true;
            Setting("FixCosmetics").Value = false;
            // The cosmetic was switched in the first phase, so its source material is restored
            // before checking that FixCosmetics off now leaves it alone.
            cosmetic.GetComponent<Renderer>().sharedMaterials = new[] { hat };
            World.Seconds(1.05f);
            Assert.Same(hat, Mats(cosmetic)[0]);
            AssertCopyOn(gameLit, scrap, Mats(item)[0]);
        }
        finally
        {
            // The defaults are restored so that later tests see both kinds switched.
            Setting("FixItems").Value = true;
            Setting("FixCosmetics").Value = true;
            Destroy(cosmetic, item, modLit);
        }
    }

    [Fact]
    public void AnInteriorIsSwitchedOncePerGeneratedDungeon()
    {
        var gameLit = GameShader("HDRP/Lit");
        var modLit = new Shader("HDRP/Lit", 2225);
        var wall = Mat(modLit, "Brick");
        var round = RoundManager.Instance;
        GameObject first = Make("Dungeon1"), second = Make("Dungeon2");
        // Both tiles share the one Brick material but belong to different dungeon roots.
        GameObject tile = Make("Tile", first.transform, wall), tile2 = Make("Tile", second.transform, wall);
        int mark = World.Mark();
        try
        {
            round.dungeonGenerator.Generator.Root = first;
            round.dungeonCompletedGenerating = true;
            World.Seconds(2.1f);
            AssertCopyOn(gameLit, wall, Mats(tile)[0]);

            // The source is put back on the first tile. Further passes over the same root must not
            // switch it again, which shows that the interior is handled once per root.
            tile.GetComponent<Renderer>().sharedMaterials = new[] { wall };
            World.Seconds(2.1f);
            Assert.Same(wall, Mats(tile)[0]);
            Assert.Equal(1, Count(World.LogSince(mark), "Interior: switched"));

            // A new Root counts as a newly generated dungeon, so its tile is switched.
            round.dungeonGenerator.Generator.Root = second;
            World.Seconds(2.1f);
            AssertCopyOn(gameLit, wall, Mats(tile2)[0]);
        }
        finally
        {
            round.dungeonCompletedGenerating = false;
            round.dungeonGenerator.Generator.Root = null;
            Destroy(first, second, modLit);
        }
    }

    // A Host boot in its own process with one config file written first; returns its log.
    static string BootWith(string configFile, string text)
    {
        // Each boot gets a fresh folder, and the config is written before the host starts so the
        // plugin reads it when it loads.
        string root = World.NewFolder();
        File.WriteAllText(Path.Combine(root, "config", configFile), text);
        return World.RunHost(root);
    }

    [Fact]
    public void DisabledByConfigLogsSoAndChangesNothing()
    {
        // With Enabled off, the plugin logs that it is disabled, LCVR still starts, and neither
        // the prefab scan nor the VR check is reached.
        string log = BootWith("jalviria.lcvrfixes.cfg", "[Shaders]\nEnabled = false\n");
        Assert.Contains("Disabled by config", log);
        Assert.Contains("Started VR", log);
        Assert.DoesNotContain("Game shaders from player prefab", log);
        Assert.DoesNotContain("Not running in VR", log);
    }

    [Fact]
    public void FixInteriorsOffLeavesTheGeneratedInteriorAlone()
    {
        string log = BootWith("jalviria.lcvrfixes.cfg", "[Shaders]\nFixInteriors = false\n");
        Assert.Contains("Game shaders from player prefab", log);
        Assert.DoesNotContain("Interior:", log);
        // A second boot with default config serves as the control: there the interior pass does
        // run and logs its count.
        Assert.Contains("Interior: switched 0 material(s) on 1 renderers", World.RunHost(World.NewFolder()));
    }

    [Fact]
    public void OutsideVRItDoesNothing()
    {
        // This writes LCVR's own config to disable VR, so the plugin logs that it is not in VR and
        // stops before scanning shaders.
        string log = BootWith("io.daxcess.lcvr.cfg", "[General]\nDisableVR = true\n");
        Assert.Contains("Not running in VR, doing nothing", log);
        Assert.DoesNotContain("Started VR", log);
        Assert.DoesNotContain("Game shaders from player prefab", log);
    }
}
