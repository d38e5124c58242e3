/*
 * Checks fall damage from a fixed height with and without the landing roll, and with repeated
 * downward Pushes off a coin.
 */
using System.Linq;
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>The landing roll and controlled descent.</summary>
    public class FallTests
    {
        [Fact]
        public void LandingRollPressedJustBeforeLandingDodgesAndCutsTheFallByItsTier()
        {
            using HostSession session = new HostSession();
            // From height 15 with no roll the fall costs 55. Space pressed 85 frames in, just
            // before landing, makes the player dodge and take 33. Space at 30 frames is too early
            // and changes nothing, and an Unawakened player cannot roll.
            string rolled = session.Run(HostSession.Mistborn, "move 0 15 0", "hold LeftAlt", "frames 85", "press Space", "frames 40");
            Assert.Contains("Player dodges", rolled);
            Assert.Contains("damage: Player took 33 (damage 33)", rolled);

            Assert.Contains("damage: Player took 55 (damage 55)", session.Run("respawn", "move 0 15 0", "frames 130"));
            Assert.Contains("damage: Player took 55 (damage 55)", session.Run("respawn", "move 0 15 0", "hold LeftAlt", "frames 30", "press Space", "frames 100"));

            string unawakened = session.Run(HostSession.Data("allomancer_type", "Unawakened"), "respawn", "move 0 15 0", "frames 85", "press Space", "frames 40");
            Assert.DoesNotContain("dodges", unawakened);
            Assert.Contains("damage: Player took 55 (damage 55)", unawakened);
        }

        [Fact]
        public void UpwardPushesOffACoinCancelTheFallHeightWhileDescendingSlowly()
        {
            using HostSession session = new HostSession();
            // Eighty cycles of a 2-frame release and a 1-frame push, each push braking the fall
            // off the coin below.
            string pushes = string.Concat(Enumerable.Repeat("release Mouse0|frames 2|hold Mouse0|frames 1|", 80));
            string controlled = session.Run(new[] { HostSession.Mistborn, "spawn Coins 0 0.05 0", "move 0 20 0", "look 0 -1 0", "frames 60", "hold LeftAlt", "hold Mouse0", "frames 18" }.Concat(pushes.TrimEnd('|').Split('|')));
            Assert.DoesNotContain("damage: Player", controlled);
            Assert.Equal(0f, session.Player()[1], 0.05f);

            // The same fall from 20 with no pushes costs 80.
            Assert.Contains("damage: Player took 80 (damage 80)", session.Run("release Mouse0", "release LeftAlt", "frames 30", "respawn", "move 0 20 0", "frames 150"));
        }
    }
}
