using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace SyvoTra
{
    /// <summary>
    /// Keeps a ballista's ammunition up: kept full when ammunition is unlimited, otherwise
    /// topped up from chests near it.
    /// </summary>
    internal class BallistaRefill : MonoBehaviour
    {
        private Turret turret;
        private ZNetView nview;
        private float timer;

        private void Awake()
        {
            turret = GetComponent<Turret>();
            nview = GetComponent<ZNetView>();
            // Staggered over the first two seconds, so many ballistas do not all check
            // on the same tick.
            timer = Random.Range(0f, 2f);
        }

        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer > 0f)
            {
                return;
            }
            // After the staggered first check, each ballista checks every 2 seconds.
            timer = 2f;
            // Only the ZDO owner changes the ammunition, so a single client acts per ballista.
            if (turret == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }
            // Unlimited ammunition takes precedence, and chests are not touched.
            if (Plugin.UnlimitedAmmo.Value)
            {
                ChestRefill.KeepFull(turret, nview);
                return;
            }
            // Runs on every check while ammunition is limited, whether or not chest refill is on.
            ChestRefill.TakeMadeUpAmmoAway(nview);
            if (Plugin.RefillFromChests.Value)
            {
                ChestRefill.Check(turret, nview);
            }
        }
    }
}
