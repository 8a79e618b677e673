using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SyvoTra
{
    /// <summary>
    /// Where a ballista's ammunition comes from: with unlimited ammunition it is kept full,
    /// otherwise an empty ballista takes what it accepts from the nearest chest. Every ballista
    /// gets a BallistaRefill, which calls these on the ZDO owner's side.
    /// </summary>
    internal static class ChestRefill
    {
        /// <summary>How much of the ammunition unlimited ammo made up, so it can be taken away again.</summary>
        internal const string MadeUpKey = "SB_MadeUp";

        // The vanilla ballista keeps its ammunition under these keys on its ZDO.
        private const string AmmoKey = "ammo";
        private const string AmmoTypeKey = "ammoType";

        /// <summary>The last name that was logged as not accepted, so it is logged once.</summary>
        private static string loggedName;

        public static void Install(Harmony harmony)
        {
            try
            {
                var awake = AccessTools.Method(typeof(Turret), "Awake");
                if (awake == null)
                {
                    Plugin.Log.LogWarning("Turret.Awake not found: ballistas are not refilled");
                    return;
                }
                harmony.Patch(awake, postfix: new HarmonyMethod(typeof(ChestRefill), nameof(AddRefill)));
                Plugin.Log.LogInfo("Ballista refill (chests and unlimited ammo): set up");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set up the ballista's refill: " + e.Message);
            }
        }

        private static void AddRefill(Turret __instance)
        {
            if (Patches.IsBallista(__instance) && __instance.GetComponent<BallistaRefill>() == null)
            {
                __instance.gameObject.AddComponent<BallistaRefill>();
            }
        }

        /// <summary>The tuned maximum when one is set, as the tuning rounds it, else the ballista's own.</summary>
        private static int MaxAmmo(Turret turret)
        {
            float tuned = Mathf.Round(Plugin.TuneMaxAmmo.Value);
            return tuned > 0f ? (int)tuned : turret.m_maxAmmo;
        }

        /// <summary>
        /// Keeps the ballista full of the configured kind, or of the kind it used last, or of its
        /// default. What is added is counted as made up.
        /// </summary>
        public static void KeepFull(Turret turret, ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            string kind = Configured(turret) ?? zdo.GetString(AmmoTypeKey, "");
            if (kind.Length == 0 && turret.m_defaultAmmo != null)
            {
                kind = turret.m_defaultAmmo.name;
            }
            zdo.Set(AmmoTypeKey, kind);
            int ammo = zdo.GetInt(AmmoKey, 0);
            int added = MaxAmmo(turret) - ammo;
            if (added <= 0)
            {
                return;
            }
            zdo.Set(AmmoKey, ammo + added);
            zdo.Set(MadeUpKey, zdo.GetInt(MadeUpKey, 0) + added);
        }

        /// <summary>The configured ammo when the ballista accepts it; a name it does not accept is logged once and gives null.</summary>
        private static string Configured(Turret turret)
        {
            string name = (Plugin.UnlimitedAmmoType.Value ?? "").Trim();
            if (name.Length == 0)
            {
                return null;
            }
            if (turret.m_allowedAmmo.Any(a => a != null && a.name == name))
            {
                return name;
            }
            if (loggedName != name)
            {
                loggedName = name;
                Plugin.Log.LogWarning("Unlimited ammo: the ballista does not accept '" + name + "', so it is ignored. It accepts: " +
                    string.Join(", ", turret.m_allowedAmmo.Where(a => a != null).Select(a => a.name).ToArray()));
            }
            return null;
        }

        /// <summary>Takes the made-up ammunition off again, so only what was really loaded is left.</summary>
        public static void TakeMadeUpAmmoAway(ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            int madeUp = zdo.GetInt(MadeUpKey, 0);
            if (madeUp == 0)
            {
                return;
            }
            zdo.Set(AmmoKey, Math.Max(0, zdo.GetInt(AmmoKey, 0) - madeUp));
            zdo.Set(MadeUpKey, 0);
        }

        /// <summary>
        /// An empty ballista is filled from the nearest chest in range that holds ammo it
        /// accepts: one kind, as much as fills it, or all that the chest has.
        /// </summary>
        public static void Check(Turret turret, ZNetView nview)
        {
            ZDO zdo = nview.GetZDO();
            if (zdo.GetInt(AmmoKey, 0) > 0)
            {
                return;
            }
            string last = zdo.GetString(AmmoTypeKey, "");
            Container chest = null;
            ItemDrop ammo = null;
            float bestDistance = float.MaxValue;
            foreach (Container container in UnityEngine.Object.FindObjectsOfType<Container>())
            {
                float distance = Vector3.Distance(turret.transform.position, container.transform.position);
                if (distance > Plugin.RefillRange.Value || distance >= bestDistance)
                {
                    continue;
                }
                ItemDrop found = Pick(turret, container.GetInventory(), last);
                if (found != null)
                {
                    chest = container;
                    ammo = found;
                    bestDistance = distance;
                }
            }
            if (chest == null)
            {
                return;
            }
            // The chest is taken as it is: no lock or ward is checked.
            string itemName = ammo.m_itemData.m_shared.m_name;
            int taken = Math.Min(MaxAmmo(turret), chest.GetInventory().CountItems(itemName));
            chest.GetInventory().RemoveItem(itemName, taken);
            zdo.Set(AmmoKey, taken);
            zdo.Set(AmmoTypeKey, ammo.name);
            Plugin.Log.LogInfo("A ballista took " + taken + " " + ammo.name + " from a chest");
        }

        /// <summary>The kind used last when the chest has it, else the first accepted kind that it has.</summary>
        private static ItemDrop Pick(Turret turret, Inventory inventory, string last)
        {
            var held = turret.m_allowedAmmo.Where(a => a != null && inventory.CountItems(a.m_itemData.m_shared.m_name) > 0).ToList();
            return held.FirstOrDefault(a => a.name == last) ?? held.FirstOrDefault();
        }
    }
}
