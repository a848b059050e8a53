// Stand-in for the game (assembly assembly_valheim): the classes the plug-in reads, as plain
// components and data that the host sets up. It plays nothing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name == name);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(p => p != null && p.name == name);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    // Looks for solid ground from margin above p down to margin below it.
    public bool GetSolidHeight(Vector3 p, out float height, int margin)
    {
        RaycastHit hit;
        bool found = Physics.Raycast(new Vector3(p.x, p.y + margin, p.z), Vector3.down, out hit, margin * 2f,
            Physics.DefaultRaycastLayers);
        height = hit.point.y;
        return found;
    }
}

public class Player : MonoBehaviour
{
    // The player the host spawned last.
    public static Player m_localPlayer;

    // Set by the host: whether the player is dead, and the item in its hands.
    public bool m_dead;
    public ItemDrop.ItemData m_weapon;

    private void Awake()
    {
        m_localPlayer = this;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_weapon;
    }

    /// <summary>
    /// The game shows this message on screen; this stub only prints the type and text to standard
    /// output.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[" + type + "] " + msg);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft
    }
}

// The host opens and closes these screens.
public static class InventoryGui
{
    public static bool s_open;

    public static bool IsVisible() { return s_open; }
}

public static class Menu
{
    public static bool s_open;

    public static bool IsVisible() { return s_open; }
}

public static class Console
{
    public static bool s_open;

    public static bool IsVisible() { return s_open; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;

    public class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared;

        public class SharedData
        {
            public string m_name = "";
            public Attack m_attack;
        }
    }
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Projectile
    }

    public GameObject m_attackProjectile;
    public AttackType m_attackType;
    public float m_attackRange;
    public float m_attackHeight;
    public float m_attackOffset;
    public float m_attackEitr;
    public float m_attackHealthPercentage;
    public string m_attackAnimation = "";
}

public class SpawnAbility : MonoBehaviour
{
    public enum TargetType
    {
        ClosestEnemy,
        RandomPathfindablePosition
    }

    public float m_spawnRadius;
    public float m_spawnGroundOffset;
    public int m_getSolidHeightMargin;
    public bool m_snapToTerrain;
    public bool m_circleSpawn;
    public float m_preSpawnDelay;
    public int m_maxSpawned;
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public TargetType m_targetType;
    public GameObject m_aoePrefab;
}

public class Aoe : MonoBehaviour
{
    public float m_radius;
}
