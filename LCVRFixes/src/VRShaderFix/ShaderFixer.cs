/*
 * Once per second in VR, switches TMP text under LethalConfig menus to copies of their materials
 * on LCVR's text shader, and switches cosmetic and item materials to the game's shader of the same
 * name, taken from the player prefab. A separate two-second loop does the same for each newly
 * generated dungeon, at most 250 renderers per frame. Both world paths share FixRenderer, the
 * material cache, the unfixable-name set and the running worldFixed count. Bind creates the
 * entries, Init must pass them in before Unity calls Start, and the optional mods are found by
 * reflection, so a missing mod only turns its part off.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using TMPro;

namespace VRShaderFix
{
    // LethalConfig's text is drawn with a shader that only renders in one eye. LCVR ships a
    // VR-capable text shader (AssetManager.TMPAlwaysOnTop), so config menu text is switched to
    // copies of its materials that use that shader. Mod cosmetics, items and interiors get the
    // same treatment with the game's own shaders.
    public class ShaderFixer : MonoBehaviour
    {
        /// <summary>
        /// Static and set by Init, so all instances log through the source passed in last.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Original TMP material to its copy on vrTextShader, so repeated passes reuse one copy per
        /// source instead of making a new one every second.
        /// </summary>
        private readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();
        /// <summary>
        /// Same cache for cosmetic, item and interior materials, shared by FixWorld and the
        /// interior loop.
        /// </summary>
        private readonly Dictionary<Material, Material> convertedWorld = new Dictionary<Material, Material>();
        /// <summary>
        /// Filled once by LoadGameShaders; a non-empty map is what later calls treat as already
        /// loaded.
        /// </summary>
        private readonly Dictionary<string, Shader> gameShaders = new Dictionary<string, Shader>();
        private readonly HashSet<string> reportedUnfixable = new HashSet<string>();
        /// <summary>
        /// Running count of switched material slots; each pass compares it before and after to log
        /// how many it changed.
        /// </summary>
        private int worldFixed;
        private ConfigEntry<bool> pluginEnabled;
        private ConfigEntry<bool> fixCosmetics;
        private ConfigEntry<bool> fixItems;
        private ConfigEntry<bool> fixInteriors;
        private Type configMenuType;
        private Type cosmeticType;
        /// <summary>
        /// Fetched lazily by FixConfigMenus and stays null until LCVR's field yields a Shader.
        /// </summary>
        private Shader vrTextShader;
        private bool loggedFirstFix;

        /// <summary>
        /// All four entries sit in the "Shaders" section with default true, the same section
        /// ConfigMigration writes old shader settings into.
        /// </summary>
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

        /// <summary>
        /// Must run before Unity calls Start, which reads pluginEnabled.Value.
        /// </summary>
        internal void Init(ManualLogSource log,
            ConfigEntry<bool> enabled,
            ConfigEntry<bool> cosmetics,
            ConfigEntry<bool> items,
            ConfigEntry<bool> interiors)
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

        // Waits a frame before checking for VR. Not running in VR means bailing out entirely
        // rather than polling forever.
        private IEnumerator Run()
        {
            yield return null;
            // If LCVR is not loaded, GetType returns null and the null-conditional chain ends in
            // null, which the check below treats as not in VR.
            bool? inVr = Type.GetType("LCVR.Managers.VRSession, LCVR")
                ?.GetProperty("InVR", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as bool?;
            if (inVr != true)
            {
                Log.LogInfo("Not running in VR, doing nothing");
                yield break;
            }

            configMenuType = Type.GetType("LethalConfig.MonoBehaviours.ConfigMenu, LethalConfig");
            cosmeticType = Type.GetType("MoreCompany.Cosmetics.CosmeticInstance, MoreCompany");
            // Runs as its own coroutine on a two-second timer, alongside the one-second loop
            // below.
            if (fixInteriors.Value) StartCoroutine(FixInteriorLoop());

            while (true)
            {
                yield return new WaitForSeconds(1f);

                // Separate try blocks mean a failing menu pass doesn't skip the cosmetics and
                // items pass on the same tick, and neither ends the loop.
                try
                {
                    if (configMenuType != null) FixConfigMenus();
                }
                catch (Exception ex)
                {
                    Log.LogError($"Failed to fix LethalConfig text: {ex}");
                }

                try { FixWorld(); }
                catch (Exception ex) { Log.LogError($"Failed to fix cosmetics/items: {ex}"); }
            }
        }

        // The player prefab's renderers carry the game's shaders, so a name map is built from them.
        private bool LoadGameShaders()
        {
            if (gameShaders.Count > 0) return true;
            var round = StartOfRound.Instance;
            // Before StartOfRound exists this returns false, and callers try again on their next
            // tick.
            if (round == null || round.playerPrefab == null) return false;

            foreach (var renderer in round.playerPrefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    // With duplicate names across renderers, the first shader found is kept.
                    if (material != null && material.shader != null && !gameShaders.ContainsKey(material.shader.name))
                    {
                        gameShaders[material.shader.name] = material.shader;
                    }
                }
            }

            if (gameShaders.Count > 0)
                Log.LogInfo("Game shaders from player prefab: " + string.Join(", ", gameShaders.Keys));
            return gameShaders.Count > 0;
        }

        // MoreCompany and similar mods put their materials on their own copies of Lethal's shaders,
        // which only render in one eye - so cosmetics and some scrap float off the player. The
        // materials are switched to the game's shader of the same name. Interiors are handled
        // separately.
        private void FixWorld()
        {
            // Nothing to do when neither cosmetics (enabled and MoreCompany present) nor items are
            // to be fixed.
            if ((!fixCosmetics.Value || cosmeticType == null) && !fixItems.Value) return;
            if (!LoadGameShaders()) return;

            int before = worldFixed;

            if (fixCosmetics.Value && cosmeticType != null)
            {
                foreach (var obj in UnityEngine.Object.FindObjectsOfType(cosmeticType, true))
                {
                    FixRenderers(((Component)obj).gameObject, "cosmetic");
                }
            }

            if (fixItems.Value)
            {
                // Without the includeInactive flag only active items are found, unlike the
                // cosmetic search above.
                foreach (var grabbable in FindObjectsOfType<GrabbableObject>())
                {
                    FixRenderers(grabbable.gameObject, "item");
                }
            }

            if (worldFixed > before)
                Log.LogInfo($"Switched {worldFixed - before} cosmetic/item material(s) to the game's shaders ({worldFixed} total)");
        }

        private void FixRenderers(GameObject root, string kind)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                FixRenderer(renderer, kind, root.name);
            }
        }

        /// <summary>
        /// Swaps each slot whose shader name is in gameShaders but whose Shader object is a
        /// different one; ownerName only labels the log line.
        /// </summary>
        private void FixRenderer(Renderer renderer, string kind, string ownerName)
        {
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int m = 0; m < materials.Length; m++)
            {
                var old = materials[m];
                if (old == null || old.shader == null) continue;
                if (!gameShaders.TryGetValue(old.shader.name, out var replacement))
                {
                    // Add returns false for a name already seen, so each unfixable shader name is
                    // logged once however many renderers use it.
                    if (reportedUnfixable.Add(old.shader.name))
                        Log.LogInfo($"Can't fix {kind} '{ownerName}': shader '{old.shader.name}' has no game version");
                    continue;
                }
                // Copies made by an earlier pass already use the game's shader, so a rescan of the
                // same renderer changes nothing and worldFixed stays put.
                if (old.shader == replacement) continue;

                // A cached copy that Unity has destroyed compares equal to null, so it is rebuilt
                // rather than reused.
                if (!convertedWorld.TryGetValue(old, out var mat) || mat == null)
                {
                    // The original material is never modified; renderQueue is set after the shader
                    // in the initializer so the original's queue is kept.
                    mat = new Material(old)
                    {
                        shader = replacement,
                        renderQueue = old.renderQueue,
                        name = old.name + " (VR)",
                    };
                    convertedWorld[old] = mat;
                }
                materials[m] = mat;
                changed = true;
                worldFixed++;
            }
            // The edited array takes effect only when assigned back, which happens only if a slot
            // changed.
            if (changed) renderer.sharedMaterials = materials;
        }

        // Interiors are static, so one pass per generated dungeon is enough.
        private IEnumerator FixInteriorLoop()
        {
            // Instance ID of the last dungeon root scanned; a root with a different ID counts as a
            // new dungeon.
            int lastDungeon = 0;
            while (true)
            {
                yield return new WaitForSeconds(2f);
                var round = RoundManager.Instance;
                var root = round != null && round.dungeonCompletedGenerating
                    ? round.dungeonGenerator?.Generator?.Root : null;
                if (root == null || root.GetInstanceID() == lastDungeon) continue;
                if (!LoadGameShaders()) continue;
                // Recorded only after shaders load, so a dungeon seen before StartOfRound is ready
                // is retried on the next tick.
                lastDungeon = root.GetInstanceID();

                var renderers = root.GetComponentsInChildren<Renderer>(true);
                int before = worldFixed;
                // Yields after i = 249, 499, 749 and so on, so at most 250 renderers run per
                // frame; 1000 renderers spread over four frames.
                for (int i = 0; i < renderers.Length; i++)
                {
                    // One failing renderer only logs a message, and the rest of the dungeon is
                    // still processed.
                    try
                    {
                        // Renderers destroyed between batches compare equal to null and are
                        // skipped.
                        if (renderers[i] != null)
                            FixRenderer(renderers[i], "interior", round.dungeonGenerator.Generator.DungeonFlow?.name ?? root.name);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"Failed to fix interior renderer: {ex.Message}");
                    }
                    // dungeons can hold thousands of renderers
                    if (i % 250 == 249) yield return null;
                }
                Log.LogInfo($"Interior: switched {worldFixed - before} material(s) on {renderers.Length} renderers to the game's shaders");
            }
        }

        // Each config menu and its "ConfigMenu" siblings get their text switched to converted
        // copies of their materials rather than changing the shader on the shared instance.
        private void FixConfigMenus()
        {
            // Inactive menus are included, so their text is converted before the menu is shown.
            var menus = FindObjectsOfType(configMenuType, true);
            if (menus.Length == 0) return;
            if (vrTextShader == null)
            {
                var assetManager = Type.GetType("LCVR.Assets.AssetManager, LCVR");
                vrTextShader = assetManager?.GetField("TMPAlwaysOnTop", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as Shader;
                // Until LCVR's field yields a Shader the pass stops here, and the one-second loop
                // retries.
                if (vrTextShader == null) return;
            }

            foreach (var obj in menus)
            {
                // The menu itself plus any sibling under the same parent whose name starts with
                // "ConfigMenu"; a menu at the scene root only fixes itself.
                var canvases = new List<Transform> { ((Component)obj).transform };
                var parent = canvases[0].parent;
                if (parent != null)
                {
                    foreach (Transform sibling in parent)
                    {
                        if (sibling != canvases[0] && sibling.name.StartsWith("ConfigMenu")) canvases.Add(sibling);
                    }
                }
                // Menus sharing a parent visit each other as siblings; Convert returns null for
                // text already on vrTextShader, so repeat visits change nothing.
                foreach (var canvas in canvases) FixTree(canvas);
            }
        }

        private void FixTree(Transform root)
        {
            int count = 0;
            foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                var converted = Convert(text.fontSharedMaterial);
                if (converted != null) { text.fontSharedMaterial = converted; count++; }
            }

            // Sub-meshes carry their own sharedMaterial, so they are converted separately from the
            // main text component.
            foreach (var sub in root.GetComponentsInChildren<TMP_SubMeshUI>(true))
            {
                var converted = Convert(sub.sharedMaterial);
                if (converted != null) { sub.sharedMaterial = converted; count++; }
            }

            // count only includes newly switched elements, so passes over already converted text
            // log nothing.
            if (count > 0 && !loggedFirstFix)
            {
                loggedFirstFix = true;
                Log.LogInfo($"Switched LethalConfig text to LCVR's VR text shader ({count} elements under {root.name})");
            }
        }

        private Material Convert(Material source)
        {
            // Null tells FixTree to neither reassign nor count the element.
            if (source == null || source.shader == vrTextShader) return null;
            // One copy per source material, rebuilt if Unity destroyed the earlier one; it keeps
            // the source's properties with only the shader and name changed.
            if (!converted.TryGetValue(source, out var mat) || mat == null)
            {
                mat = new Material(source) { shader = vrTextShader, name = source.name + " (VR)" };
                converted[source] = mat;
            }
            return mat;
        }
    }
}
