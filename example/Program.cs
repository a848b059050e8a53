// The host's part, as the loader and the game would do it: a game folder, ground with a step, a
// loaded shader, the staff in ObjectDB and ZNetScene, and a player holding it. It loads the
// plug-in, runs frames, presses F9 and F8, and prints what a player would see.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TrollstavAim;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        // The game folder is the current folder.
        Directory.CreateDirectory(Path.Combine(Paths.GameRootPath, "BepInEx"));
        new Shader("Sprites/Default", "_Color");
        Box("ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        // A step 1 m high from z = 17 on, under the far side of the ring.
        Box("step", new Vector3(0f, 0.5f, 27f), new Vector3(200f, 1f, 20f));

        // The loader creates the plug-in before the game builds its world.
        new GameObject("BepInEx_Manager").AddComponent<TrollstavAimPlugin>();

        GameObject aoe = new GameObject("staff_redtroll_aoe");
        aoe.AddComponent<Aoe>().m_radius = 3f;
        GameObject projectile = new GameObject("staff_redtroll_projectile");
        SpawnAbility ability = projectile.AddComponent<SpawnAbility>();
        ability.m_spawnRadius = 4f;
        ability.m_getSolidHeightMargin = 3;
        ability.m_targetType = SpawnAbility.TargetType.RandomPathfindablePosition;
        ability.m_aoePrefab = aoe;
        GameObject staff = new GameObject("StaffRedTroll");
        ItemDrop drop = staff.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemDrop.ItemData { m_dropPrefab = staff, m_shared = new ItemDrop.ItemData.SharedData() };
        drop.m_itemData.m_shared.m_name = "$item_staffredtroll";
        drop.m_itemData.m_shared.m_attack = new Attack { m_attackProjectile = projectile, m_attackType = Attack.AttackType.Projectile, m_attackRange = 15f };

        // The game's lists are filled before its objects wake.
        GameObject game = new GameObject("_GameMain");
        game.SetActive(false);
        game.AddComponent<ObjectDB>().m_items.Add(staff);
        ZNetScene scene = game.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(staff);
        scene.m_prefabs.Add(projectile);
        scene.m_nonNetViewPrefabs.Add(aoe);
        game.AddComponent<ZoneSystem>();
        game.SetActive(true);

        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_weapon = drop.m_itemData;

        Frames(3);
        PrintRings();
        Engine.PressKey(KeyCode.F9);
        Frames(1);
        Engine.PressKey(KeyCode.F8);
        Frames(1);
        PrintRings();
        Engine.PressKey(KeyCode.F8);
        Frames(1);
        PrintRings();
    }

    private static void Box(string name, Vector3 position, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame(0.1f);
    }

    private static void PrintRings()
    {
        MeshFilter[] rings = Resources.FindObjectsOfTypeAll<MeshFilter>().Where(f => f.gameObject.activeSelf).ToArray();
        if (rings.Length == 0) System.Console.WriteLine("(no ring shown)");
        foreach (MeshFilter ring in rings)
        {
            Vector3[] v = ring.sharedMesh.vertices;
            float cx = v.Average(p => p.x), cz = v.Average(p => p.z);
            float radius = v.Average(p => (float)Math.Sqrt((p.x - cx) * (p.x - cx) + (p.z - cz) * (p.z - cz)));
            System.Console.WriteLine(ring.name + ": centre (" + cx.ToString("0.00") + ", " + cz.ToString("0.00")
                + ") radius " + radius.ToString("0.00") + ", vertex heights "
                + string.Join(" ", v.Select(p => p.y.ToString("0.00")).Distinct()));
        }
    }
}
