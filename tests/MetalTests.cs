/*
 * Checks what burning Pewter, Tin and Copper changes on the local player, and how flaring scales
 * every burning metal. Each test makes a Mistborn, toggles metals through the wheel and advances
 * frames. It then compares state or HUD text and reserve readings against expected numbers.
 */
using System.Linq;
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>Pewter, Tin, Copper and flaring.</summary>
    public class MetalTests
    {
        [Fact]
        public void PewterStrengthensTheLocalPlayerUntilItIsTurnedOffOrRunsOut()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "spawn Creature 0 0 10", "give Coins 1", "frames 1");
            session.Run(HostSession.Wheel("Pewter"));
            Assert.Contains("carry weight 0.01 / 375, run speed factor 1.3, jog speed factor 1.3", session.Run("frames 31", "state"));
            // At 1.5 a second, about 33 frames at 60 a second take 0.825 from 120, with 0.3
            // allowed for lag.
            Assert.Equal(120f - 1.5f * 33 / 60, session.Reserve("pewter"), 0.3f);

            // Pewter cuts each 10-point hit: blunt drops to 8.5 with push 7, poison to 2.5 and
            // fall to 3.5. Pressing R in allomancy mode with one coin deals 11.5 pierce to the
            // creature.
            string hits = session.Run("hit blunt 10", "hit poison 10", "hit fall 10", "hold LeftAlt", "press R", "frames 10", "release LeftAlt");
            Assert.Contains("damage: Player took 8.5 (blunt 8.5) push 7,", hits);
            Assert.Contains("damage: Player took 2.5 (poison 2.5),", hits);
            Assert.Contains("damage: Player took 3.5 (damage 3.5),", hits);
            Assert.Contains("damage: Creature(Clone) took 11.5 (pierce 11.5),", hits);
            session.Run("frames 60");
            // Element 4 of Player() is checked at 9.2 right after each jump press, and the two
            // jumps together leave stamina at 84.
            for (int jump = 0; jump < 2; jump++)
            {
                session.Run("press Space", "frames 1");
                Assert.Equal(9.2f, session.Player()[4], 0.2f);
                session.Run("frames 120");
            }
            Assert.Contains("stamina 84", session.Run("state"));

            Assert.Contains("center: Pewter off", session.Run(HostSession.Wheel("Pewter")));
            Assert.Contains("carry weight 0 / 300, run speed factor 1, jog speed factor 1", session.Run("state"));
            Assert.Contains("damage: Player took 10 (blunt 10) push 10,", session.Run("hit blunt 10"));

            // A reserve of 0.2 runs out within 10 frames, since 1.5 a second over 10 frames is
            // 0.25, and the boosts end with it.
            session.Run(HostSession.Data("reserve.pewter", "0.2"), "respawn", "frames 1");
            session.Run(HostSession.Wheel("Pewter"));
            Assert.Contains("center: Pewter reserve empty — use its vial or an Allomantic Tincture.", session.Run("frames 10"));
            Assert.Contains("run speed factor 1,", session.Run("state"));
        }

        [Fact]
        public void TinSensesEnemiesAndArrowsLightsTheWayAndFocusesTheView()
        {
            using HostSession session = new HostSession();
            // Eleven creatures stand in a row from (-5, 0, 5) to (5, 0, 15), with three more
            // farther off, and an arrow flies back toward the origin; the HUD is expected to draw
            // 24 glow textures.
            session.Run(Enumerable.Range(0, 11).Select(index => "spawn Creature " + (index - 5) + " 0 " + (5 + index)).Concat(new[] { "spawn Creature 20 0 -5", "spawn Creature 0 0 25", "spawn Creature 0 0 35", HostSession.Mistborn }));
            session.Run(HostSession.Wheel("Tin"));
            string state = session.Run("spawn Arrow 0 1.5 15 0 0 -20", "frames 1", "state");
            Assert.Contains("status effects: Tin Senses", state);
            Assert.Contains("child MetalboundTinVision light range 18 intensity 0.8", state);
            Assert.Contains("child MetalboundTinDemister demister range 6", state);
            string hud = session.Run("hud");
            Assert.Equal(24, HostSession.Count(hud, "texture MetalboundTinSenseGlow"));
            Assert.Contains("width:20, height:20) rotated 45", hud);
            Assert.Contains("texture MetalboundTinSenseGlow (x:25, y:495, width:26, height:26)", hud);

            // Holding Z narrows the field of view to 35.7 over 60 frames, and releasing it
            // restores 65 within one frame.
            Assert.Contains("camera fov 35.7", session.Run("hold Z", "frames 60", "state"));
            Assert.Contains("camera fov 65", session.Run("release Z", "frames 1", "state"));
            // Tin survives a respawn; only choosing it again turns it off and removes its status
            // effect and child objects.
            Assert.Contains("status effects: Tin Senses", session.Run("respawn", "frames 1", "state"));

            Assert.Contains("center: Tin off", session.Run(HostSession.Wheel("Tin")));
            string off = session.Run("state");
            Assert.Contains("status effects: \n", off);
            Assert.DoesNotContain("child ", off);
        }

        [Fact]
        public void CopperHidesThePlayerAndDrains()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "frames 1");
            session.Run(HostSession.Wheel("Copper"));
            Assert.Contains("stealth factor 0.35,", session.Run("frames 60", "state"));
            Assert.Equal(120f - 0.4f, session.Reserve("copper"), 0.05f);
        }

        [Fact]
        public void FlaringStrengthensEveryBurningMetalOnlyWhileOneBurns()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "spawn piece_gate 0 1 8", "frames 1");
            session.Run(HostSession.Wheel("Copper"));
            session.Run(HostSession.Wheel("Tin"));
            session.Run(HostSession.Wheel("Pewter"));
            // Flaring scales the unflared values: light range goes from 18 to 27, intensity from
            // 0.8 to 1.2, stealth from 0.35 to 0.219, run speed factor from 1.3 to 1.525, and fall
            // damage from 3.5 to 0.5.
            string hud = session.Run("hold CapsLock", "frames 1", "hud");
            Assert.Contains("\"FLARING     Mistborn     IRON ON", hud);
            string state = session.Run("state");
            Assert.Contains("child MetalboundTinVision light range 27 intensity 1.2", state);
            Assert.Contains("stealth factor 0.219,", state);
            Assert.Contains("run speed factor 1.525,", state);
            Assert.Contains("damage: Player took 0.5 (damage 0.5)", session.Run("hit fall 10"));
            float copper = session.Reserve("copper");
            // The character data is saved every half second or so, so each reading may lag by that much.
            session.Run("frames 600");
            // Copper drains 0.4 a second, times 3.5 while flaring, so 600 frames at 60 a second
            // cost 14.
            Assert.Equal(0.4f * 3.5f * 10, copper - session.Reserve("copper"), 0.75f);

            session.Run("hold LeftAlt", "hold Mouse0", "frames 10");
            // The force of the tenth frame is not yet integrated; ground friction takes 10 m/s².
            Assert.Equal(-(28f * 1.6f - 10f) * 9 / 60, session.Player()[5], 0.1f);

            // An Unawakened player burns nothing, so holding CapsLock shows no FLARING and a fall
            // does the full 10.
            session.Run("release Mouse0", "release LeftAlt", "release CapsLock", HostSession.Data("allomancer_type", "Unawakened"), "respawn", "frames 1");
            session.Run("hold CapsLock", "frames 1");
            Assert.DoesNotContain("FLARING", session.Run("hud"));
            Assert.Contains("damage: Player took 10 (damage 10)", session.Run("hit fall 10"));
        }
    }
}
