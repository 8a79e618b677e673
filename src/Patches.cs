using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SyvoTra
{
    /// <summary>
    /// Everything that is done to the vanilla ballista: its settings are tuned, a hostiles-only
    /// ballista never keeps a friend as its target, the Ullr Trophy switches a single ballista
    /// to hostiles only, the hover text tells so, and the bolts of a hostiles-only ballista
    /// pass through players and tamed creatures (see SkipFriendlyHit).
    /// </summary>
    internal static class Patches
    {
        /// <summary>
        /// The four are set up independently, so one that fails to patch leaves the others working.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            InstallTargeting(harmony);
            InstallTrophyUse(harmony);
            InstallHoverText(harmony);
            InstallBolts(harmony);
        }

        /// <summary>
        /// Only the piece named "$piece_turret" is touched. Every other Turret keeps its vanilla
        /// settings, targeting and bolts.
        /// </summary>
        internal static bool IsBallista(Turret turret) => turret != null && turret.m_name == "$piece_turret";

        /// <summary>A ballista given the Ullr Trophy: one bit on its ZDO.</summary>
        private static bool HasUllr(Turret turret)
        {
            if (turret == null)
            {
                return false;
            }
            ZNetView netView = turret.GetComponent<ZNetView>();
            // A missing "SB_Ullr" key reads as false, so a ballista is unblessed until the trophy
            // is used on it.
            return netView != null && netView.IsValid() && netView.GetZDO().GetBool(Plugin.FlagKey, false);
        }

        /// <summary>This ballista may only shoot at the hostile - switched on for all, or blessed with Ullr's Trophy.</summary>
        private static bool HostilesOnly(Turret turret)
        {
            if (!IsBallista(turret))
            {
                return false;
            }
            // The global switch wins. The trophy bit only counts while the Ullr Trophy option is
            // on, so turning the option off reverts blessed ballistas without clearing their ZDO.
            if (Plugin.AllBallistasHostilesOnly.Value)
            {
                return true;
            }
            return Plugin.UllrTrophy.Value && HasUllr(turret);
        }

        /// <summary>
        /// One ballista's settings, captured the first time they are touched and put back
        /// whenever a setting goes back to 0.
        /// </summary>
        private static readonly ConditionalWeakTable<Turret, Dictionary<string, object>> originals =
            new ConditionalWeakTable<Turret, Dictionary<string, object>>();

        private static readonly string[] SettingNames =
        {
            nameof(Turret.m_targetPlayers),
            nameof(Turret.m_targetTamed),
            nameof(Turret.m_viewDistance),
            nameof(Turret.m_horizontalAngle),
            nameof(Turret.m_turnRate),
            nameof(Turret.m_noTargetScanRate),
            nameof(Turret.m_maxAmmo),
            nameof(Turret.m_maxConfigTargets),
        };

        private static readonly Dictionary<string, FieldInfo> settingFields = new Dictionary<string, FieldInfo>();

        /// <summary>Bolts shot by a hostiles-only ballista.</summary>
        private static readonly ConditionalWeakTable<Projectile, object> friendlyBolts =
            new ConditionalWeakTable<Projectile, object>();

        /// <summary>The turret whose ShootProjectile is running, so the bolt it sets up can be marked.</summary>
        private static Turret shooting;

        private static FieldInfo targetField;
        private static FieldInfo eyeField;
        private static FieldInfo viewField;
        private static bool fieldsLooked;

        /// <summary>How many target corrections have been made; only the first five are logged.</summary>
        private static int corrections;

        private static void LookUpFields()
        {
            if (fieldsLooked)
            {
                return;
            }
            // Set before the lookups, so this runs once even if a field is missing. A missing
            // field stays null and is skipped by CaptureOriginals and Put.
            fieldsLooked = true;
            foreach (string name in SettingNames)
            {
                settingFields[name] = AccessTools.Field(typeof(Turret), name);
            }
            targetField = AccessTools.Field(typeof(Turret), nameof(Turret.m_target));
            eyeField = AccessTools.Field(typeof(Turret), nameof(Turret.m_eye));
            viewField = settingFields[nameof(Turret.m_viewDistance)];
            Plugin.Log.LogInfo("Turret settings found: " +
                string.Join(", ", settingFields.Select(k => k.Key + (k.Value != null ? "" : " (MISSING)")).ToArray()) +
                "; m_target " + (targetField != null ? targetField.FieldType.Name : "MISSING"));
        }

        private static Dictionary<string, object> CaptureOriginals(Turret turret)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            foreach (KeyValuePair<string, FieldInfo> kv in settingFields)
            {
                // A field that was not found gets no entry, so it can never be put back.
                if (kv.Value != null)
                {
                    map[kv.Key] = kv.Value.GetValue(turret);
                }
            }
            return map;
        }

        /// <summary>
        /// One setting, put back to the original value when nothing takes it. Whatever type the
        /// field is gets the value converted to it - the settings are read out as floats, and
        /// m_maxAmmo and m_maxConfigTargets are ints, so a float is not assignable as it is.
        /// </summary>
        private static void Put(Turret turret, Dictionary<string, object> original, string name, object value)
        {
            if (!settingFields.TryGetValue(name, out FieldInfo field) || field == null)
            {
                return;
            }
            // Null means "no override": the captured original is used instead.
            if (value == null)
            {
                original.TryGetValue(name, out value);
            }
            if (value == null)
            {
                return;
            }
            // Converts to the field's own type. For example, a tuned 12f becomes the int 12 for
            // m_maxAmmo, and false stays a bool.
            field.SetValue(turret, Convert.ChangeType(value, field.FieldType));
        }

        /// <summary>
        /// Zero or negative config values both fall back to the original.
        /// </summary>
        private static void Tune(Turret turret, Dictionary<string, object> original, string name, float value) =>
            Put(turret, original, name, value > 0f ? value : (object)null);

        private static void ApplySettings(Turret turret)
        {
            if (!IsBallista(turret))
            {
                return;
            }
            LookUpFields();
            // Captured on the first call, before any Put has run, so the map holds the prefab's
            // own values. Later calls reuse the same map.
            Dictionary<string, object> original = originals.GetValue(turret, CaptureOriginals);

            // Switches: turned off for a hostiles-only ballista, otherwise the original values.
            bool hostilesOnly = HostilesOnly(turret);
            // When the ballista stops being hostiles-only, the original switches come back on the
            // next update.
            Put(turret, original, nameof(Turret.m_targetPlayers), hostilesOnly ? false : (object)null);
            Put(turret, original, nameof(Turret.m_targetTamed), hostilesOnly ? false : (object)null);

            // Tuning, each value by itself, 0 falls back to the original one. The arc is
            // stored as the half angle, so it is half the config value.
            Tune(turret, original, nameof(Turret.m_viewDistance), Plugin.TuneRange.Value);
            // The config is the full arc and the field is the half angle. 120 gives 60, 200 gives
            // 100 and is clamped to 89, and 0 gives 0, which falls back.
            Tune(turret, original, nameof(Turret.m_horizontalAngle),
                Mathf.Clamp(Plugin.TuneScanArc.Value / 2f, 0f, 89f));
            Tune(turret, original, nameof(Turret.m_noTargetScanRate), Plugin.TuneSweepInterval.Value);
            Tune(turret, original, nameof(Turret.m_turnRate), Plugin.TuneTurnRate.Value);
            // Rounded before the int conversion. 12.6 gives 13, while 0.4 rounds to 0 and so keeps
            // the original.
            Tune(turret, original, nameof(Turret.m_maxAmmo), Mathf.Round(Plugin.TuneMaxAmmo.Value));
            Tune(turret, original, nameof(Turret.m_maxConfigTargets), Mathf.Round(Plugin.TuneMaxTrophies.Value));
        }

        /// <summary>
        /// The targeting lives in Turret.UpdateTarget and the aiming in
        /// Turret.UpdateTurretRotation; the settings are applied before both, and the target
        /// is checked after UpdateTarget.
        /// </summary>
        private static void InstallTargeting(Harmony harmony)
        {
            try
            {
                var updateTarget = AccessTools.Method(typeof(Turret), nameof(Turret.UpdateTarget));
                var updateAiming = AccessTools.Method(typeof(Turret), nameof(Turret.UpdateTurretRotation));
                // Gives up only when both are missing; each one found is patched by itself.
                if (updateTarget == null && updateAiming == null)
                {
                    Plugin.Log.LogWarning("Turret.UpdateTarget and UpdateTurretRotation not found: the ballista's targeting is not changed");
                    return;
                }
                if (updateTarget != null)
                {
                    // The prefix applies the switches before vanilla picks a target, and the
                    // postfix then corrects whatever was picked.
                    harmony.Patch(updateTarget,
                        prefix: new HarmonyMethod(typeof(Patches), nameof(BeforeUpdate)),
                        postfix: new HarmonyMethod(typeof(Patches), nameof(FixFriendlyTarget)));
                    Plugin.Log.LogInfo("Ballista targeting (switches and a friend is never kept as the target): set up");
                }
                if (updateAiming != null)
                {
                    harmony.Patch(updateAiming, prefix: new HarmonyMethod(typeof(Patches), nameof(BeforeUpdate)));
                    Plugin.Log.LogInfo("Ballista tuning (range, arc, turn rate ...): set up");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the ballista's targeting: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on every update, so config changes and trophy toggles take effect without a
        /// restart.
        /// </summary>
        private static void BeforeUpdate(Turret __instance) => ApplySettings(__instance);

        /// <summary>
        /// Counts players, tamed creatures and anything in the Players faction as friends.
        /// </summary>
        private static bool IsFriendly(Character character) =>
            character.IsPlayer() || character.IsTamed() || character.GetFaction() == Character.Faction.Players;

        /// <summary>
        /// After UpdateTarget has picked a friend for a hostiles-only ballista, the nearest
        /// hostile in view is taken instead, or no target at all.
        /// </summary>
        private static void FixFriendlyTarget(Turret __instance)
        {
            if (__instance == null || !HostilesOnly(__instance))
            {
                return;
            }
            LookUpFields();
            if (targetField == null)
            {
                return;
            }
            // If m_target does not hold a Character, nothing is changed.
            Character target = targetField.GetValue(__instance) as Character;
            if (target == null || !IsFriendly(target))
            {
                return;
            }
            Character hostile = FindHostile(__instance);
            targetField.SetValue(__instance, hostile);
            // Counts 0 to 4 before the increment, so the first five corrections are logged.
            if (corrections++ < 5)
            {
                Plugin.Log.LogInfo("A hostiles-only ballista was about to shoot at " + target.name +
                    " (a friend): now " + (hostile != null ? hostile.name : "no target"));
            }
        }

        /// <summary>
        /// The nearest living, not friendly character within the view distance, with no
        /// static solid or terrain between it and the eye.
        /// </summary>
        private static Character FindHostile(Turret turret)
        {
            // Fallback eye point, 2 units above the ballista's base, used when m_eye cannot be
            // read.
            Vector3 eye = turret.transform.position + Vector3.up * 2f;
            // m_eye is accepted either as a GameObject or as a Transform.
            if (eyeField != null && eyeField.GetValue(turret) is GameObject eyePoint && eyePoint != null)
            {
                eye = eyePoint.transform.position;
            }
            else if (eyeField != null && eyeField.GetValue(turret) is Transform eyeTransform && eyeTransform != null)
            {
                eye = eyeTransform.position;
            }
            // 50 is used when the view distance cannot be read or is 1 or less.
            float view = 50f;
            if (viewField != null && viewField.GetValue(turret) is float viewDistance && viewDistance > 1f)
            {
                view = viewDistance;
            }
            // Only static solids and terrain block the line of sight; characters and other layers
            // do not.
            int walls = LayerMask.GetMask("static_solid", "terrain");
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || IsFriendly(character))
                {
                    continue;
                }
                Vector3 center = character.GetCenterPoint();
                float distance = Vector3.Distance(eye, center);
                // The line cast comes last because it is the costly check. With ">=", a tie keeps
                // the character found first.
                if (distance > view || distance >= bestDistance || Physics.Linecast(eye, center, walls))
                {
                    continue;
                }
                best = character;
                bestDistance = distance;
            }
            return best;
        }

        private static void InstallTrophyUse(Harmony harmony)
        {
            try
            {
                var useItem = AccessTools.Method(typeof(Turret), nameof(Turret.UseItem));
                if (useItem == null)
                {
                    Plugin.Log.LogWarning("Turret.UseItem not found: the Ullr Trophy cannot be used on a ballista");
                    return;
                }
                harmony.Patch(useItem, prefix: new HarmonyMethod(typeof(Patches), nameof(UseItemPrefix)));
                Plugin.Log.LogInfo("Ullr Trophy on the ballista: set up");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the use of the Ullr Trophy: " + e.Message);
            }
        }

        /// <summary>Using the Ullr Trophy on a ballista switches its blessing on or off.</summary>
        private static bool UseItemPrefix(Turret __instance, object[] __args, ref bool __result)
        {
            // The arguments are matched by type rather than by position, so the parameter order
            // does not matter.
            // A turret that is not the ballista is never made hostiles-only, so it keeps its
            // vanilla UseItem.
            if (!Plugin.UllrTrophy.Value || __args == null || !IsBallista(__instance))
            {
                return true;
            }
            Humanoid user = null;
            ItemDrop.ItemData item = null;
            foreach (object arg in __args)
            {
                if (arg is Humanoid humanoid)
                {
                    user = humanoid;
                }
                else if (arg is ItemDrop.ItemData data)
                {
                    item = data;
                }
            }
            // Any item other than this trophy goes on to the vanilla UseItem.
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != Plugin.TrophyId)
            {
                return true;
            }
            ZNetView netView = __instance.GetComponent<ZNetView>();
            // The trophy use is still reported as handled and vanilla is skipped, but nothing is
            // toggled.
            if (netView == null || !netView.IsValid())
            {
                __result = true;
                return false;
            }
            // The current bit is read first; each use flips it.
            bool blessed = !netView.GetZDO().GetBool(Plugin.FlagKey, false);
            if (!netView.IsOwner())
            {
                // Ownership is taken so that this client's Set is the authoritative value.
                netView.ClaimOwnership();
            }
            netView.GetZDO().Set(Plugin.FlagKey, blessed);
            if (user != null)
            {
                user.Message(MessageHud.MessageType.Center,
                    blessed ? "Ullr guides the ballista: it only shoots at the hostile" : "Ullr's blessing is taken from the ballista",
                    0, null, false);
            }
            // Reported as used while the vanilla UseItem is skipped, so the trophy only toggles
            // the blessing.
            __result = true;
            return false;
        }

        private static void InstallHoverText(Harmony harmony)
        {
            try
            {
                var hoverText = AccessTools.Method(typeof(Turret), nameof(Turret.GetHoverText));
                if (hoverText == null)
                {
                    return;
                }
                harmony.Patch(hoverText, postfix: new HarmonyMethod(typeof(Patches), nameof(AddHoverText)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the ballista's hover text: " + e.Message);
            }
        }

        private static void AddHoverText(Turret __instance, ref string __result)
        {
            // Only the ballista can be hostiles-only, so other turrets get no line.
            if (__result == null || !IsBallista(__instance))
            {
                return;
            }
            // The global line replaces the per-ballista one, so the text never appears twice.
            if (Plugin.AllBallistasHostilesOnly.Value)
            {
                __result += "\n<color=#7fd4ff>Only shoots at the hostile</color>";
                return;
            }
            if (Plugin.UllrTrophy.Value && HasUllr(__instance))
            {
                __result += "\n<color=#7fd4ff>Ullr's blessing: only shoots at the hostile</color>";
            }
        }

        private static void InstallBolts(Harmony harmony)
        {
            try
            {
                var shoot = AccessTools.Method(typeof(Turret), nameof(Turret.ShootProjectile));
                var setup = AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup));
                var onHit = AccessTools.Method(typeof(Projectile), nameof(Projectile.OnHit));
                if (shoot == null || setup == null || onHit == null)
                {
                    Plugin.Log.LogWarning("Turret.ShootProjectile / Projectile.Setup / Projectile.OnHit not all found: bolts are not made to pass through friends");
                    return;
                }
                // The finalizer clears "shooting" even when ShootProjectile throws, so no later
                // Setup is marked by mistake.
                harmony.Patch(shoot,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(BeginShooting)),
                    finalizer: new HarmonyMethod(typeof(Patches), nameof(EndShooting)));
                // Relies on Projectile.Setup being called inside ShootProjectile, while "shooting"
                // is set.
                harmony.Patch(setup, postfix: new HarmonyMethod(typeof(Patches), nameof(MarkBolt)));
                harmony.Patch(onHit, prefix: new HarmonyMethod(typeof(Patches), nameof(SkipFriendlyHit)));
                Plugin.Log.LogInfo("Ballista bolts: set up");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the ballista's bolts: " + e.Message);
            }
        }

        private static void BeginShooting(Turret __instance)
        {
            shooting = __instance;
        }

        private static Exception EndShooting(Exception __exception)
        {
            shooting = null;
            return __exception;
        }

        /// <summary>A bolt set up while a hostiles-only ballista shoots is remembered.</summary>
        private static void MarkBolt(Projectile __instance)
        {
            if (shooting != null && Plugin.BlockFriendlyBolts.Value && HostilesOnly(shooting))
            {
                // The weak table drops the entry once the bolt is collected.
                friendlyBolts.GetOrCreateValue(__instance);
            }
        }

        /// <summary>A remembered bolt does not hit a player or a tamed creature: it flies on.</summary>
        private static bool SkipFriendlyHit(Projectile __instance, object[] __args)
        {
            // The option is checked again at hit time, so turning it off makes bolts already in
            // flight hit again.
            if (!Plugin.BlockFriendlyBolts.Value || __args == null || !friendlyBolts.TryGetValue(__instance, out _))
            {
                return true;
            }
            foreach (object arg in __args)
            {
                // Only the first Collider argument is looked at, then the loop stops.
                Collider collider = arg as Collider;
                if (collider == null)
                {
                    continue;
                }
                Character hit = collider.GetComponentInParent<Character>();
                // Only players and tamed creatures are passed through. Other Players-faction
                // characters are still hit.
                if (hit != null && (hit.IsPlayer() || hit.IsTamed()))
                {
                    // Skipping OnHit leaves the bolt flying on.
                    return false;
                }
                break;
            }
            return true;
        }
    }
}
