/*
 * Drives a host session through Allomancy scenarios with typed commands, then checks the printed
 * state, the player's position and velocity, and metal reserves. Each test starts as Mistborn,
 * most with an anchor or coin spawned, holds LeftAlt to burn, and uses Mouse1 to Pull and Mouse0
 * to Push. The reserve checks take 120 as the starting amount of each metal. Later steps of a test
 * reuse the same session, switching the allomancer type through character data and respawning to
 * check refusals.
 */
using System;
using System.Linq;
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>Metal sight, Push and Pull, thrown coins, Coinshots and loose ammunition.</summary>
    public class AllomancyTests
    {
        [Fact]
        public void MetalSightDrawsLinesToMetalOnlyAndDrainsIronAndSteel()
        {
            using HostSession session = new HostSession();
            // A metal gate at z 8 and a wooden wall three units to its side are both in view. The
            // assertions expect a line from chest height 1.35 to the gate only, and 70 frames of
            // sight to cost 0.125 of both iron and steel.
            string state = session.Run(HostSession.Mistborn, "spawn piece_gate 0 1 8", "spawn piece_woodwall 3 1 8", "hold LeftAlt", "frames 70", "state");
            Assert.Contains("line MetalboundAnchorLine (0.00, 1.35, 0.00) -> (0.00, 1.00, 8.00)", state);
            Assert.DoesNotContain("-> (3.00, 1.00, 8.00)", state);
            Assert.Equal(120f - 0.125f, session.Reserve("iron"), 0.01f);
            Assert.Equal(120f - 0.125f, session.Reserve("steel"), 0.01f);

            // Setting the type to Unawakened and respawning must replace the lines with a hint.
            string unawakened = session.Run(HostSession.Data("allomancer_type", "Unawakened"), "respawn", "frames 1", "state");
            Assert.Contains("center: Burn Iron or Steel with available reserve to see metal lines.", unawakened);
            Assert.DoesNotContain("line ", unawakened);
        }

        [Fact]
        public void PullMovesTowardTheAnchorAndPushAwayWithinTheSpeedCap()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "spawn piece_gate 0 1 8", "hold LeftAlt", "frames 1", "hold Mouse1", "frames 30");
            float[] pulled = session.Player();
            // After 30 frames of Pull toward the gate at z 8, the player must be past z 2 and
            // moving toward it faster than 5, having spent about 2 iron.
            Assert.True(pulled[2] > 2f && pulled[5] > 5f);
            Assert.True(HostSession.Numbers(session.Run("state"), @"wind particles (\d+)")[0] > 0);
            Assert.Equal(120f - 2f, session.Reserve("iron"), 0.2f);

            session.Run("release Mouse1", "hold Mouse0", "frames 120");
            float[] pushed = session.Player();
            Assert.True(pushed[2] < -10f);
            // 120 frames of Push leave the player beyond z -10 with a speed of 24 away from the
            // gate, within 0.3, which is the cap the test name refers to.
            Assert.Equal(24f, -pushed[5], 0.3f);
            session.Run("release Mouse0", "frames 31");
            Assert.Equal(120f - 8.5f, session.Reserve("steel"), 0.3f);

            // An IronMisting is refused Push with a message and stays at z 0, but can still Pull.
            session.Run(HostSession.Data("allomancer_type", "IronMisting"), "respawn", "frames 1");
            Assert.Contains("center: Steel is not one of your Allomantic metals.", session.Run("hold Mouse0", "frames 30"));
            Assert.Equal(0f, session.Player()[2], 0.01f);
            session.Run("release Mouse0", "hold Mouse1", "frames 30");
            Assert.True(session.Player()[2] > 2f);
        }

        [Fact]
        public void ThrownCoinLandsSettlesShowsALineAndPushesThePlayerUp()
        {
            using HostSession session = new HostSession();
            Assert.Contains("center: You need a coin to throw.", session.Run(HostSession.Mistborn, "press G", "frames 1"));
            string thrown = session.Run("give Coins 5", "look 0 0.3 1", "press G", "frames 1", "state");
            Assert.Contains("item $item_coins x4", thrown);
            Assert.Contains("object Coins(Clone) at (0.00, 1.83, 0.77) stack 1", thrown);

            // After 300 frames the coin lies at rest with speed 0 more than 20 units ahead. The
            // anchor line must end at its z, printed with two decimals, at height 0.01.
            string landed = session.Run("frames 300", "hold LeftAlt", "frames 1", "state");
            float[] coin = HostSession.Numbers(landed, @"object Coins\(Clone\) at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\).* speed 0 ");
            Assert.True(coin[2] > 20f);
            Assert.Contains("-> (0.00, 0.01, " + coin[2].ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ")", landed);

            // Standing over the resting coin and pushing straight down must lift the player above
            // y 1.
            session.Run("move 0 0 " + coin[2].ToString(System.Globalization.CultureInfo.InvariantCulture), "look 0 -1 0", "frames 1", "hold Mouse0", "frames 30");
            Assert.True(session.Player()[1] > 1f);
        }

        [Fact]
        public void CoinshotHitsOnceWithItsAmmunitionsDamageAndRefusesWithoutSteelOrAmmo()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "give Coins 5", "spawn Creature 0 0 10", "hold LeftAlt", "frames 1");
            // Two presses of R ten frames apart must give exactly one hit of 10 pierce damage and
            // use only one of the five coins.
            string shots = session.Run("press R", "frames 10", "press R", "frames 10");
            Assert.Equal(1, HostSession.Count(shots, "damage: Creature(Clone) took 10 (pierce 10)"));
            Assert.Contains("item $item_coins x4", session.Run("release LeftAlt", "frames 31", "state"));
            Assert.Equal(120f - 6f, session.Reserve("steel"), 0.2f);

            session.Run("give BronzeNails 1");
            session.Run(HostSession.Wheel("BronzeNail"));
            Assert.Contains("took 18 (pierce 18)", session.Run("hold LeftAlt", "press R", "frames 10"));
            Assert.Contains("center: You need a Bronze Nail to fire.", session.Run("frames 30", "press R", "frames 1"));
            session.Run("release LeftAlt");
            session.Run(HostSession.Wheel("IronNail"));
            Assert.Contains("center: You need an Iron Nail to fire.", session.Run("hold LeftAlt", "press R", "frames 1"));
            Assert.Contains("took 28 (pierce 28)", session.Run("give IronNails 1", "press R", "frames 10"));
            session.Run("release LeftAlt");
            // Choosing Steel on the wheel is expected to leave Steel unburnt, so firing is refused
            // with the burn hint.
            session.Run(HostSession.Wheel("Steel"));
            Assert.Contains("center: Burn Steel to fire a Coinshot.", session.Run("hold LeftAlt", "frames 40", "press R", "frames 1"));

            session.Run(HostSession.Data("allomancer_type", "IronMisting"), "respawn", "give Coins 1");
            Assert.Contains("center: Steel is not one of your Allomantic metals.", session.Run("press R", "frames 1"));
        }

        [Fact]
        public void CoinshotThatMeetsNothingFallsAsACoinAfterItsFlightTime()
        {
            using HostSession session = new HostSession("[Combat]\nCoinshot speed = 10\n");
            // With the Coinshot speed set to 10 the coin meets nothing and is still flying at
            // height 1.6 after 230 frames. Within 30 more frames it must lose CoinshotProjectile
            // and drop below 1.3.
            session.Run(HostSession.Mistborn, "give Coins 1", "hold LeftAlt", "frames 1", "press R", "frames 1");
            string flying = session.Run("frames 230", "state");
            Assert.Contains("with ZNetView, ItemDrop, DownwardAnchorSettler, CoinshotProjectile", flying);
            Assert.Equal(1.6f, HostSession.Numbers(flying, @"object Coins\(Clone\) at \([-\d.]+, ([-\d.]+),")[0], 0.05f);
            string fallen = session.Run("frames 30", "state");
            Assert.DoesNotContain("CoinshotProjectile", fallen);
            Assert.True(HostSession.Numbers(fallen, @"object Coins\(Clone\) at \([-\d.]+, ([-\d.]+),")[0] < 1.3f);
        }

        [Fact]
        public void PullingALooseCoinMovesTheCoinAndASettledCoinMovesThePlayer()
        {
            using HostSession session = new HostSession();
            // The coin thrown 20 frames earlier is still loose, so Pulling it for 5 frames moves
            // the coin, to speed 32, and not the player.
            session.Run(HostSession.Mistborn, "give Coins 2", "look 0 0.3 1", "hold LeftAlt", "frames 1", "press G", "frames 20", "hold Mouse1", "frames 5");
            float[] player = session.Player();
            Assert.Equal(0f, player[2], 0.01f);
            Assert.Contains("speed 32 with ZNetView, ItemDrop, DownwardAnchorSettler", session.Run("state"));

            // The second coin gets 400 frames to settle, after which Pulling it moves the player
            // more than 1 unit forward.
            session.Run("release Mouse1", "release LeftAlt", "frames 1", "press G", "frames 400", "look 0 0 1", "hold LeftAlt","frames 1", "hold Mouse1", "frames 30");
            Assert.True(session.Player()[2] > 1f);
        }
    }
}
