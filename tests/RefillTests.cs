/*
 * Checks refilling and unlimited ammo by running frames in a World: ballistas are loaded from the
 * nearest chest within range, unlimited ammo keeps a ballista full of the configured bolt kind
 * without taking from chests, and ballistas owned by another peer are left alone. Config values
 * are changed through Plugin's static entries in the middle of a test and take effect on the
 * following frames.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SyvoTra.Tests
{
    public class RefillTests
    {
        [Fact]
        public void AnEmptyBallistaIsFilledFromTheNearestChestInRange()
        {
            using var world = new World();
            // It used wood last, so wood goes first although TurretBolt comes first in what it accepts.
            Turret ballista = world.Ballista(Vector3.zero, "TurretBoltWood");
            // At 5 m, inside the default 10 m range, with 60 wood and 10 iron bolts; the ballista
            // takes 40 wood, leaving 20 and the 10 untouched.
            Container chest = world.Chest(new Vector3(5f, 0f, 0f), "TurretBoltWood", 60);
            chest.GetInventory().AddItem(World.Prefab("TurretBolt"), 10);
            // At 8 m this chest is also in range but further away, so its 60 flametal bolts are
            // not touched.
            Container further = world.Chest(new Vector3(-8f, 0f, 0f), "TurretBoltFlametal", 60);
            Turret lonely = world.Ballista(new Vector3(100f, 0f, 0f));
            // 11 m from the lonely ballista, past the 10 m range, so that ballista stays empty.
            Container outOfRange = world.Chest(new Vector3(111f, 0f, 0f), "TurretBolt", 60);
            // With World's 0.05 s step, 2.5 seconds is about 50 frames.
            world.Run(2.5f);
            Assert.Equal((40, "TurretBoltWood"), (ballista.GetAmmo(), ballista.GetAmmoType()));
            Assert.Equal((20, 10, 60), (World.Count(chest, "TurretBoltWood"), World.Count(chest, "TurretBolt"), World.Count(further, "TurretBoltFlametal")));
            Assert.Equal(0, lonely.GetAmmo());
            Assert.Equal(60, World.Count(outOfRange, "TurretBolt"));
        }

        [Fact]
        public void UnlimitedAmmoKeepsTheBallistaFullOfTheKindNamedWhenItAcceptsIt()
        {
            using var world = new World();
            Plugin.UnlimitedAmmo.Value = true;
            Plugin.UnlimitedAmmoType.Value = "TurretBoltFlametal";
            Turret ballista = world.Ballista(Vector3.zero);
            // A creature 10 m away gives the ballista a target, so the check covers firing, not
            // just the first fill.
            Character troll = world.Creature<Character>("troll", new Vector3(0f, 0f, 10f));
            world.Run(6.5f);
            Assert.True(troll.m_health < 75f);
            // At least 39 rather than 40 allows for one shot fired since the last top-up.
            Assert.True(ballista.GetAmmo() >= 39);
            Assert.Equal("TurretBoltFlametal", ballista.GetAmmoType());

            // A kind the ballista does not accept leaves the loaded kind in place, and the warning
            // with the accepted list is logged once over all these frames, not every frame.
            Plugin.UnlimitedAmmoType.Value = "ArrowWood";
            world.Run(4.5f);
            Assert.Equal("TurretBoltFlametal", ballista.GetAmmoType());
            Assert.Single(Regex.Matches(world.Log, "does not accept 'ArrowWood'"));
            Assert.Contains("It accepts: TurretBolt, TurretBoltWood, TurretBoltFlametal, TurretBoltBloodgold", world.Log);
        }

        [Fact]
        public void TurningUnlimitedAmmoOffLeavesOnlyWhatWasReallyLoaded()
        {
            using var world = new World();
            // 5 wood bolts are really loaded before unlimited ammo fills the ballista to 40.
            Turret ballista = world.Ballista(Vector3.zero, "TurretBoltWood", 5);
            Container chest = world.Chest(new Vector3(5f, 0f, 0f), "TurretBolt", 60);
            Plugin.UnlimitedAmmo.Value = true;
            world.Run(2.5f);
            Assert.Equal(40, ballista.GetAmmo());
            // Turning it off restores the 5 real wood bolts, and the chest stays full because
            // nothing was taken from it while unlimited ammo was on.
            Plugin.UnlimitedAmmo.Value = false;
            world.Run(2.5f);
            Assert.Equal((5, "TurretBoltWood"), (ballista.GetAmmo(), ballista.GetAmmoType()));
            Assert.Equal(60, World.Count(chest, "TurretBolt"));
        }

        [Fact]
        public void ABallistaThatAnotherPeerOwnsIsNotChanged()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero);
            // An owner different from the local peer means this client must not change the
            // ballista: no ammo added and no bolts taken.
            ballista.GetComponent<ZNetView>().GetZDO().m_owner = ZNetView.m_localPeer + 1;
            Container chest = world.Chest(new Vector3(5f, 0f, 0f), "TurretBolt", 60);
            world.Run(2.5f);
            Assert.Equal(0, ballista.GetAmmo());
            Assert.Equal(60, World.Count(chest, "TurretBolt"));
        }
    }
}
