/*
 * Checks that metal reserves live in per-character data and that an older single reserve key is
 * converted. Also checks that unloading keeps the reserves but removes every patch and plug-in
 * object.
 */
using Xunit;

namespace Metalbound.Tests
{
    /// <summary>Reserves kept per character, unloading, the plug-in's items, the refill key and using items.</summary>
    public class ReserveTests
    {
        [Fact]
        public void ReservesAreKeptPerCharacterAndMigratedFromTheOldKey()
        {
            using HostSession session = new HostSession();
            session.Run("frames 1");
            // A new character is Unawakened, with every reserve full at 120.
            Assert.Equal("Unawakened", session.CharacterData("allomancer_type"));
            foreach (string metal in new[] { "iron", "steel", "pewter", "tin", "copper" })
            {
                Assert.Equal(120f, session.Reserve(metal));
            }

            using HostSession old = new HostSession();
            // A single old reserve of 55 makes the character Mistborn and copies 55 into all five
            // metals.
            old.Run(HostSession.Data("reserve", "55"), "frames 1");
            Assert.Equal("Mistborn", old.CharacterData("allomancer_type"));
            foreach (string metal in new[] { "iron", "steel", "pewter", "tin", "copper" })
            {
                Assert.Equal(55f, old.Reserve(metal));
            }

            old.Run(HostSession.Data("reserve.iron", "30"), "respawn", "frames 1");
            Assert.Equal(30f, old.Reserve("iron"));
            Assert.Equal(55f, old.Reserve("steel"));

            // Sixty frames in allomancy mode cost Iron 0.125; the 40 frames after release give the
            // value time to be saved before the respawn reads it.
            old.Run("hold LeftAlt", "frames 60", "release LeftAlt", "frames 40", "respawn", "frames 1");
            Assert.Equal(30f - 0.125f, old.Reserve("iron"), 0.01f);
        }

        [Fact]
        public void UnloadKeepsTheReservesRemovesEveryPatchAndThePluginsObjects()
        {
            using HostSession session = new HostSession();
            session.Run(HostSession.Mistborn, "spawn piece_gate 0 1 8", "frames 1");
            session.Run(HostSession.Wheel("Tin"));
            string before = session.Run("hold LeftAlt", "hold Mouse1", "frames 10", "state");
            Assert.Contains("MetalboundTinVision", before);
            Assert.Contains("object MetalboundMovementWind", before);

            string after = session.Run("unload", "state");
            Assert.False(LoadTests.AnyPatched());
            // Reserve spent during the ten burning frames is still spent after unloading.
            Assert.True(session.Reserve("iron") < 119.3f);
            Assert.DoesNotContain("Metalbound", after);
            // After unloading, the Mouse0 held in allomancy mode has started no attack, and a
            // fresh press starts one, since attacks are no longer held back.
            Assert.Contains("attacks started 0", after);
            Assert.Contains("attacks started 1", session.Run("release Mouse1", "press Mouse0", "frames 1", "state"));
        }
    }
}
