/*
 * Checks loading: the config file receives default settings, every listed game method carries the
 * plug-in's Harmony patch, and an edited config is read after a restart. ReserveTests also uses
 * the static helpers here, calling AnyPatched after unloading.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Metalbound.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Game methods the plug-in is expected to patch, each given by its declaring type and
        /// method name.
        /// </summary>
        private static readonly (System.Type type, string name)[] PatchedMethods =
        {
            (typeof(Player), "PlayerAttackInput"), (typeof(Character), "UpdateGroundContact"), (typeof(Character), "Damage"),
            (typeof(Player), "ConsumeItem"), (typeof(Player), "OnDeath"), (typeof(Container), "AddDefaultItems"),
            (typeof(Player), "GetRunSpeedFactor"), (typeof(Player), "GetJogSpeedFactor"), (typeof(Player), "GetStealthFactor"),
            (typeof(Player), "UseStamina"), (typeof(Player), "GetMaxCarryWeight"), (typeof(Character), "Jump")
        };

        public static bool IsPatchedByPlugin(System.Type type, string name)
        {
            // DeclaredOnly matches only methods declared on that exact type, so each entry must
            // name the type that declares the method.
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)!;
            Patches? info = Harmony.GetPatchInfo(method);
            // Harmony reports patches from every owner; only the plug-in's Guid among the owners
            // counts here.
            return info != null && info.Owners.Contains(HostSession.Guid);
        }

        public static bool AnyPatched() => System.Array.Exists(PatchedMethods, method => IsPatchedByPlugin(method.type, method.name));
        public static bool AllPatched() => System.Array.TrueForAll(PatchedMethods, method => IsPatchedByPlugin(method.type, method.name));

        [Fact]
        public void LoadBindsSettingsAppliesPatchesAndReadsEditedConfigClamped()
        {
            using HostSession session = new HostSession();
            Assert.Contains("[Info: Metalbound] Metalbound 0.20.4 loaded", session.Output);
            string config = File.ReadAllText(HostSession.ConfigPath);
            Assert.Contains("Allomancy mode = LeftAlt", config);
            Assert.Contains("Target range = 40", config);
            Assert.True(AllPatched());

            // With the range edited to 500 and the session restarted, the gate at z 95 becomes a
            // target and the one at z 120 does not, so the value in force exceeds the default 40
            // but stays well below 500.
            File.WriteAllText(HostSession.ConfigPath, config.Replace("Target range = 40", "Target range = 500"));
            session.Restart();
            string state = session.Run(HostSession.Mistborn, "spawn piece_gate 0 1 95", "spawn piece_gate 0 1 120", "hold LeftAlt", "frames 1", "state");
            Assert.Contains("-> (0.00, 1.00, 95.00)", state);
            Assert.DoesNotContain("-> (0.00, 1.00, 120.00)", state);
        }

        [Fact]
        public void EditedShortcutsNumbersAndFlagsAreReadFromTheConfigFile()
        {
            using HostSession session = new HostSession("[Controls]\nThrow coin = G + LeftShift\n[Visuals]\nEnable movement wind = false\n[Targeting]\nMaximum visible lines = 1\n");
            session.Run(HostSession.Mistborn, "give Coins 3", "spawn piece_gate 0 1 8", "spawn piece_gate 4 1 8", "spawn piece_gate -4 1 8", "spawn piece_gate 8 1 8");
            // G alone throws nothing; G with LeftShift held spends one coin.
            Assert.Contains("item $item_coins x3", session.Run("press G", "frames 1", "state"));
            Assert.Contains("item $item_coins x2", session.Run("hold LeftShift", "press G", "frames 1", "release LeftShift", "state"));

            string state = session.Run("hold LeftAlt", "hold Mouse1", "frames 10", "state");
            Assert.Equal(2, HostSession.Count(state, "line Metalbound"));
            Assert.Contains("wind particles 0", state);
        }
    }
}
