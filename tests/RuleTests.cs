/*
 * xUnit tests that build a fresh World, set plugin config values, step frames, then check the
 * rings drawn and count log lines. Tests that change the ability call TrollstavData.ClearCache
 * before stepping, so the next frame reads the changed ability.
 */
using UnityEngine;
using Xunit;

namespace TrollstavAim.Tests
{
    // The rules the jobs rest on: item matching, ring sizes, resampling, failures and the dump's timing.
    public class RuleTests
    {
        [Fact]
        public void TrackedItems_MatchEitherNameInAnyCaseAndSkipEmptyEntries()
        {
            new World();
            // The entries carry blanks, spaces and mixed case. The asserts show they are trimmed
            // and matched case-insensitively against either name, and empty entries are skipped,
            // so an empty name never matches.
            TrollstavAimPlugin.CfgTrackedItems.Value = " ,staffredtroll,, $Item_Other ,";

            Assert.True(TrollstavAimPlugin.IsTrackedItem("StaffRedTroll", null));
            Assert.True(TrollstavAimPlugin.IsTrackedItem("", "$item_other"));
            Assert.False(TrollstavAimPlugin.IsTrackedItem("", ""));
            Assert.False(TrollstavAimPlugin.IsTrackedItem("Club", "$item_club"));
        }

        [Fact]
        public void InnerRing_ScalesWithTheOverrideAndHidesWhenOffOrNotRandom()
        {
            World w = new World();
            w.Ability.m_spawnRadius = 8f;
            TrollstavAimPlugin.CfgRadiusOverride.Value = 12f;
            World.Frames(1);
            // The override of 12 replaces the ability's own radius of 8. The inner ring is half of
            // it, 6.
            Assert.Equal(12f, World.Radius(World.Ring("landing")), 3);
            Assert.Equal(6f, World.Radius(World.Ring("inner")), 3);

            TrollstavAimPlugin.CfgShowInnerRing.Value = false;
            World.Frames(1);
            Assert.Null(World.Ring("inner"));

            TrollstavAimPlugin.CfgShowInnerRing.Value = true;
            // Once the target type is no longer random, only the inner ring goes away and the
            // landing ring stays.
            w.Ability.m_targetType = SpawnAbility.TargetType.ClosestEnemy;
            TrollstavData.ClearCache();
            World.Frames(1);
            Assert.Null(World.Ring("inner"));
            Assert.NotNull(World.Ring("landing"));
        }

        [Fact]
        public void DamageRing_TakesItsOverrideAndHidesWithoutAoe()
        {
            World w = new World();
            TrollstavAimPlugin.CfgShowDamageRing.Value = true;
            TrollstavAimPlugin.CfgDamageRadiusOverride.Value = 5f;
            World.Frames(1);
            Assert.Equal(5f, World.Radius(World.Ring("damage")), 3);

            // With no aoe prefab, the damage ring is dropped even though it is switched on with an
            // override.
            w.Ability.m_aoePrefab = null;
            TrollstavData.ClearCache();
            World.Frames(1);
            Assert.Null(World.Ring("damage"));
        }

        [Fact]
        public void Ring_StillFollowsChangedGroundAfter30Frames()
        {
            new World();
            World.Frames(1);
            // Ground raised under vertex 20 (x = 3.825, z = 15), away from the centre.
            World.Box(new Vector3(6f, 0.25f, 15f), new Vector3(6f, 0.5f, 6f));

            // The box spans y 0 to 0.5. After 29 more frames the vertex still sits 0.07 above the
            // old ground. The 30th frame resamples it to 0.5 + 0.07 = 0.57.
            World.Frames(29);
            Assert.Equal(0.07f, World.Ring("landing")[20].y, 3);
            World.Frames(1);
            Assert.Equal(0.57f, World.Ring("landing")[20].y, 3);
        }

        [Fact]
        public void StaffWithoutSpawnAbility_IsWarnedOnceAndShowsNoRing()
        {
            World w = new World();
            w.Staff.m_shared.m_attack.m_attackProjectile = new GameObject("arrow");
            World.Frames(5);

            Assert.Null(World.Ring("landing"));
            // Five frames are stepped, but each warning is logged only once.
            Assert.Equal(1, World.Count("projectile 'arrow' has no SpawnAbility"));
            Assert.Equal(1, World.Count("Tracked item 'StaffRedTroll' has no usable summon attack"));
        }

        [Fact]
        public void DumpOnStart_RunsWhenObjectDBExistsThenAt0And5And25SecondsAfterZNetSceneWakes()
        {
            new World();
            World.Frames(1);
            new GameObject("scene").AddComponent<ZNetScene>();
            // With the dump off, a waking ZNetScene writes nothing.
            Assert.Equal(0, World.Count("Recon written to"));

            TrollstavAimPlugin.CfgReconOnStart.Value = true;
            World.Frames(1);
            Assert.Equal(1, World.Count("Recon written to"));
            new GameObject("scene").AddComponent<ZNetScene>();
            // A new ZNetScene writes straight away, which is its 0 s dump.
            Assert.Equal(2, World.Count("Recon written to"));
            World.Frames(1, 4.5f);
            Assert.Equal(2, World.Count("Recon written to"));
            // The total reaches 5.5 s here, which passes the 5 s mark and gives the third dump.
            World.Frames(1, 1f);
            Assert.Equal(3, World.Count("Recon written to"));
            World.Frames(1, 19f);
            Assert.Equal(3, World.Count("Recon written to"));
            // From 24.5 s, five 1 s frames pass the 25 s mark, which gives the fourth and last
            // dump.
            World.Frames(5, 1f);
            Assert.Equal(4, World.Count("Recon written to"));
        }
    }
}
