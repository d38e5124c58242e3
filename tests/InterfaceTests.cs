/*
 * Exercises the metal wheel, the HUD and input gating by driving a HostSession through text
 * commands and checking the text each Run returns. Each test builds its own session and sets
 * character data or spawns objects first. It then holds or presses keys and advances frames, since
 * the checked state changes only on a frame.
 */
using System.Linq;
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>The metal wheel, the HUD, held-back attacks and chat focus.</summary>
    public class InterfaceTests
    {
        [Fact]
        public void MetalWheelTogglesMetalsSelectsAmmoAndRefusesLockedOrEmptyMetals()
        {
            using HostSession session = new HostSession();
            // An Iron Misting with a gate spawned 8 units out, so any target line drawn while the
            // wheel is open would show in the HUD.
            session.Run(HostSession.Data("allomancer_type", "IronMisting"), "spawn piece_gate 0 1 8");
            string hud = session.Run("hold Q", "hold LeftAlt", "frames 1", "hud", "state");
            // Holding Q and LeftAlt opens the wheel: Iron is the only metal open to this type and
            // is burning, the other metals show LOCKED, and coin is the chosen ammo.
            foreach (string box in new[] { "IRON\\nBURNING", "STEEL\\nLOCKED", "PEWTER\\nLOCKED", "TIN\\nLOCKED", "COPPER\\nLOCKED", "COIN\\nSELECTED", "BRONZE\\nNAIL", "IRON\\nNAIL" })
            {
                Assert.Contains("\"" + box, hud);
            }
            Assert.Contains("cursor Locked hidden", hud);
            // No target lines are drawn while the wheel is open, even though the gate is in range.
            Assert.DoesNotContain("line ", hud);
            // Moving the mouse 100 units to the right places a 16 by 16 white texture at the shown
            // screen position.
            Assert.Contains("texture WhiteTexture (x:1136, y:532, width:16, height:16)", session.Run("mouse 100 0", "frames 1", "hud"));
            session.Run("release Q", "release LeftAlt", "frames 1");
            Assert.Contains("cursor None visible", session.Run("hud"));

            Assert.Contains("center: Tin is locked for Iron Misting (Lurcher).", session.Run(HostSession.Wheel("Tin")));
            // Choosing Iron twice toggles it, first off because it was burning, then back on.
            Assert.Contains("center: Iron off", session.Run(HostSession.Wheel("Iron")));
            Assert.Contains("center: Iron burning", session.Run(HostSession.Wheel("Iron")));
            Assert.Contains("center: Bronze Nail selected.", session.Run(HostSession.Wheel("BronzeNail")));

            // A Mistborn with an empty Pewter reserve cannot choose Pewter, while Copper, whose
            // reserve is full, toggles on and then off.
            session.Run(HostSession.Mistborn, HostSession.Data("reserve.pewter", "0"), "respawn", "frames 1");
            Assert.Contains("center: Pewter reserve empty — use its vial or an Allomantic Tincture.", session.Run(HostSession.Wheel("Pewter")));
            Assert.Contains("center: Copper burning", session.Run(HostSession.Wheel("Copper")));
            Assert.Contains("center: Copper off", session.Run(HostSession.Wheel("Copper")));
        }

        [Fact]
        public void HudShowsReserveBarsForBurningMetalsAndTheStateLineWithTheModeKey()
        {
            using HostSession session = new HostSession();
            string hud = session.Run(HostSession.Mistborn, "frames 1", "hud");
            Assert.Contains("\"IRON  120 / 120\"", hud);
            Assert.Contains("\"STEEL  120 / 120\"", hud);
            Assert.DoesNotContain("PEWTER  ", hud);
            Assert.DoesNotContain("Mistborn ", hud);
            Assert.Contains("\"Mistborn     IRON ON     STEEL ON     PEWTER OFF     TIN OFF     COPPER OFF     AMMO COIN\"", session.Run("hold LeftAlt", "frames 1", "hud"));

            string unawakened = session.Run(HostSession.Data("allomancer_type", "Unawakened"), "respawn", "frames 1", "hud");
            Assert.DoesNotContain(" / 120", unawakened);
        }

        [Fact]
        public void AttacksAreHeldBackInAllomancyModeAndTheWheelAndNothingDrainsWhileChatting()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "spawn piece_gate 0 1 8", "press Mouse0", "frames 1", "hold LeftAlt", "press Mouse0", "frames 1", "release LeftAlt", "hold Q", "press Mouse0", "frames 1", "release Q");
            Assert.Contains("attacks started 1", session.Run("state"));

            string chatting = session.Run("frames 31", "chat on", "hold LeftAlt", "hold Mouse1", "frames 60", "state");
            Assert.DoesNotContain("line ", chatting);
            Assert.Equal(0f, session.Player()[2], 0.01f);
            session.Run("chat off", "release LeftAlt", "release Mouse1", "frames 31");
            Assert.Equal(120f, session.Reserve("iron"), 0.01f);
        }
    }
}
