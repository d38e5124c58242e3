/*
 * Wraps one GameHost run for tests: it moves the process into a new temporary directory,
 * optionally writes the config file, sends Console output into a buffer, and then feeds the host
 * text commands. Run returns only what those commands printed, and the helpers pull player
 * position, character data and reserves out of the printed state with regular expressions. Because
 * the working directory and Console.Out are process-wide, sessions cannot run side by side, which
 * is why test parallelization is turned off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Metalbound.Tests
{
    /// <summary>One game session started the way the user starts it, in a new working directory, with all it prints captured.</summary>
    public sealed class HostSession : IDisposable
    {
        public const string Guid = Plugin.PluginGuid;
        public static readonly string Mistborn = Data("allomancer_type", "Mistborn");
        /// <summary>
        /// These are the coordinates handed to the mouse command to place the wheel selector on
        /// each option.
        /// </summary>
        private static readonly Dictionary<string, string> WheelMouse = new Dictionary<string, string>
        {
            ["Iron"] = "-9.5 3.083", ["Steel"] = "9.5 3.083", ["Pewter"] = "5.833 -8.083", ["Tin"] = "0 10", ["Copper"] = "-5.833 -8.083",
            ["Coin"] = "-7.2 -14.25", ["BronzeNail"] = "0 -14.25", ["IronNail"] = "7.2 -14.25"
        };
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Kept so Dispose can give Console its writer back.
        /// </summary>
        private readonly TextWriter console = System.Console.Out;
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string directory = Directory.CreateTempSubdirectory("metalbound").FullName;
        private GameHost host;

        /// <summary>The config text, when given, is the settings file's content before the first start.</summary>
        public HostSession(string? config = null)
        {
            // The directory must change before the config is written and the host is created, so
            // both the relative config path and the host's files land in the temporary directory.
            Environment.CurrentDirectory = directory;
            if (config != null)
            {
                Directory.CreateDirectory("config");
                File.WriteAllText(ConfigPath, config);
            }
            System.Console.SetOut(output);
            host = new GameHost();
        }

        public static string ConfigPath => Path.Combine("config", Guid + ".cfg");
        public string Output => output.ToString();

        public static string Data(string key, string value) => "data " + Guid + "." + key + " " + value;

        /// <summary>The commands to open the wheel, move the selector onto an option, click it and close the wheel.</summary>
        public static string[] Wheel(string option, string button = "Mouse0") => new[] { "hold Q", "frames 1", "mouse " + WheelMouse[option], "frames 1", "press " + button, "frames 1", "release Q", "frames 1" };

        public string Run(params string[] commands)
        {
            // Only text written after this point is returned; for example, with 500 characters
            // already captured, the result starts at character 500.
            int start = output.GetStringBuilder().Length;
            foreach (string command in commands)
            {
                host.Execute(command);
            }
            return output.GetStringBuilder().ToString(start, output.GetStringBuilder().Length - start);
        }

        public string Run(IEnumerable<string> commands) => Run(commands.ToArray());

        /// <summary>Unloads everything and starts the game again in the same working directory.</summary>
        public void Restart()
        {
            host.Dispose();
            host = new GameHost();
        }

        /// <summary>
        /// The state line reads "data &lt;guid&gt;.&lt;key&gt; = value". Since . does not match a
        /// newline, the capture stops at the end of that line.
        /// </summary>
        public string CharacterData(string key) => Match(Run("state"), "data " + Regex.Escape(Guid + "." + key) + " = (.*)")[0];
        public float Reserve(string metal) => float.Parse(CharacterData("reserve." + metal), CultureInfo.InvariantCulture);

        /// <summary>The player's position and velocity: x, y, z, vx, vy, vz.</summary>
        public float[] Player() => Numbers(Run("state"), @"player at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) velocity \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");

        public static string[] Match(string text, string pattern)
        {
            System.Text.RegularExpressions.Match match = Regex.Match(text, pattern);
            // A missing match fails the test and shows the whole text searched.
            Xunit.Assert.True(match.Success, "no match for " + pattern + " in:\n" + text);
            return match.Groups.Cast<Group>().Skip(1).Select(group => group.Value).ToArray();
        }

        public static float[] Numbers(string text, string pattern) => Match(text, pattern).Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// The part is escaped so it counts as literal text, and matches do not overlap.
        /// </summary>
        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        public void Dispose()
        {
            // The host is disposed while output is still captured. The working directory is moved
            // back before the temporary one is deleted with all its contents.
            host.Dispose();
            System.Console.SetOut(console);
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }
    }
}
