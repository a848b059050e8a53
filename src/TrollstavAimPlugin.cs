/*
 * Sets up the plugin when BepInEx loads it. Awake binds every configuration entry, builds the set
 * of tracked item names, applies the assembly's Harmony patches, and adds an AimIndicator to a
 * GameObject kept across scene loads. Configuration changes flow out through SettingChanged
 * handlers: editing the tracked items rebuilds the name set and calls TrollstavData.ClearCache,
 * and editing the ring appearance makes the indicator destroy and recreate its rings. Update
 * handles the toggle hotkey and the prefab dump, which RunRecon writes to a file under the game
 * folder through Recon.WriteReport. A Harmony postfix on ZNetScene.Awake logs prefab counts and
 * schedules dumps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TrollstavAim
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class TrollstavAimPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Priraren.TrollstavAim";
        public const string PluginName = "Trollstav Aim Indicator";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so that AimIndicator, GroundRing and the patch classes can log without a
        /// reference to the plugin.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Lets the static Harmony postfix start coroutines on the plugin's MonoBehaviour.
        /// </summary>
        internal static TrollstavAimPlugin Instance;
        internal static AimIndicator Indicator;

        internal static ConfigEntry<bool> CfgEnabled;
        internal static ConfigEntry<KeyCode> CfgToggleKey;
        internal static ConfigEntry<string> CfgTrackedItems;
        internal static ConfigEntry<int> CfgRingSegments;
        internal static ConfigEntry<float> CfgRingThickness;
        internal static ConfigEntry<float> CfgInnerThickness;
        internal static ConfigEntry<float> CfgHeightOffset;
        internal static ConfigEntry<Color> CfgRingColor;
        internal static ConfigEntry<float> CfgRadiusOverride;
        internal static ConfigEntry<bool> CfgShowInnerRing;
        internal static ConfigEntry<bool> CfgShowDamageRing;
        internal static ConfigEntry<int> CfgDamageSegments;
        internal static ConfigEntry<float> CfgDamageThickness;
        internal static ConfigEntry<float> CfgDamageRadiusOverride;
        internal static ConfigEntry<Color> CfgDamageRingColor;
        internal static ConfigEntry<bool> CfgReconOnStart;
        internal static ConfigEntry<string> CfgReconPrefabs;
        internal static ConfigEntry<bool> CfgReconListAll;
        internal static ConfigEntry<KeyCode> CfgReconKey;
        internal static ConfigEntry<bool> CfgLogPrediction;

        /// <summary>
        /// Case-insensitive, so config entries match names however they are capitalised.
        /// </summary>
        private static readonly HashSet<string> s_tracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private Harmony m_harmony;
        /// <summary>
        /// Set after the first start-up dump, so Update runs it only once per session.
        /// </summary>
        private bool m_dumpedMenuTime;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            CfgEnabled = Config.Bind("1. General", "Enabled", true,
                "Show the landing indicator while a summon staff is equipped.");
            CfgToggleKey = Config.Bind("1. General", "ToggleKey", KeyCode.F8,
                "Hotkey that switches the indicator on and off.");
            // IsTrackedItem matches each entry against either the prefab name or the item name
            // token.
            CfgTrackedItems = Config.Bind("1. General", "TrackedItems", "StaffRedTroll,$item_staffredtroll",
                "Comma separated item prefab names (or item name tokens) that get an indicator. " +
                "The vanilla Trollstav is StaffRedTroll.");

            CfgRingSegments = Config.Bind("2. Landing ring", "Segments", 40,
                new ConfigDescription("How many segments the landing ring is built from.",
                new AcceptableValueRange<int>(8, 200)));
            CfgRadiusOverride = Config.Bind("2. Landing ring", "RadiusOverride", 0f, new ConfigDescription(
                "0 = use the staff's own spawn radius (the game rolls the landing spot anywhere between half and all of it). "
                + "Set a positive value to force a radius in meters.",
                new AcceptableValueRange<float>(0f, 30f)));
            CfgShowInnerRing = Config.Bind("2. Landing ring", "ShowInnerRing", true,
                "Also draw the inner edge of the landing area. The spot is never closer to the centre than this.");
            CfgRingThickness = Config.Bind("2. Landing ring", "Thickness", 0.35f,
                new ConfigDescription("Width of the ring band in meters.",
                new AcceptableValueRange<float>(0.05f, 3f)));
            CfgInnerThickness = Config.Bind("2. Landing ring", "InnerThickness", 0.16f,
                new ConfigDescription("Width of the inner band in meters.",
                new AcceptableValueRange<float>(0.05f, 3f)));
            CfgHeightOffset = Config.Bind("2. Landing ring", "HeightOffset", 0.07f,
                "How far above the ground the ring floats.");
            CfgRingColor = Config.Bind("2. Landing ring", "Color", new Color(1f, 0.45f, 0.1f, 0.9f),
                "Ring colour (RGBA).");

            CfgShowDamageRing = Config.Bind("3. Damage ring", "Enabled", false,
                "Also draw the radius of the impact blast the summoned creature lands with.");
            CfgDamageSegments = Config.Bind("3. Damage ring", "Segments", 56,
                new ConfigDescription("How many segments the damage ring is built from.",
                new AcceptableValueRange<int>(8, 200)));
            CfgDamageThickness = Config.Bind("3. Damage ring", "Thickness", 0.5f,
                new ConfigDescription("Width of the damage ring band in meters.",
                new AcceptableValueRange<float>(0.05f, 3f)));
            CfgDamageRadiusOverride = Config.Bind("3. Damage ring", "RadiusOverride", 0f,
                new ConfigDescription("0 = use the attack's own blast radius.",
                new AcceptableValueRange<float>(0f, 40f)));
            CfgDamageRingColor = Config.Bind("3. Damage ring", "Color", new Color(1f, 0.15f, 0.1f, 0.75f),
                "Damage ring colour (RGBA).");

            CfgLogPrediction = Config.Bind("4. Debug", "LogPrediction", false,
                "Write the predicted landing point to the log once a second while the staff is held.");
            CfgReconOnStart = Config.Bind("4. Debug", "DumpPrefabsOnStart", false,
                "Write BepInEx/TrollstavAim-recon.log with the loaded prefab data after the net scene is built.");
            CfgReconPrefabs = Config.Bind("4. Debug", "DumpPrefabNames", "StaffRedTroll",
                "Comma separated prefab names to dump.");
            CfgReconListAll = Config.Bind("4. Debug", "DumpListAllTrollPrefabs", true,
                "Also list every loaded prefab whose name contains troll/staff/summon.");
            CfgReconKey = Config.Bind("4. Debug", "DumpHotkey", KeyCode.F9,
                "Hotkey that re-runs the prefab dump while in game.");

            // Called once before the handler is attached, so the starting value is loaded without
            // waiting for a change event.
            RefreshTrackedItems();
            CfgTrackedItems.SettingChanged += delegate { RefreshTrackedItems(); };

            m_harmony = new Harmony(PluginGuid);
            try
            {
                // A failure is logged and not rethrown, so the indicator GameObject below is still
                // created.
                m_harmony.PatchAll(typeof(TrollstavAimPlugin).Assembly);
                Log.LogInfo("Harmony patches applied.");
            }
            catch (Exception ex)
            {
                Log.LogError("Harmony PatchAll failed: " + ex);
            }

            // A separate host kept across scene loads, so the indicator outlives the scene that
            // was loaded when Awake ran.
            GameObject host = new GameObject("TrollstavAim.Indicator");
            DontDestroyOnLoad(host);
            Indicator = host.AddComponent<AimIndicator>();

            // The rings read their look only when built, so an edit of it builds them again.
            EventHandler rebuild = delegate { Indicator.Rebuild(); };
            // Settings that Tick reads each frame, such as the radius overrides and the show
            // toggles, need no handler here.
            CfgRingSegments.SettingChanged += rebuild;
            CfgRingThickness.SettingChanged += rebuild;
            CfgInnerThickness.SettingChanged += rebuild;
            CfgHeightOffset.SettingChanged += rebuild;
            CfgRingColor.SettingChanged += rebuild;
            CfgDamageSegments.SettingChanged += rebuild;
            CfgDamageThickness.SettingChanged += rebuild;
            CfgDamageRingColor.SettingChanged += rebuild;

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        internal static bool IsTrackedItem(string prefabName, string itemToken)
        {
            // A match on either name is enough, and null or empty names never match.
            if (!string.IsNullOrEmpty(prefabName) && s_tracked.Contains(prefabName)) return true;
            if (!string.IsNullOrEmpty(itemToken) && s_tracked.Contains(itemToken)) return true;
            return false;
        }

        private static void RefreshTrackedItems()
        {
            s_tracked.Clear();
            // A null value splits as empty, and blank pieces are dropped, so " A, ,B " yields A
            // and B.
            string[] parts = (CfgTrackedItems.Value ?? string.Empty).Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string item = parts[i].Trim();
                if (item.Length > 0) s_tracked.Add(item);
            }
            // Runs after every rebuild of the set, including the first one in Awake.
            TrollstavData.ClearCache();
        }

        private void Update()
        {
            try
            {
                // The start-up dump waits until ObjectDB.instance exists and then runs once.
                if (CfgReconOnStart.Value && !m_dumpedMenuTime && ObjectDB.instance != null)
                {
                    m_dumpedMenuTime = true;
                    RunRecon();
                }

                if (Input.GetKeyDown(CfgToggleKey.Value))
                {
                    // Writing the entry stores the new state, and Tick reads it next frame to hide
                    // or show the rings.
                    CfgEnabled.Value = !CfgEnabled.Value;
                    Log.LogInfo("Indicator " + (CfgEnabled.Value ? "enabled" : "disabled") + ".");
                    // The on-screen message needs a local player. Without one, only the log line
                    // appears.
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                            PluginName + ": " + (CfgEnabled.Value ? "on" : "off"));
                }
                // The dump hotkey works whether or not the start-up dump setting is on.
                if (Input.GetKeyDown(CfgReconKey.Value)) RunRecon();
            }
            catch (Exception ex)
            {
                Log.LogError("Update: " + ex);
            }
        }

        internal static void RunRecon()
        {
            try
            {
                // The path is built under the game root, so the report sits next to BepInEx's own
                // files.
                string path = System.IO.Path.Combine(Paths.GameRootPath, "BepInEx", "TrollstavAim-recon.log");
                List<string> names = new List<string>();
                string[] parts = (CfgReconPrefabs.Value ?? string.Empty).Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string item = parts[i].Trim();
                    if (item.Length > 0) names.Add(item);
                }
                // Blank entries were dropped above, so an empty setting passes an empty list.
                Recon.WriteReport(path, names, CfgReconListAll.Value);
                Log.LogInfo("Recon written to " + path);
            }
            catch (Exception ex)
            {
                // Errors are logged here, so a failed dump never reaches Update's own handler.
                Log.LogError("Recon failed: " + ex);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Patch_ZNetScene_Awake
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetScene __instance)
            {
                // __instance is the ZNetScene whose Awake has just finished.
                TrollstavAimPlugin.Log.LogInfo("ZNetScene awake: " + __instance.m_prefabs.Count + " net prefabs, "
                    + __instance.m_nonNetViewPrefabs.Count + " non-net prefabs.");
                // Dumps right away, then again after 5 and 20 more seconds.
                if (TrollstavAimPlugin.Instance != null)
                    TrollstavAimPlugin.Instance.StartCoroutine(DelayedRecon());
            }

            private static IEnumerator DelayedRecon()
            {
                // The setting is read once when the coroutine starts, so turning it off midway
                // does not stop the remaining dumps.
                if (!TrollstavAimPlugin.CfgReconOnStart.Value) yield break;
                foreach (float delay in new float[] { 0f, 5f, 20f })
                {
                    // WaitForSeconds uses scaled time, so a game paused with a time scale of 0
                    // holds back the later dumps.
                    if (delay > 0f) yield return new WaitForSeconds(delay);
                    TrollstavAimPlugin.RunRecon();
                }
            }
        }
    }
}
