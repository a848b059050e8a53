using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TrollstavAim.Tests
{
    /// <summary>
    /// Loads the plug-in once, as the loader does, then sets up a world per test: a shader,
    /// flat ground at y = 0, the game's objects, and a player at the origin facing +z that holds
    /// a StaffRedTroll (range 15, spawn radius 4 around a random pathfindable spot, Aoe radius 3).
    /// </summary>
    internal sealed class World
    {
        private static readonly StringWriter s_out = new StringWriter();
        internal static readonly TrollstavAimPlugin s_plugin;
        internal static readonly string s_loadLog;
        private static int s_mark;

        public readonly Player Player;
        public readonly ItemDrop.ItemData Staff;
        public readonly SpawnAbility Ability;

        static World()
        {
            System.Console.SetOut(s_out);
            Paths.GameRootPath = Directory.CreateTempSubdirectory("trollstav").FullName;
            Directory.CreateDirectory(Path.Combine(Paths.GameRootPath, "BepInEx"));
            s_plugin = new GameObject("BepInEx_Manager").AddComponent<TrollstavAimPlugin>();
            s_loadLog = s_out.ToString();
        }

        public World(bool shader = true)
        {
            Reset();
            if (shader) new Shader("Sprites/Default", "_Color");
            Box(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));

            GameObject aoe = new GameObject("staff_aoe");
            aoe.AddComponent<Aoe>().m_radius = 3f;
            GameObject projectile = new GameObject("staff_projectile");
            Ability = projectile.AddComponent<SpawnAbility>();
            Ability.m_spawnRadius = 4f;
            Ability.m_getSolidHeightMargin = 3;
            Ability.m_targetType = SpawnAbility.TargetType.RandomPathfindablePosition;
            Ability.m_aoePrefab = aoe;
            GameObject prefab = new GameObject("StaffRedTroll");
            Staff = new ItemDrop.ItemData { m_dropPrefab = prefab, m_shared = new ItemDrop.ItemData.SharedData() };
            Staff.m_shared.m_name = "$item_staffredtroll";
            Staff.m_shared.m_attack = new Attack { m_attackProjectile = projectile, m_attackRange = 15f };
            prefab.AddComponent<ItemDrop>().m_itemData = Staff;

            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ObjectDB>().m_items.Add(prefab);
            game.AddComponent<ZoneSystem>();
            Player = new GameObject("Player").AddComponent<Player>();
            Player.m_weapon = Staff;
        }

        // Everything a test may change goes back to how the plug-in loaded.
        private static void Reset()
        {
            TrollstavAimPlugin.CfgEnabled.Value = true;
            TrollstavAimPlugin.CfgTrackedItems.Value = "StaffRedTroll,$item_staffredtroll";
            TrollstavAimPlugin.CfgRingSegments.Value = 40;
            TrollstavAimPlugin.CfgRingThickness.Value = 0.35f;
            TrollstavAimPlugin.CfgRadiusOverride.Value = 0f;
            TrollstavAimPlugin.CfgShowInnerRing.Value = true;
            TrollstavAimPlugin.CfgShowDamageRing.Value = false;
            TrollstavAimPlugin.CfgDamageRadiusOverride.Value = 0f;
            TrollstavAimPlugin.CfgLogPrediction.Value = false;
            TrollstavAimPlugin.CfgReconOnStart.Value = false;
            TrollstavAimPlugin.CfgReconPrefabs.Value = "StaffRedTroll";
            TrollstavAimPlugin.Indicator.Rebuild();
            TrollstavData.ClearCache();
            InventoryGui.s_open = Menu.s_open = global::Console.s_open = false;
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != s_plugin.gameObject && go != TrollstavAimPlugin.Indicator.gameObject) Object.Destroy(go);
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>()) Object.Destroy(s);
            // A frame with no player hides the indicator, so it logs again when shown.
            Frames(1);
            s_mark = s_out.GetStringBuilder().Length;
        }

        // What the plug-in and the game printed since the world was set up.
        public static string Log()
        {
            return s_out.ToString().Substring(s_mark);
        }

        public static int Count(string text)
        {
            return Log().Split(text).Length - 1;
        }

        public static void Box(Vector3 position, Vector3 size)
        {
            GameObject go = new GameObject("box");
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = size;
        }

        public static void Frames(int count, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame(deltaTime);
        }

        // The vertices of the ring "landing", "inner" or "damage" while it is shown, else null.
        public static Vector3[] Ring(string name)
        {
            GameObject ring = Resources.FindObjectsOfTypeAll<GameObject>()
                .FirstOrDefault(g => g.name == "TrollstavAim_" + name && g.activeSelf);
            return ring == null ? null : ring.GetComponent<MeshFilter>().sharedMesh.vertices;
        }

        // Vertices 0 and 1 lie at the band's two edges straight ahead (+z) of the centre.
        public static float Radius(Vector3[] ring, float centreZ = 15f)
        {
            return (ring[0].z + ring[1].z) / 2f - centreZ;
        }
    }
}
