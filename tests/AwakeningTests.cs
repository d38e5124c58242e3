/*
 * Checks that a death can awaken an Unawakened character as one of five Mistings by a configured
 * chance, that the Lerasium Bead kills its user and brings them back Mistborn, and that new
 * treasure chests may receive a bead. The chances are set to 1 or 0 through the config text so
 * each outcome is certain.
 */
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>The death roll, the Lerasium Bead and the bead in new chests.</summary>
    public class AwakeningTests
    {
        /// <summary>
        /// These are the types a passing death roll may give; which one is left to the roll.
        /// </summary>
        private static readonly string[] Mistings = { "IronMisting", "SteelMisting", "PewterMisting", "TinMisting", "CopperMisting" };

        [Fact]
        public void UnawakenedCharacterWhoDiesBecomesAMistingWhenTheRollPasses()
        {
            using HostSession session = new HostSession("[Progression]\nMisting chance on death = 1\n");
            session.Run("frames 1", "hit blunt 150", "frames 1");
            string type = session.CharacterData("allomancer_type");
            Assert.Contains(type, Mistings);
            // The awakening message must not show in the first 140 frames after respawn, must show
            // in the next 20, and must appear only once in all output.
            Assert.DoesNotContain("burning inside", session.Run("respawn", "frames 140"));
            Assert.Contains("center: You feel something burning inside you.", session.Run("frames 20"));
            session.Run("frames 300");
            Assert.Equal(1, HostSession.Count(session.Output, "You feel something burning inside you."));

            // Once awakened, further deaths roll nothing: a Misting keeps its type and a Mistborn
            // stays Mistborn.
            session.Run("hit blunt 150", "frames 1");
            Assert.Equal(type, session.CharacterData("allomancer_type"));

            session.Run(HostSession.Mistborn, "respawn", "frames 1", "hit blunt 150", "frames 1");
            Assert.Equal("Mistborn", session.CharacterData("allomancer_type"));

            using HostSession never = new HostSession("[Progression]\nMisting chance on death = 0\n");
            never.Run("frames 1", "hit blunt 150", "frames 1");
            Assert.Equal("Unawakened", never.CharacterData("allomancer_type"));
        }

        [Fact]
        public void LerasiumBeadKillsAndRaisesTheCharacterAsMistborn()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Data("allomancer_type", "TinMisting"), "frames 1", "give MetalboundLerasiumNugget 2");
            string used = session.Run("use MetalboundLerasiumNugget");
            Assert.Contains("center: Lerasium burns through your body...", used);
            Assert.Contains("Player died", used);
            // The HUD after respawn must list the new type with Iron and Steel burning.
            Assert.Contains("\"Mistborn     IRON ON     STEEL ON", session.Run("respawn", "hold LeftAlt", "frames 140", "hud"));
            Assert.Equal("Mistborn", session.CharacterData("allomancer_type"));
            Assert.Contains("center: You feel your whole body burn with power!", session.Run("frames 20"));

            session.Run("give MetalboundLerasiumNugget");
            // A Mistborn is refused, and the bead must remain in the inventory.
            Assert.Contains("center: You are already Mistborn.", session.Run("use MetalboundLerasiumNugget"));
            Assert.Contains("item Lerasium Bead x1", session.Run("state"));
        }

        [Fact]
        public void NewTreasureChestsGetALerasiumBeadByChanceButBarrelsNever()
        {
            using HostSession session = new HostSession("[Progression]\nLerasium chest chance = 1\n");
            string spawned = session.Run("frames 1", "spawn TreasureChest 0 0 5", "spawn Barrel 0 0 6", "state");
            Assert.Contains("[Info: Metalbound] Added a Lerasium Bead to TreasureChest(Clone).", spawned);
            Assert.Contains("holds $item_coins x3, $item_honey x1, Lerasium Bead x1", spawned);
            // The barrel's contents must come out without a bead even with the chance at 1.
            Assert.Contains("holds $item_honey x1, $item_coal x1 with", spawned);

            using HostSession never = new HostSession("[Progression]\nLerasium chest chance = 0\n");
            Assert.Contains("holds $item_coins x3, $item_honey x1 with", never.Run("frames 1", "spawn TreasureChest 0 0 5", "state"));
        }
    }
}
