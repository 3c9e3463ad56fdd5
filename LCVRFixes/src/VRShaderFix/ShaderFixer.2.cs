using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VRShaderFix
{
    // LethalConfig's menu, and items / scrap from mods, can disappear in VR because their
    // shaders don't draw in both eyes.
    //
    // Use the shaders the game itself uses instead: they are collected from the game's own
    // player model (renderer.sharedMaterial.shader). LethalConfig text is switched to LCVR's
    // own text shader, and items/cosmetics using a shader the game also has get switched to
    // the game's copy of it.
    //
    //   FixInteriors  - custom interiors: walls can wobble in VR.
    //   FixCosmetics  - MoreCompany cosmetics can float off players.
    //   FixItems      - modded scrap / items.
    public class ShaderFixer : MonoBehaviour
    {
        internal static ManualLogSource Log;

        // Text materials already converted to the VR text shader.
        private readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();

        // Same, for cosmetic/item/interior materials, so each gets converted once.
        private readonly Dictionary<Material, Material> convertedWorld = new Dictionary<Material, Material>();

        // The game's VR-safe shaders (shaders used by the game's own player model), by name.
        private readonly Dictionary<string, Shader> gameShaders = new Dictionary<string, Shader>();
        private readonly HashSet<string> reportedUnfixable = new HashSet<string>();
        private int worldFixed;

        private ConfigEntry<bool> pluginEnabled;
        private ConfigEntry<bool> fixCosmetics;
        private ConfigEntry<bool> fixItems;
        private ConfigEntry<bool> fixInteriors;

        private System.Type configMenuType;
        private System.Type cosmeticType;
        private Shader vrTextShader;
        private bool loggedFirstFix;

        // Binds the shader settings in the given config file.
        internal static void Bind(ConfigFile config,
            out ConfigEntry<bool> enabled,
            out ConfigEntry<bool> cosmetics,
            out ConfigEntry<bool> items,
            out ConfigEntry<bool> interiors)
        {
            enabled = config.Bind("Shaders", "Enabled", true,
                "Swap mod shaders that only draw in one eye for VR-safe ones (LethalConfig text plus the options below). Only does anything in VR.");
            cosmetics = config.Bind("Shaders", "FixCosmetics", true,
                "Put MoreCompany cosmetics on the game's own VR-capable shaders so they stop floating off players.");
            items = config.Bind("Shaders", "FixItems", true,
                "Put modded scrap and items on the game's own VR-capable shaders.");
            interiors = config.Bind("Shaders", "FixInteriors", true,
                "Put custom interiors (modded dungeons) on the game's own VR-capable shaders so walls stop wobbling.");
        }

        internal void Init(ManualLogSource log, ConfigEntry<bool> enabled, ConfigEntry<bool> cosmetics,
            ConfigEntry<bool> items, ConfigEntry<bool> interiors)
        {
            Log = log;
            pluginEnabled = enabled;
            fixCosmetics = cosmetics;
            fixItems = items;
            fixInteriors = interiors;
        }

        private void Start()
        {
            if (!pluginEnabled.Value)
            {
                Log.LogInfo("Disabled by config");
                return;
            }
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // Waiting one frame lets other plugins finish registering before LCVR and the other
            // add-ons are looked up by name.
            yield return null; // let other plugins finish registering first

            // Everything here only matters in VR.
            var vrSession = System.Type.GetType("LCVR.Managers.VRSession, LCVR");
            // LCVR is resolved by reflection, so a missing assembly, type or property counts as
            // not in VR rather than throwing.
            if (!((vrSession?.GetProperty("InVR", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as bool?) ?? false))
            {
                Log.LogInfo("Not running in VR, doing nothing");
                yield break;
            }

            configMenuType = System.Type.GetType("LethalConfig.MonoBehaviours.ConfigMenu, LethalConfig");
            cosmeticType = System.Type.GetType("MoreCompany.Cosmetics.CosmeticInstance, MoreCompany");
            // Interiors have their own slower loop; the menu, cosmetic and item passes below share
            // the one-second loop.
            if (fixInteriors.Value)
                StartCoroutine(FixInteriorLoop());

            // Keep fixing LethalConfig's menu, cosmetics and items every second.
            while (true)
            {
                yield return new WaitForSeconds(1f);
                // Each pass has its own try so a failure in the menu fix never stops the
                // cosmetic/item fix, and the loop keeps running after an exception.
                try
                {
                    if (configMenuType != null)
                        FixConfigMenus();
                }
                catch (System.Exception exc)
                {
                    Log.LogError($"Failed to fix LethalConfig text: {exc}");
                }

                try
                {
                    FixWorld();
                }
                catch (System.Exception exc)
                {
                    Log.LogError($"Failed to fix cosmetics/items: {exc}");
                }
            }
        }

        // Collects the game's own VR-safe shaders from its player model.
        private bool LoadGameShaders()
        {
            // The shader set is filled once and then reused; an empty result means the player
            // prefab isn't ready yet, so the next call tries again.
            if (gameShaders.Count > 0)
                return true;
            var som = StartOfRound.Instance;
            if (som == null || som.playerPrefab == null)
                return false;
            foreach (var renderer in som.playerPrefab.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.sharedMaterials)
            {
                // The first shader seen under a given name wins; later ones with the same name are
                // ignored.
                if (material != null && material.shader != null && !gameShaders.ContainsKey(material.shader.name))
                    gameShaders[material.shader.name] = material.shader;
            }
            if (gameShaders.Count > 0)
                Log.LogInfo("Game shaders from player prefab: " + string.Join(", ", gameShaders.Keys));
            return gameShaders.Count > 0;
        }

        private void FixWorld()
        {
            // Nothing to do when cosmetics are off or MoreCompany is absent and items are off too.
            if ((!fixCosmetics.Value || cosmeticType == null) && !fixItems.Value)
                return;
            if (!LoadGameShaders())
                return;

            // worldFixed counts every slot swapped, including slots reusing a cached copy, so the
            // logged difference is per pass, not unique materials.
            int before = worldFixed;
            if (fixCosmetics.Value && cosmeticType != null)
            {
                foreach (var obj in Object.FindObjectsOfType(cosmeticType, true))
                    FixRenderers(((Component)obj).gameObject, "cosmetic");
            }
            if (fixItems.Value)
            {
                foreach (var grabbable in Object.FindObjectsOfType<GrabbableObject>())
                    FixRenderers(grabbable.gameObject, "item");
            }
            if (worldFixed > before)
                Log.LogInfo($"Switched {worldFixed - before} cosmetic/item material(s) to the game's shaders ({worldFixed} total)");
        }

        private void FixRenderers(GameObject root, string kind)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                FixRenderer(renderer, kind, root.name);
        }

        // Switches each material on a renderer whose shader the game's own player model also
        // uses to a copy on the game's shader. Other shaders are left alone and reported once.
        private void FixRenderer(Renderer renderer, string kind, string ownerName)
        {
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || material.shader == null)
                    continue;
                // Matching is by shader name, so a mod shader that shares a game shader's name is
                // replaced with the game's instance.
                if (!gameShaders.TryGetValue(material.shader.name, out var replacement))
                {
                    // HashSet.Add returns false for names already reported, so each unfixable
                    // shader is logged only once per session.
                    if (reportedUnfixable.Add(material.shader.name))
                        Log.LogInfo($"Can't fix {kind} '{ownerName}': shader '{material.shader.name}' has no game version");
                    continue;
                }
                // Already on the game's instance; skipping it keeps repeated passes from copying
                // again or inflating the count.
                if (material.shader == replacement)
                    continue;

                // A cached copy that Unity has destroyed compares equal to null and is rebuilt
                // rather than reused.
                if (!convertedWorld.TryGetValue(material, out var copy) || copy == null)
                {
                    // Keep the material's own render queue (layer).
                    copy = new Material(material) { shader = replacement, renderQueue = material.renderQueue, name = material.name + " (VR)" };
                    convertedWorld[material] = copy;
                }
                materials[i] = copy;
                changed = true;
                worldFixed++;
            }
            // sharedMaterials returns a copy of the array, so edits only take effect when it is
            // assigned back, and only if a slot changed.
            if (changed)
                renderer.sharedMaterials = materials;
        }

        // Custom interiors (modded dungeons) get switched the same way.
        // Scans only when a new dungeon appears, in small batches.
        private IEnumerator FixInteriorLoop()
        {
            // Holds the instance ID of the last scanned dungeon root so the same dungeon isn't
            // scanned twice; 0 means none yet.
            int lastDungeon = 0;
            while (true)
            {
                yield return new WaitForSeconds(2f);
                var round = RoundManager.Instance;
                var root = round != null && round.dungeonCompletedGenerating
                    ? round.dungeonGenerator?.Generator?.Root
                    : null;
                // Skips while no dungeon is finished, the same root is still loaded, or game
                // shaders aren't available; lastDungeon is set only after these pass, so a dungeon
                // seen before the shaders load is scanned later.
                if (root == null || root.GetInstanceID() == lastDungeon || !LoadGameShaders())
                    continue;
                lastDungeon = root.GetInstanceID();

                var renderers = root.GetComponentsInChildren<Renderer>(true);
                int before = worldFixed;
                // A failing renderer is logged and skipped so the rest of the dungeon still gets
                // switched.
                for (int i = 0; i < renderers.Length; i++)
                {
                    try
                    {
                        if (renderers[i] != null)
                            FixRenderer(renderers[i], "interior", round.dungeonGenerator.Generator.DungeonFlow?.name ?? root.name);
                    }
                    catch (System.Exception exc)
                    {
                        Log.LogError($"Failed to fix interior renderer: {exc.Message}");
                    }
                    // Yields one frame after every 250 renderers (i = 249, 499, ...) to spread a
                    // large dungeon over several frames.
                    if (i % 250 == 249)
                        yield return null;
                }
                Log.LogInfo($"Interior: switched {worldFixed - before} material(s) on {renderers.Length} renderers to the game's shaders");
            }
        }

        private void FixConfigMenus()
        {
            var menus = Object.FindObjectsOfType(configMenuType, true);
            // No menus open means no need to look up LCVR's text shader yet.
            if (menus.Length == 0)
                return;

            // LCVR's own always-on-top text shader.
            if (vrTextShader == null)
            {
                var assetManager = System.Type.GetType("LCVR.Assets.AssetManager, LCVR");
                vrTextShader = assetManager?.GetField("TMPAlwaysOnTop", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as Shader;
                // The field may still be null while LCVR loads its assets; returning leaves
                // vrTextShader null so the lookup is retried on the next pass.
                if (vrTextShader == null)
                    return; // try again in a moment
            }

            foreach (var menu in menus)
            {
                var menuTransform = ((Component)menu).transform;
                FixTree(menuTransform);
                // Also fix sibling objects whose name starts with "ConfigMenu".
                if (menuTransform.parent == null)
                    continue;
                foreach (Transform sibling in menuTransform.parent)
                {
                    // The menu itself was already handled by FixTree above, so it is excluded
                    // here.
                    if (sibling != menuTransform && sibling.name.StartsWith("ConfigMenu"))
                        FixTree(sibling);
                }
            }
        }

        private void FixTree(Transform root)
        {
            int fixed_ = 0;
            // Inactive children are included so hidden pages of the menu are switched before
            // they're shown.
            foreach (var text in ((Component)root).GetComponentsInChildren<TMP_Text>(true))
            {
                var replacement = Convert(text.fontSharedMaterial);
                if (replacement != null)
                {
                    text.fontSharedMaterial = replacement;
                    fixed_++;
                }
            }
            // Extra font or sprite materials live on TMP_SubMeshUI objects, which
            // fontSharedMaterial doesn't cover.
            foreach (var subMesh in ((Component)root).GetComponentsInChildren<TMP_SubMeshUI>(true))
            {
                var replacement = Convert(subMesh.sharedMaterial);
                if (replacement != null)
                {
                    subMesh.sharedMaterial = replacement;
                    fixed_++;
                }
            }
            // Only the first successful switch is logged, since this runs every second.
            if (fixed_ > 0 && !loggedFirstFix)
            {
                loggedFirstFix = true;
                Log.LogInfo($"Switched LethalConfig text to LCVR's VR text shader ({fixed_} elements under {root.name})");
            }
        }

        private Material Convert(Material source)
        {
            // Null means nothing to change: no source material, or it already uses the VR text
            // shader.
            if (source == null || source.shader == vrTextShader)
                return null;
            // One copy per source material, shared by every text element using it; destroyed
            // copies are rebuilt.
            if (!converted.TryGetValue(source, out var material) || material == null)
            {
                // A copy keeps the properties of the TMP element's material.
                material = new Material(source) { shader = vrTextShader, name = source.name + " (VR)" };
                converted[source] = material;
            }
            return material;
        }
    }
}
