/*
 * Writes a plain-text diagnostic dump of the game's shaders and prefabs, and turns a summon
 * staff's attack data into cached settings used to compute where its summon lands.
 * Recon.WriteReport resets its static buffer, line counter and visited set, then writes shader
 * probes and optionally a name-filtered prefab list. It then walks each requested prefab through
 * DumpGameObject, DumpFields and DumpValue, which call one another and are bounded by depth, line
 * and collection caps. TrollstavData.Resolve filters items through
 * TrollstavAimPlugin.IsTrackedItem and builds a TrollstavInfo from the item's Attack and the
 * projectile's SpawnAbility and Aoe. It caches hits and misses per key until ClearCache, and
 * NominalPoint projects the attack origin onto solid ground.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TrollstavAim
{
    // =========================================================================================
    // Recon: dumps every prefab name containing troll/staff/summon and, for the prefabs given,
    // walks the whole GameObject graph — every component, plus every instance field of those
    // components (incl. non-public ones) with type and value, any nested GameObject and asset refs.
    // The dump is written to the path passed in.
    // =========================================================================================
    internal static class Recon
    {
        /// <summary>
        /// Caps recursion: depth grows by one for each nested GameObject, component or field
        /// object, so a chain deeper than this is cut off with a marker or skipped.
        /// </summary>
        private const int MaxDepth = 8;
        /// <summary>
        /// Soft limit on report size; Line keeps counting past it but stops appending text.
        /// </summary>
        private const int MaxLines = 40000;
        /// <summary>
        /// At most this many elements of any enumerable field are printed before a truncation line.
        /// </summary>
        private const int MaxCollection = 24;

        /// <summary>
        /// Instance IDs of GameObjects already written in the current report, so reference cycles
        /// and shared children are printed once.
        /// </summary>
        private static readonly HashSet<int> s_visited = new HashSet<int>();
        private static readonly StringBuilder s_sb = new StringBuilder();
        private static int s_lines;

        public static void WriteReport(string path, IEnumerable<string> prefabNames, bool listTrollPrefabs)
        {
            // Reset first: without clearing the visited set, objects dumped in an earlier report
            // would show only as "already dumped".
            s_visited.Clear();
            s_sb.Length = 0;
            s_lines = 0;

            Line("=== TrollstavAim prefab recon ===");
            Line("time: " + DateTime.Now.ToString("u"));
            Line("game: " + (ZNetScene.instance != null ? "ZNetScene present" : "ZNetScene MISSING"));
            Line("");

            // Shader probes are written whatever the scene state, so the report is useful from the
            // main menu too.
            DumpShaders();

            if (listTrollPrefabs)
            {
                ZNetScene scene = ZNetScene.instance;
                ObjectDB db = ObjectDB.instance;
                Line("--- ZNetScene: " + (scene == null ? "not loaded (main menu)" : "loaded") +
                     " | ObjectDB: " + (db == null ? "not loaded" : db.m_items.Count + " items") + " ---");
                if (scene != null)
                {
                    // Null entries are counted and shown as unresolved prefabs rather than skipped
                    // silently.
                    int netNull = 0, nonNetNull = 0;
                    foreach (GameObject g in scene.m_prefabs) { if (g == null) netNull++; }
                    foreach (GameObject g in scene.m_nonNetViewPrefabs) { if (g == null) nonNetNull++; }
                    Line("--- ZNetScene prefab lists: " + scene.m_prefabs.Count + " net (" + netNull +
                         " unresolved), " + scene.m_nonNetViewPrefabs.Count + " non-net (" + nonNetNull + " unresolved) ---");
                }
                Line("--- prefabs whose name matches troll/staff/summon ---");
                // Hits from the three lists are not de-duplicated, so a prefab present in several
                // lists appears once per list with its source tag.
                List<string> hits = new List<string>();
                if (scene != null)
                {
                    foreach (GameObject g in scene.m_prefabs)
                        if (g != null && Matches(g.name)) hits.Add(g.name);
                    foreach (GameObject g in scene.m_nonNetViewPrefabs)
                        if (g != null && Matches(g.name)) hits.Add(g.name + "   [nonNetView]");
                }
                if (db != null)
                {
                    foreach (GameObject g in db.m_items)
                        if (g != null && Matches(g.name)) hits.Add(g.name + "   [ObjectDB]");
                }
                // Tags follow the name, so the case-insensitive sort still groups entries by
                // prefab name.
                hits.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string h in hits) Line("  " + h);
                Line("");
            }

            foreach (string name in prefabNames)
            {
                // Each requested name is looked up independently; a missing one yields a NOT FOUND
                // entry and the loop moves on.
                GameObject go = FindPrefab(name);
                Line("================================================================");
                if (go == null)
                {
                    Line("PREFAB NOT FOUND: " + name);
                    Line("");
                    continue;
                }
                Line("PREFAB: " + name + "   (instanceID " + go.GetInstanceID() + ")");
                Line("================================================================");
                DumpGameObject(go, "", 0);
                Line("");
            }

            // UTF8Encoding(false) writes no byte-order mark; an existing file at the path is
            // replaced.
            File.WriteAllText(path, s_sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Tries ZNetScene.GetPrefab, then ObjectDB.GetItemPrefab, then an exact-name scan of
        /// ObjectDB.m_items; returns null when nothing matches or neither singleton exists.
        /// </summary>
        internal static GameObject FindPrefab(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                GameObject go = scene.GetPrefab(name);
                if (go != null) return go;
            }
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                GameObject go = db.GetItemPrefab(name);
                if (go != null) return go;
                foreach (GameObject g in db.m_items)
                    if (g != null && g.name == name) return g;
            }
            return null;
        }

        private static void DumpShaders()
        {
            Line("--- Shader.Find probes ---");
            string[] probes = new[]
            {
                "Sprites/Default", "Unlit/Color", "Unlit/Transparent", "Unlit/Texture",
                "Legacy Shaders/Diffuse", "Legacy Shaders/Transparent/Diffuse",
                "Particles/Standard Unlit", "Particles/Alpha Blended", "Particles/Additive",
                "UI/Default", "Standard", "Mobile/Particles/Alpha Blended",
                "Custom/Decal", "Custom/Unlit", "Custom/Particles"
            };
            foreach (string p in probes)
            {
                Shader sh = null;
                // Each probe is wrapped so a throwing lookup is reported as missing instead of
                // aborting the report.
                try { sh = Shader.Find(p); } catch { }
                Line("  " + p + " -> " + (sh != null ? "FOUND" : "missing"));
            }
            Line("");
            Line("--- loaded shaders (name : supported) ---");
            List<string> all = new List<string>();
            try
            {
                // FindObjectsOfTypeAll also returns loaded shaders not used in any scene, so this
                // lists everything currently in memory.
                Shader[] shaders = Resources.FindObjectsOfTypeAll<Shader>();
                foreach (Shader sh in shaders)
                {
                    if (sh == null) continue;
                    all.Add(sh.name);
                }
            }
            catch (Exception e) { Line("  <failed: " + e.Message + ">"); }
            // Runs even after a failure, so whatever names were gathered before the exception are
            // still printed.
            all.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string s in all) Line("  " + s);
            Line("");
        }

        private static bool Matches(string name)
        {
            // Case-insensitive substring test; for example "StaffSummonTrolls" lowers to text
            // containing "staff", so it matches.
            string n = name.ToLowerInvariant();
            return n.Contains("troll") || n.Contains("staff") || n.Contains("summon");
        }

        private static void Line(string s)
        {
            // Post-increment compares the old count: calls with old values 0 to 40000 append, the
            // call with old value 40001 brings the counter to 40002 and writes the marker once,
            // and later calls append nothing.
            if (s_lines++ > MaxLines)
            {
                if (s_lines == MaxLines + 2) s_sb.AppendLine("... OUTPUT TRUNCATED ...");
                return;
            }
            s_sb.AppendLine(s);
        }

        private static void DumpGameObject(GameObject go, string indent, int depth)
        {
            if (go == null) { Line(indent + "<null GameObject>"); return; }
            // Depth is checked before the ID is recorded, so an object cut off here can still be
            // dumped in full when reached by a shallower path.
            if (depth > MaxDepth) { Line(indent + go.name + " ... (max depth)"); return; }
            if (!s_visited.Add(go.GetInstanceID())) { Line(indent + "GameObject " + go.name + "  (already dumped)"); return; }
            Line(indent + "GameObject \"" + go.name + "\" active=" + go.activeSelf + " pos=" + Fmt(go.transform.position));
            // Missing scripts come back as null components and are skipped.
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                Line(indent + "  [" + c.GetType().FullName + "]");
                // Fields are walked from the component's concrete type upward, one level deeper
                // than the GameObject.
                DumpFields(c, indent + "    ", depth + 1, c.GetType());
            }
            // Child GameObjects hang off the Transform, whose fields are not walked.
            foreach (Transform child in go.transform) DumpGameObject(child.gameObject, indent + "  ", depth + 1);
        }

        // Declaring types whose members are Unity plumbing — stop walking up the hierarchy there.
        private static readonly HashSet<string> s_skipFieldDeclaringTypes = new HashSet<string>
        {
            "UnityEngine.Object", "UnityEngine.Component", "UnityEngine.Behaviour", "UnityEngine.MonoBehaviour",
            "UnityEngine.ScriptableObject", "UnityEngine.GameObject", "UnityEngine.Transform", "System.Object"
        };

        /// <summary>
        /// Reads declared-only instance fields at each level of the type hierarchy, so every
        /// inherited field is printed once under its declaring type; a failed GetFields ends the
        /// walk for this object.
        /// </summary>
        private static void DumpFields(object obj, string indent, int depth, Type type)
        {
            if (obj == null || type == null || depth > MaxDepth) return;
            // Walk the hierarchy but stop at engine/Unity base classes.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                // Break rather than continue: once a Unity base type is reached, nothing above it
                // is read, e.g. a MonoBehaviour subclass stops at MonoBehaviour.
                if (s_skipFieldDeclaringTypes.Contains(t.FullName)) break;
                FieldInfo[] fields;
                try { fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                catch { break; }
                foreach (FieldInfo f in fields)
                {
                    if (f.IsStatic) continue;
                    if (f.Name == "m_CachedPtr" || f.Name == "m_InstanceID") continue;
                    object val;
                    // A getter that throws prints the exception type and the walk continues with
                    // the next field.
                    try { val = f.GetValue(obj); }
                    catch (Exception e) { Line(indent + f.Name + " = <throw " + e.GetType().Name + ">"); continue; }
                    DumpValue(f.Name, val, indent, depth, f.FieldType);
                }
            }
        }

        /// <summary>
        /// Order of tests matters: string is handled before the IEnumerable branch, since a string
        /// would otherwise enumerate as characters, and Unity objects are handled before
        /// collections.
        /// </summary>
        private static void DumpValue(string name, object v, string indent, int depth, Type declaredType)
        {
            if (v == null) { Line(indent + name + " = null"); return; }

            if (v is string s) { Line(indent + name + " = \"" + s + "\""); return; }
            if (v is bool b) { Line(indent + name + " = " + (b ? "true" : "false")); return; }
            // Enums print both name and numeric value, e.g. a value named Melee with value 0
            // becomes "Melee (0)".
            if (v is Enum) { Line(indent + name + " = " + v + " (" + Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture) + ")"); return; }
            // Plain numbers use default ToString, which follows the current culture, unlike Fmt's
            // invariant vectors.
            if (v is IFormattable && (v is float || v is double || v is int || v is uint || v is long || v is short || v is byte || v is sbyte || v is decimal))
            { Line(indent + name + " = " + v); return; }

            UnityEngine.Object uo = v as UnityEngine.Object;
            // The cast to object tests the real reference; Unity's overloaded == then reports
            // destroyed objects as null, so a dangling reference prints as destroyed with its
            // declared type name.
            if ((object)uo != null)
            {
                if (uo == null) { Line(indent + name + " = <destroyed " + declaredType.Name + ">"); return; }
                string extra = (uo is GameObject go) ? " components=" + go.GetComponents<Component>().Length : "";
                Line(indent + name + " = " + uo.GetType().Name + " \"" + uo.name + "\"" + extra);
                // Referenced assets are expanded only below the depth cap; GameObject references
                // go through DumpGameObject and share the visited set.
                if (depth < MaxDepth)
                {
                    if (uo is GameObject g2) DumpGameObject(g2, indent + "  ", depth + 1);
                    else DumpFields(uo, indent + "  ", depth + 1, uo.GetType());
                }
                return;
            }

            if (v is System.Collections.IEnumerable en && !(v is string))
            {
                int i = 0;
                // Elements are dumped at the same depth as the collection, so wrapping in a list
                // costs no depth; each element is typed by its runtime type, or object when null.
                foreach (object item in en)
                {
                    if (i >= MaxCollection) { Line(indent + name + "[" + i + "] = ... (truncated)"); break; }
                    DumpValue(name + "[" + i + "]", item, indent, depth, item != null ? item.GetType() : typeof(object));
                    i++;
                }
                // Reached only for an empty sequence; a truncated one shows its first items and
                // the truncation line instead.
                if (i == 0) Line(indent + name + " = <empty>");
                return;
            }

            // Vector3 uses invariant three-decimal Fmt; Vector2 uses F3 and Quaternion is shown as
            // Euler angles with two decimals.
            if (v is Vector3 v3) { Line(indent + name + " = " + Fmt(v3)); return; }
            if (v is Vector2 v2) { Line(indent + name + " = " + v2.ToString("F3")); return; }
            if (v is Quaternion q) { Line(indent + name + " = " + q.eulerAngles.ToString("F2")); return; }
            if (v is Color c) { Line(indent + name + " = " + c.ToString()); return; }

            Type actual = v.GetType();
            // Other objects from the game's own assemblies are expanded field by field; anything
            // else falls back to its ToString text.
            if (depth < MaxDepth && IsGameType(actual))
            {
                Line(indent + name + " : " + actual.Name);
                DumpFields(v, indent + "  ", depth + 1, actual);
                return;
            }
            Line(indent + name + " = " + v);
        }

        private static bool IsGameType(Type t)
        {
            // Classification is by assembly simple name, so types from any other assembly,
            // including Unity's, are never expanded here.
            string asmName = t.Assembly.GetName().Name;
            return asmName == "assembly_valheim" || asmName == "assembly_utils" || asmName == "TrollstavAim";
        }

        private static string Fmt(Vector3 v)
        {
            // Invariant culture keeps the decimal point fixed, e.g. (1.5, 0, -2) becomes "(1.500,
            // 0.000, -2.000)".
            return "(" + v.x.ToString("F3", CultureInfo.InvariantCulture) + ", " +
                   v.y.ToString("F3", CultureInfo.InvariantCulture) + ", " +
                   v.z.ToString("F3", CultureInfo.InvariantCulture) + ")";
        }
    }

    // Per-staff configuration, resolved live from the equipped weapon's attack data.
    internal sealed class TrollstavInfo
    {
        public string PrefabName = "";       // e.g. "StaffSummonTrolls"
        public string ItemToken = "";        // e.g. "$item_staff_summon_trolls"
        public float Range = 15f;            // attack origin forward distance
        public float Height = 0f;            // vertical offset above the player
        public float Offset = 0f;            // lateral offset
        public float EitrCost = 0f;
        public float HealthCostPercent;
        public string Animation = "";

        // SpawnAbility (on the projectile prefab)
        public float SpawnRadius = 3f;       // outer spawn radius
        public float SpawnRadiusInner = 0f;  // half the spawn radius in random pathfindable mode
        public float SpawnGroundOffset = 0f;
        /// <summary>
        /// Passed to ZoneSystem.GetSolidHeight as the first, narrower search margin in
        /// NominalPoint.
        /// </summary>
        public int SolidHeightMargin = 3;
        public bool SnapToTerrain = true;
        public bool CircleSpawn;
        public float PreSpawnDelay;
        public int MaxSpawned;
        public string SpawnPrefabName = "";

        // Aoe (the ability's m_aoePrefab)
        public float AoeRadius;

        /// <summary>
        /// "0.##" drops trailing zeros, e.g. 15 prints as "15", 2.5 as "2.5" and 3.333 as "3.33".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: range={1:0.##} height={2:0.##} offset={3:0.##} spawnRadius={4:0.##} (inner {5:0.##}) aoeRadius={6:0.##} preSpawnDelay={7:0.##} spawns={8}",
                PrefabName, Range, Height, Offset, SpawnRadius, SpawnRadiusInner, AoeRadius, PreSpawnDelay, SpawnPrefabName);
        }
    }

    internal static class TrollstavData
    {
        /// <summary>
        /// Resolved settings keyed by drop-prefab name or item token; s_missing holds keys whose
        /// build failed, so the warning is logged once per key until ClearCache.
        /// </summary>
        private static readonly Dictionary<string, TrollstavInfo> s_cache = new Dictionary<string, TrollstavInfo>();
        private static readonly HashSet<string> s_missing = new HashSet<string>();

        public static TrollstavInfo Resolve(ItemDrop.ItemData weapon)
        {
            // Null weapon or shared data gives null without touching either cache.
            if (weapon == null) return null;
            ItemDrop.ItemData.SharedData shared = weapon.m_shared;
            if (shared == null) return null;

            // The key prefers the drop prefab's name and falls back to the item token when there
            // is no drop prefab.
            string prefab = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "";
            string token = shared.m_name ?? "";
            // Untracked items return null before any cache lookup, so they are neither cached nor
            // marked missing.
            if (!TrollstavAimPlugin.IsTrackedItem(prefab, token)) return null;

            string key = prefab.Length > 0 ? prefab : token;
            TrollstavInfo found;
            if (s_cache.TryGetValue(key, out found)) return found;
            if (s_missing.Contains(key)) return null;

            TrollstavInfo info = Build(key, token, shared);
            if (info == null)
            {
                s_missing.Add(key);
                TrollstavAimPlugin.Log.LogWarning("Tracked item '" + key + "' has no usable summon attack; indicator disabled for it.");
                return null;
            }
            s_cache[key] = info;
            TrollstavAimPlugin.Log.LogInfo("Summon staff resolved -> " + info);
            return info;
        }

        private static TrollstavInfo Build(string prefabName, string token, ItemDrop.ItemData.SharedData shared)
        {
            // A null attack returns null without a log line; the projectile and SpawnAbility
            // checks below log why they failed.
            Attack attack = shared.m_attack;
            if (attack == null) return null;
            GameObject projectile = attack.m_attackProjectile;
            if (projectile == null)
            {
                TrollstavAimPlugin.Log.LogWarning("'" + prefabName + "' attack has no projectile prefab.");
                return null;
            }
            SpawnAbility ability = projectile.GetComponent<SpawnAbility>();
            if (ability == null)
            {
                TrollstavAimPlugin.Log.LogWarning("'" + prefabName + "' projectile '" + projectile.name + "' has no SpawnAbility (attack type " + attack.m_attackType + ").");
                return null;
            }

            // Only the first entry of the spawn-prefab array is recorded; a null or empty array
            // leaves the name empty.
            TrollstavInfo info = new TrollstavInfo
            {
                PrefabName = prefabName,
                ItemToken = token,
                Range = attack.m_attackRange,
                Height = attack.m_attackHeight,
                Offset = attack.m_attackOffset,
                EitrCost = attack.m_attackEitr,
                HealthCostPercent = attack.m_attackHealthPercentage,
                Animation = attack.m_attackAnimation,
                SpawnRadius = ability.m_spawnRadius,
                SpawnGroundOffset = ability.m_spawnGroundOffset,
                SolidHeightMargin = ability.m_getSolidHeightMargin,
                SnapToTerrain = ability.m_snapToTerrain,
                CircleSpawn = ability.m_circleSpawn,
                PreSpawnDelay = ability.m_preSpawnDelay,
                MaxSpawned = ability.m_maxSpawned,
                SpawnPrefabName = (ability.m_spawnPrefab != null && ability.m_spawnPrefab.Length > 0 && ability.m_spawnPrefab[0] != null)
                    ? ability.m_spawnPrefab[0].name : ""
            };
            // In random pathfindable mode the inner edge is half the spawn radius.
            info.SpawnRadiusInner = (ability.m_targetType == SpawnAbility.TargetType.RandomPathfindablePosition)
                ? ability.m_spawnRadius * 0.5f
                : 0f;
            // AoeRadius stays 0 when the ability has no aoe prefab or that prefab lacks an Aoe
            // component.
            if (ability.m_aoePrefab != null)
            {
                Aoe aoe = ability.m_aoePrefab.GetComponent<Aoe>();
                if (aoe != null) info.AoeRadius = aoe.m_radius;
            }
            return info;
        }

        // origin   = player position + player.up * height + player.forward * range + player.right * offset
        // then     = origin.y snapped to the solid height (first within the margin, then within 1000)
        // fallback = no solid height found -> origin itself
        public static Vector3 NominalPoint(Player player, TrollstavInfo info)
        {
            Transform t = player.transform;
            // Uses the transform's own axes, so the player's rotation moves the point; e.g. a
            // player at the origin facing +z with Range 15 and no height or offset gives (0, 0,
            // 15) before snapping.
            Vector3 origin = t.position + t.up * info.Height + t.forward * info.Range + t.right * info.Offset;
            float y;
            // Without a ZoneSystem instance the unsnapped origin is returned.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                // The narrow margin is tried first; the 1000 fallback catches points far above or
                // below the ground, and if both fail origin.y keeps its computed value.
                if (zs.GetSolidHeight(origin, out y, info.SolidHeightMargin)) origin.y = y;
                else if (zs.GetSolidHeight(origin, out y, 1000)) origin.y = y;
            }
            return origin;
        }

        public static string Describe(Player player, TrollstavInfo info)
        {
            // The point is recomputed on each call from the player's current transform.
            Vector3 nominal = NominalPoint(player, info);
            return string.Format("nominal=({0:0.00},{1:0.00},{2:0.00}) range={3:0.##} outer={4:0.##} inner={5:0.##}",
                nominal.x, nominal.y, nominal.z, info.Range, info.SpawnRadius, info.SpawnRadiusInner);
        }

        public static void ClearCache()
        {
            // Both sets are emptied together, so previously failed items are retried and their
            // warnings logged again on the next Resolve.
            s_cache.Clear();
            s_missing.Clear();
        }
    }
}
