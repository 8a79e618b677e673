/*
 * Tests SyvoTra's ballista behaviour in a World of plain objects. Each test places ballistas and
 * creatures, sets Plugin's config entries or calls World.UseTrophy, lets world.Run advance time,
 * and checks the result. The trophy toggles a flag on the ballista's ZDO. The hostiles-only mode
 * it enables appears after the next update: m_targetPlayers and m_targetTamed are off, friends are
 * no longer chosen or hit, and the hover text changes. Tuning values reach only the ballista named
 * $piece_turret, and zero on an option gives back the ballista's own value.
 */
using UnityEngine;
using Xunit;

namespace SyvoTra.Tests
{
    public class BallistaTests
    {
        [Fact]
        public void TheUllrTrophyBlessesABallistaAndTakesTheBlessingAway()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero);
            Player player = world.Creature<Player>("player", Vector3.one);
            ZDO zdo = ballista.GetComponent<ZNetView>().GetZDO();
            Assert.True(World.UseTrophy(ballista, player));
            Assert.True(zdo.GetBool(Plugin.FlagKey, false));
            Assert.Equal("Ullr guides the ballista: it only shoots at the hostile", player.m_lastMessage);
            Assert.True(World.UseTrophy(ballista, player));
            Assert.False(zdo.GetBool(Plugin.FlagKey, false));
            Assert.Equal("Ullr's blessing is taken from the ballista", player.m_lastMessage);

            player.GetInventory().AddItem(World.Prefab("TurretBolt"), 3);
            Assert.True(ballista.UseItem(player, player.GetInventory().GetAllItems()[0]));
            Assert.Equal(1, ballista.GetAmmo());
            Assert.Equal(2, player.GetInventory().GetAllItems()[0].m_stack);

            // With the trophy's option off, the vanilla UseItem refuses it.
            Plugin.UllrTrophy.Value = false;
            Assert.False(World.UseTrophy(ballista, player));
            Assert.False(zdo.GetBool(Plugin.FlagKey, false));
        }

        [Fact]
        public void AHostilesOnlyBallistaTradesAFriendForTheNearestHostileInView()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero);
            Player player = world.Creature<Player>("player", new Vector3(0f, 0f, 5f));
            Character wolf = world.Creature<Character>("wolf", new Vector3(0f, 0f, 8f), tamed: true);
            world.Creature<Character>("greyling", new Vector3(10f, 0f, 0f));
            Character troll = world.Creature<Character>("troll", new Vector3(0f, 0f, -20f));
            world.Creature<Character>("deer", new Vector3(0f, 0f, -45f));
            // The wall's box spans x 4.5 to 5.5, y -1 to 3 and z -2 to 2. It lies across the line
            // from the eye at (0, 1.5, 0) to the greyling's centre at (10, 1, 0), which crosses x
            // = 5 at y 1.25.
            var wall = new GameObject("stone_wall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = new Vector3(5f, 1f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);

            World.UseTrophy(ballista, player);
            ballista.m_target = player;
            world.Run(0.05f);
            Assert.False(ballista.m_targetPlayers);
            Assert.False(ballista.m_targetTamed);
            // From the eye, the player is about 5 away, the greyling about 10, the troll about 20
            // and the deer 45, past the view distance of 30. The troll is chosen over the nearer
            // greyling because the wall hides the greyling.
            Assert.Same(troll, ballista.m_target);

            // The greyling is behind the wall and the deer is out of view: no target at all.
            troll.m_health = 0f;
            // The wolf is tamed, so the hostiles-only ballista has to drop it even though it is
            // alive and in view.
            ballista.m_target = wolf;
            world.Run(0.05f);
            Assert.Null(ballista.m_target);

            World.UseTrophy(ballista, player);
            world.Run(0.05f);
            Assert.True(ballista.m_targetPlayers);
            Assert.True(ballista.m_targetTamed);

            Plugin.AllBallistasHostilesOnly.Value = true;
            world.Run(0.05f);
            // No flag is on this ballista now, so the all-ballistas option alone turns player
            // targeting off.
            Assert.False(ballista.m_targetPlayers);
        }

        [Fact]
        public void TheHoverTextTellsOfTheBlessingOrOfAllBallistasNeverBoth()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero);
            Assert.DoesNotContain("hostile", ballista.GetHoverText());
            World.UseTrophy(ballista, world.Creature<Player>("player", Vector3.one));
            Assert.EndsWith("\n<color=#7fd4ff>Ullr's blessing: only shoots at the hostile</color>", ballista.GetHoverText());
            Plugin.AllBallistasHostilesOnly.Value = true;
            Assert.EndsWith("\n<color=#7fd4ff>Only shoots at the hostile</color>", ballista.GetHoverText());
            Assert.DoesNotContain("blessing", ballista.GetHoverText());
        }

        [Fact]
        public void BoltsOfAHostilesOnlyBallistaPassFriendsUnlessSwitchedOff()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero, "TurretBolt", 5);
            Character wolf = world.Creature<Character>("wolf", new Vector3(0f, 0f, 6f), tamed: true);
            Player player = world.Creature<Player>("player", new Vector3(0f, 0f, 10f));
            Character troll = world.Creature<Character>("troll", new Vector3(0f, 0f, 20f));
            World.UseTrophy(ballista, player);
            // All four stand on the z axis, so each bolt aimed at the troll meets the wolf at 6
            // and the player at 10 first, and has to pass both.
            world.Run(1f);
            Assert.Equal(100f, wolf.m_health);
            Assert.Equal(100f, player.m_health);
            Assert.True(troll.m_health < 100f);

            Plugin.BlockFriendlyBolts.Value = false;
            // With blocking off, the next bolt stops at the wolf, the first collider on its way,
            // and the player behind it is still unhurt.
            world.Run(2f);
            Assert.True(wolf.m_health < 100f);
            Assert.Equal(100f, player.m_health);
        }

        [Fact]
        public void TuningIsOnTheBallistaAfterItsNextUpdateAndZeroGivesItsOwnBack()
        {
            using var world = new World();
            Turret ballista = world.Ballista(Vector3.zero);
            Turret other = world.Ballista(new Vector3(50f, 0f, 0f));
            other.m_name = "$piece_other";
            Plugin.TuneRange.Value = 50f;
            Plugin.TuneScanArc.Value = 120f;
            Plugin.TuneSweepInterval.Value = 4f;
            Plugin.TuneTurnRate.Value = 30f;
            Plugin.TuneMaxAmmo.Value = 12.6f;
            Plugin.TuneMaxTrophies.Value = 2.4f;
            world.Run(0.05f);
            // Half of the 120 arc gives 60, 12.6 rounds to 13 and 2.4 to 2, while the ballista
            // named $piece_other keeps all its defaults.
            Assert.Equal((50f, 60f, 4f, 30f, 13, 2),
                (ballista.m_viewDistance, ballista.m_horizontalAngle, ballista.m_noTargetScanRate, ballista.m_turnRate, ballista.m_maxAmmo, ballista.m_maxConfigTargets));
            Assert.Equal((30f, 50f, 10f, 22f, 40, 1),
                (other.m_viewDistance, other.m_horizontalAngle, other.m_noTargetScanRate, other.m_turnRate, other.m_maxAmmo, other.m_maxConfigTargets));

            Plugin.TuneScanArc.Value = 200f;
            world.Run(0.05f);
            // An arc of 200 halves to 100, which is held at 89.
            Assert.Equal(89f, ballista.m_horizontalAngle);

            Plugin.TuneRange.Value = Plugin.TuneScanArc.Value = Plugin.TuneSweepInterval.Value = Plugin.TuneTurnRate.Value = 0f;
            Plugin.TuneMaxAmmo.Value = Plugin.TuneMaxTrophies.Value = 0f;
            world.Run(0.05f);
            // Zero on every option gives back the ballista's own 30, 50, 10, 22, 40 and 1.
            Assert.Equal((30f, 50f, 10f, 22f, 40, 1),
                (ballista.m_viewDistance, ballista.m_horizontalAngle, ballista.m_noTargetScanRate, ballista.m_turnRate, ballista.m_maxAmmo, ballista.m_maxConfigTargets));
        }
    }
}
