/*
 * Draws up to three ground rings (landing area, its inner edge, and blast radius) around the point
 * the held staff is predicted to target. Each Update runs Tick, which hides everything when the
 * feature is off, the local player is missing or dead, the inventory, menu or console is open, or
 * TrollstavData.Resolve gives no info for the weapon. Otherwise Tick builds the rings lazily
 * through EnsureRings and sets their position, radius and visibility. LateUpdate then has each
 * ring rebuild its mesh from those values in the same frame. Rebuild destroys the rings so the
 * next Tick creates them again.
 */
using UnityEngine;

namespace TrollstavAim
{
    // Lives on a plugin-owned GameObject and drives the landing rings.
    internal sealed class AimIndicator : MonoBehaviour
    {
        /// <summary>
        /// The required ring. EnsureRings checks its validity to decide whether the whole set needs
        /// building.
        /// </summary>
        private GroundRing m_landing;
        /// <summary>
        /// The inner and damage rings may stay null when their creation fails, so every use checks
        /// for null.
        /// </summary>
        private GroundRing m_inner;
        private GroundRing m_damage;

        /// <summary>
        /// Time.time before which EnsureRings will not retry creation, so retries happen at most
        /// every 2 seconds.
        /// </summary>
        private float m_nextCreateAttempt;
        /// <summary>
        /// Time.time of the next allowed prediction log line, which keeps these lines one second
        /// apart.
        /// </summary>
        private float m_nextDiagLog;
        /// <summary>
        /// Stops a failing landing-ring build from warning on every retry. A success or Rebuild
        /// clears it.
        /// </summary>
        private bool m_creationFailedLogged;
        /// <summary>
        /// Makes the "Indicator active" line log once for each showing. Hide clears it, so the next
        /// showing logs again.
        /// </summary>
        private bool m_shownOnce;

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (System.Exception ex)
            {
                TrollstavAimPlugin.Log.LogError("AimIndicator.Update: " + ex);
                // Hiding after an exception keeps the rings from staying frozen at their last
                // position while Tick keeps throwing.
                Hide();
            }
        }

        private void LateUpdate()
        {
            try
            {
                // LateUpdate runs after every Update, so the meshes use the position and radius
                // Tick set this frame. Each ring skips the work while hidden or unchanged.
                if (m_landing != null) m_landing.Rebuild();
                if (m_inner != null) m_inner.Rebuild();
                if (m_damage != null) m_damage.Rebuild();
            }
            catch (System.Exception ex)
            {
                TrollstavAimPlugin.Log.LogError("AimIndicator.LateUpdate: " + ex);
            }
        }

        private void OnDestroy()
        {
            // The rings live on their own GameObjects, so destroying this component alone would
            // leave them in the scene.
            if (m_landing != null) m_landing.Destroy();
            if (m_inner != null) m_inner.Destroy();
            if (m_damage != null) m_damage.Destroy();
        }

        private void Tick()
        {
            if (!TrollstavAimPlugin.CfgEnabled.Value)
            {
                Hide();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                Hide();
                return;
            }

            // Hide over the inventory, the menu and the console.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
            {
                Hide();
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            TrollstavInfo info = TrollstavData.Resolve(weapon);
            if (info == null)
            {
                Hide();
                return;
            }

            // When the rings cannot be built, this frame draws nothing. A later tick retries once
            // the 2-second throttle has passed.
            if (!EnsureRings()) return;

            Vector3 center = TrollstavData.NominalPoint(player, info);

            // An override above zero replaces the staff's SpawnRadius, and 0 keeps it.
            float landingRadius = TrollstavAimPlugin.CfgRadiusOverride.Value > 0f
                ? TrollstavAimPlugin.CfgRadiusOverride.Value : info.SpawnRadius;
            // The inner edge follows the same scaling as the outer one.
            float innerRadius = 0f;
            // With SpawnRadius 8, SpawnRadiusInner 4 and an override of 12, the inner radius is 4
            // * (12 / 8) = 6. The guard avoids dividing by a near-zero SpawnRadius and leaves the
            // inner radius at 0, which hides that ring.
            if (landingRadius > 0.01f && info.SpawnRadius > 0.01f)
                innerRadius = info.SpawnRadiusInner * (landingRadius / info.SpawnRadius);

            m_landing.SetPosition(center);
            m_landing.SetRadius(landingRadius);
            m_landing.SetVisible(true);

            // The inner ring appears only when it is bigger than 0.05 and differs from the landing
            // radius by more than 0.05. Otherwise it would sit on the landing band.
            bool showInner = TrollstavAimPlugin.CfgShowInnerRing.Value
                && innerRadius > 0.05f
                && Mathf.Abs(innerRadius - landingRadius) > 0.05f;
            if (m_inner != null)
            {
                if (showInner)
                {
                    m_inner.SetPosition(center);
                    m_inner.SetRadius(innerRadius);
                    m_inner.SetVisible(true);
                }
                else m_inner.SetVisible(false);
            }

            // The staff data must give a blast radius above 0.05 even when an override is set, so
            // the override only resizes a ring the staff already has.
            bool showDamage = TrollstavAimPlugin.CfgShowDamageRing.Value
                && info.AoeRadius > 0.05f;
            if (m_damage != null)
            {
                if (showDamage)
                {
                    float ringRadius = TrollstavAimPlugin.CfgDamageRadiusOverride.Value > 0f
                        ? TrollstavAimPlugin.CfgDamageRadiusOverride.Value : info.AoeRadius;
                    m_damage.SetPosition(center);
                    m_damage.SetRadius(ringRadius);
                    m_damage.SetVisible(true);
                }
                else m_damage.SetVisible(false);
            }

            if (!m_shownOnce)
            {
                m_shownOnce = true;
                TrollstavAimPlugin.Log.LogInfo("Indicator active. " + TrollstavData.Describe(player, info)
                    + " ringRadius=" + landingRadius.ToString("0.##") + " inner=" + innerRadius.ToString("0.##"));
            }
            if (TrollstavAimPlugin.CfgLogPrediction.Value && Time.time >= m_nextDiagLog)
            {
                m_nextDiagLog = Time.time + 1f;
                TrollstavAimPlugin.Log.LogInfo("predict: " + TrollstavData.Describe(player, info));
            }
        }

        private bool EnsureRings()
        {
            // A ring whose GameObject has been destroyed reports Valid as false, which sends the
            // set back through creation.
            if (m_landing != null && m_landing.Valid) return true;

            // Stamping the next attempt before building means a failure waits 2 seconds before the
            // next try.
            if (Time.time < m_nextCreateAttempt) return false;
            m_nextCreateAttempt = Time.time + 2f;

            string error;
            m_landing = GroundRing.Create("landing",
                TrollstavAimPlugin.CfgRingSegments.Value, TrollstavAimPlugin.CfgRingThickness.Value,
                TrollstavAimPlugin.CfgHeightOffset.Value, TrollstavAimPlugin.CfgRingColor.Value, out error);
            if (m_landing == null)
            {
                if (!m_creationFailedLogged)
                {
                    m_creationFailedLogged = true;
                    TrollstavAimPlugin.Log.LogWarning("Cannot build the landing ring: " + error);
                }
                return false;
            }
            // Failures of the inner or damage ring only log a warning. A landing ring alone is
            // enough to return true.
            m_creationFailedLogged = false;

            m_inner = GroundRing.Create("inner",
                TrollstavAimPlugin.CfgRingSegments.Value, TrollstavAimPlugin.CfgInnerThickness.Value,
                TrollstavAimPlugin.CfgHeightOffset.Value, TrollstavAimPlugin.CfgRingColor.Value, out error);
            if (m_inner == null) TrollstavAimPlugin.Log.LogWarning("Inner ring unavailable: " + error);

            m_damage = GroundRing.Create("damage",
                TrollstavAimPlugin.CfgDamageSegments.Value, TrollstavAimPlugin.CfgDamageThickness.Value,
                TrollstavAimPlugin.CfgHeightOffset.Value, TrollstavAimPlugin.CfgDamageRingColor.Value, out error);
            if (m_damage == null) TrollstavAimPlugin.Log.LogWarning("Damage ring unavailable: " + error);

            return true;
        }

        private void Hide()
        {
            if (m_landing != null) m_landing.SetVisible(false);
            if (m_inner != null) m_inner.SetVisible(false);
            if (m_damage != null) m_damage.SetVisible(false);
            m_shownOnce = false;
        }

        // Drops the rings so they are built again on the next tick.
        public void Rebuild()
        {
            if (m_landing != null) { m_landing.Destroy(); m_landing = null; }
            if (m_inner != null) { m_inner.Destroy(); m_inner = null; }
            if (m_damage != null) { m_damage.Destroy(); m_damage = null; }
            // Clearing the retry time lets the next tick build at once instead of waiting out the
            // throttle.
            m_nextCreateAttempt = 0f;
            m_creationFailedLogged = false;
        }
    }
}
