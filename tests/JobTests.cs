/*
 * Drives the plug-in through its jobs the way the game does: each test builds a World, runs engine
 * frames with World.Frames, then checks what came out, namely ring vertices from World.Ring (null
 * while a ring is not shown), log lines via World.Log and World.Count, the dump file and the
 * setting entries. The ring numbers all trace back to one staff: a 15 m attack range, spawn radius
 * 4 for the landing ring, half that for the inner ring, Aoe radius 3 for the damage ring, and a
 * 0.07 m lift above the ground. Settings and screen flags are static fields, so the load test puts
 * the segments back to 40 and the hiding test resets every flag before its next pass.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace TrollstavAim.Tests
{
    // One test a job of the plug-in, run through the engine's frames as the game runs it.
    public class JobTests
    {
        [Fact]
        public void Load_BindsSettingsPatchesAndCreatesTheIndicator()
        {
            Assert.Contains("Harmony patches applied.", World.s_loadLog);
            Assert.Contains("Trollstav Aim Indicator 1.0.0 loaded.", World.s_loadLog);
            Assert.Equal("TrollstavAim.Indicator", TrollstavAimPlugin.Indicator.gameObject.name);

            BepInEx.Configuration.ConfigFile config = World.s_plugin.Config;
            // Bind hands back the entry already bound under a section and key, so Assert.Same
            // proves the plug-in bound each setting under exactly that pair; the defaults passed
            // here are never used.
            Assert.Same(TrollstavAimPlugin.CfgToggleKey, config.Bind("1. General", "ToggleKey", KeyCode.F9, ""));
            Assert.Same(TrollstavAimPlugin.CfgRingSegments, config.Bind("2. Landing ring", "Segments", 0, ""));
            Assert.Same(TrollstavAimPlugin.CfgDamageRadiusOverride, config.Bind("3. Damage ring", "RadiusOverride", 0f, ""));
            Assert.Same(TrollstavAimPlugin.CfgReconKey, config.Bind("4. Debug", "DumpHotkey", KeyCode.F9, ""));
            Assert.Equal(KeyCode.F8, TrollstavAimPlugin.CfgToggleKey.Value);
            Assert.Equal(56, TrollstavAimPlugin.CfgDamageSegments.Value);
            Assert.Equal(0.07f, TrollstavAimPlugin.CfgHeightOffset.Value);

            // 500 reads back as 200, so the segment setting's range clamps at 200 on the way in;
            // the value is then set to 40 because the entry is static and later tests read it.
            TrollstavAimPlugin.CfgRingSegments.Value = 500;
            Assert.Equal(200, TrollstavAimPlugin.CfgRingSegments.Value);
            TrollstavAimPlugin.CfgRingSegments.Value = 40;
        }

        [Fact]
        public void LandingRing_StandsAheadOfTheTurnedPlayerOnTheGround()
        {
            World w = new World();
            // A step 1 m high from x = 17 on, under the ring's far side.
            World.Box(new Vector3(30f, 0.5f, 0f), new Vector3(26f, 1f, 200f));
            Attack attack = w.Staff.m_shared.m_attack;
            attack.m_attackOffset = 2f;
            // Standing 5 m up: the ground is out of the 3 m margin and found by the wider search.
            w.Player.transform.position = new Vector3(0f, 5f, 0f);
            // A 90° turn about y makes forward +x and right -z, so the 15 m range and the 2 m
            // attack offset along right give the nominal centre (15, 0, -2).
            w.Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            World.Frames(1);

            Assert.Contains("nominal=(15.00,0.00,-2.00)", World.Log());
            Vector3[] ring = World.Ring("landing");
            Assert.Equal(80, ring.Length);
            Assert.Equal(15f, ring[0].x, 3);
            Assert.Equal(4f, World.Radius(ring, -2f), 3);
            // Vertex 0 stands on flat ground at y 0, so its height is just the 0.07 offset.
            Assert.Equal(0.07f, ring[0].y, 3);
            // Vertex 20 lies a quarter turn on, at x = 15 + 3.825, on the step.
            Assert.Equal(18.825f, ring[20].x, 3);
            Assert.Equal(1.07f, ring[20].y, 3);
        }

        [Fact]
        public void InnerRing_ShowsHalfTheSpawnRadius()
        {
            new World();
            World.Frames(1);

            // 2 is half the staff's spawn radius of 4.
            Assert.Equal(2f, World.Radius(World.Ring("inner")), 3);
        }

        [Fact]
        public void DamageRing_ShowsTheAoeRadiusWhenEnabled()
        {
            new World();
            World.Frames(1);
            // The damage ring is off by default; once on, its radius 3 is the staff's Aoe
            // m_radius.
            Assert.Null(World.Ring("damage"));

            TrollstavAimPlugin.CfgShowDamageRing.Value = true;
            World.Frames(1);
            Assert.Equal(3f, World.Radius(World.Ring("damage")), 3);
        }

        [Fact]
        public void Hiding_NoRingWhileDisabledDeadInAScreenOrUntracked()
        {
            World w = new World();
            ItemDrop.ItemData club = new ItemDrop.ItemData { m_dropPrefab = new GameObject("Club"), m_shared = new ItemDrop.ItemData.SharedData() };
            // Each action hides the ring for its own reason: Club stands for an item outside the
            // tracked list. Destroying the player comes last because nothing after it can bring
            // the player back for another pass.
            Action[] hides =
            {
                () => TrollstavAimPlugin.CfgEnabled.Value = false, () => w.Player.m_dead = true,
                () => InventoryGui.s_open = true, () => Menu.s_open = true, () => global::Console.s_open = true,
                () => w.Player.m_weapon = club, () => UnityEngine.Object.Destroy(w.Player.gameObject)
            };
            foreach (Action hide in hides)
            {
                World.Frames(1);
                Assert.NotNull(World.Ring("landing"));
                hide();
                World.Frames(1);
                Assert.Null(World.Ring("landing"));
                TrollstavAimPlugin.CfgEnabled.Value = true;
                w.Player.m_dead = false;
                InventoryGui.s_open = Menu.s_open = global::Console.s_open = false;
                w.Player.m_weapon = w.Staff;
            }
        }

        [Fact]
        public void ToggleKey_FlipsTheIndicatorAndTellsThePlayer()
        {
            World w = new World();
            Engine.PressKey(KeyCode.F8);
            World.Frames(1);
            Assert.Contains("Indicator disabled.", World.Log());
            Assert.Contains("[TopLeft] Trollstav Aim Indicator: off", World.Log());
            Assert.Null(World.Ring("landing"));

            Engine.PressKey(KeyCode.F8);
            World.Frames(1);
            Assert.Contains("[TopLeft] Trollstav Aim Indicator: on", World.Log());
            Assert.NotNull(World.Ring("landing"));

            UnityEngine.Object.Destroy(w.Player.gameObject);
            Engine.PressKey(KeyCode.F8);
            World.Frames(1);
            // With no player, the third press still flips CfgEnabled, from on back to off, but
            // sends no third top-left message.
            Assert.Equal(2, World.Count("[TopLeft]"));
            Assert.False(TrollstavAimPlugin.CfgEnabled.Value);
        }

        [Fact]
        public void TrackedItemsEdit_AppliesAtOnceAndDropsCachedStaffData()
        {
            World w = new World();
            World.Frames(1);
            // The radius changes after the first frame has already read the staff, and the ring
            // stays at 4, so the staff data was cached; editing the tracked items clears that
            // cache, and the next build reads 6.
            w.Ability.m_spawnRadius = 6f;
            World.Frames(1);
            Assert.Equal(4f, World.Radius(World.Ring("landing")), 3);

            TrollstavAimPlugin.CfgTrackedItems.Value = "Club";
            World.Frames(1);
            Assert.Null(World.Ring("landing"));

            TrollstavAimPlugin.CfgTrackedItems.Value = "StaffRedTroll";
            World.Frames(1);
            Assert.Equal(6f, World.Radius(World.Ring("landing")), 3);
        }

        [Fact]
        public void RingLookEdit_RebuildsTheRingsWithTheNewValues()
        {
            new World();
            World.Frames(1);
            Vector3[] ring = World.Ring("landing");
            // Vertices 0 and 1 sit on one spoke running along z, so their z gap is the ring
            // thickness, 0.35 by default.
            Assert.Equal(0.35f, ring[1].z - ring[0].z, 3);

            TrollstavAimPlugin.CfgRingThickness.Value = 1f;
            World.Frames(1);
            ring = World.Ring("landing");
            Assert.Equal(1f, ring[1].z - ring[0].z, 3);
        }

        [Fact]
        public void LogPrediction_LogsOnceASecondOfGameTime()
        {
            new World();
            TrollstavAimPlugin.CfgLogPrediction.Value = true;
            // Frames at 0, 0.3, ... 1.8 s: lines at 0 and 1.2 s.
            World.Frames(7, 0.3f);

            // The facing is unturned here, so forward is +z and the centre is 15 m along it; 1.2 s
            // is the first frame a full second after the line at 0, and the next would fall at 2.4
            // s, past the last frame.
            Assert.Equal(2, World.Count("predict: nominal=(0.00,0.00,15.00) range=15 outer=4 inner=2"));
        }

        [Fact]
        public void PrefabDump_HotkeyWritesTheStaffsFields()
        {
            World w = new World();
            // A child of the staff prefab must appear in the dump as a GameObject line indented by
            // two spaces.
            new GameObject("attach").transform.parent = w.Staff.m_dropPrefab.transform;
            // The list holds an empty entry and a space before Nope; the asserts show the empty
            // one is skipped and Nope is trimmed before lookup.
            TrollstavAimPlugin.CfgReconPrefabs.Value = "StaffRedTroll,, Nope";
            Engine.PressKey(KeyCode.F9);
            World.Frames(1);

            string dump = File.ReadAllText(Path.Combine(Paths.GameRootPath, "BepInEx", "TrollstavAim-recon.log"));
            Assert.Contains("Sprites/Default -> FOUND", dump);
            Assert.Contains("StaffRedTroll   [ObjectDB]", dump);
            Assert.Contains("PREFAB: StaffRedTroll", dump);
            Assert.Contains("m_spawnRadius = 4", dump);
            Assert.Contains("m_radius = 3", dump);
            Assert.Contains("\n  GameObject \"attach\"", dump);
            Assert.Contains("PREFAB NOT FOUND: Nope", dump);
            Assert.DoesNotContain("PREFAB NOT FOUND: \n", dump);
        }

        [Fact]
        public void NoShader_WarnsOnceAndRetriesEveryTwoSeconds()
        {
            // Attempts at 0.6 and 3 s fail, the next comes at 5 s.
            new World(shader: false);
            // Three more frames of 0.6 s after the shader appears only reach 4.8 s, short of the 5
            // s retry; the ninth frame, at 5.4 s, builds the ring.
            World.Frames(5, 0.6f);
            new Shader("UI/Default");
            World.Frames(3, 0.6f);
            Assert.Null(World.Ring("landing"));
            World.Frames(1, 0.6f);

            Assert.NotNull(World.Ring("landing"));
            // Two attempts failed, yet the warning appears once.
            Assert.Equal(1, World.Count("Cannot build the landing ring: no unlit/transparent shader found in this build"));
        }
    }
}
