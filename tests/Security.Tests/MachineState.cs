/*
 * Sets up and tears down the machine-wide state that the test classes derived from it share. The
 * constructor notes which login registry keys and which files under the shared application-data
 * folders already exist, deletes the settings and makes a fresh working folder. Dispose then
 * removes only what the test added and deletes the folder. Run starts a built program under Mono
 * in that folder, and SettingsValue reads values from the registry. Because every test touches the
 * same registry and data folders, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Starts a test on a machine with no settings, in a fresh working folder. Dispose removes the
    /// settings, the registry keys and the data files that the test made, and the folder.
    /// </summary>
    public class MachineState : IDisposable
    {
        /// <summary>
        /// Registry keys that may be created during a test. Only those that are missing at
        /// construction are deleted afterwards, so keys already on the machine are kept.
        /// </summary>
        private static readonly string[] Keys = { LoginSettings.SAVED_KEY, LoginSettings.WINDOWS_LOGON_KEY };

        /// <summary>
        /// Data folders under the common application-data folder. Only entries found beneath them
        /// that were not there at construction are deleted.
        /// </summary>
        private static readonly string[] DataRoots =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + LoginSettings.RENNENO_KEY,
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Renneno Secure"
        };

        /// <summary>
        /// Keys from Keys that did not exist when the test started.
        /// </summary>
        private readonly List<string> madeKeys;
        /// <summary>
        /// Each path that existed under DataRoots at construction, including the roots themselves.
        /// </summary>
        private readonly HashSet<string> dataEntries;

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
        /// name.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "security-" + Guid.NewGuid().ToString("N"));

        public MachineState()
        {
            // The snapshots are taken before DeleteSettings runs, so they record the machine as it
            // was found.
            madeKeys = Keys.Where(k => !KeyExists(k)).ToList();
            dataEntries = new HashSet<string>(DataRoots.SelectMany(Entries));
            LoginSettings.DeleteSettings();
            Directory.CreateDirectory(Folder);
        }

        public string PathOf(string name) => Path.Combine(Folder, name);

        /// <summary>
        /// Runs a program of the build under Mono, in the working folder, as a user would.
        /// </summary>
        public string Run(string program, string input, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
            // Each argument is wrapped in double quotes so that paths containing spaces reach the
            // program as a single argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            // Mono's IO mapping lets Windows-style paths in the program resolve on other file
            // systems.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input gives end-of-file to a program that reads until input
                // ends, so it cannot wait forever.
                process.StandardInput.Close();
                // All output is read before WaitForExit, so a full output pipe cannot block the
                // child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Returns null when the Winlogon key or the named value is missing.
        /// </summary>
        public static object SettingsValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LoginSettings.WINLOGON_KEY))
            {
                return key?.GetValue(name);
            }
        }

        public void Dispose()
        {
            // For example, with key "SOFTWARE\A\B" the loop deletes B, then deletes "SOFTWARE\A"
            // only if it is now empty, and then stops, because "SOFTWARE" has no backslash.
            foreach (string key in madeKeys)
            {
                // The key goes, then each parent that it leaves empty, up to SOFTWARE.
                for (string name = key; name.Contains("\\") && (name == key || IsEmpty(name)); name = name.Substring(0, name.LastIndexOf('\\')))
                {
                    // Passing false means a key that is already gone causes no exception.
                    Registry.LocalMachine.DeleteSubKeyTree(name, false);
                }
            }
            LoginSettings.DeleteSettings();
            // Sorting the longest paths first removes children before their parents. The existence
            // checks skip entries that were already removed with a deleted folder.
            foreach (string entry in DataRoots.SelectMany(Entries).Where(e => !dataEntries.Contains(e)).OrderByDescending(e => e.Length))
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else if (File.Exists(entry))
                {
                    File.Delete(entry);
                }
            }
            Directory.Delete(Folder, true);
        }

        private static bool KeyExists(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(name))
            {
                return key != null;
            }
        }

        private static bool IsEmpty(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(name))
            {
                // A missing key does not count as empty, so the parent walk in Dispose stops
                // there.
                return key != null && key.ValueCount == 0 && key.SubKeyCount == 0;
            }
        }

        private static IEnumerable<string> Entries(string root)
        {
            // The root itself is included, so a root created by the test is also recorded and
            // later deleted. A missing root gives no entries.
            return Directory.Exists(root)
                ? new[] { root }.Concat(Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
                : Enumerable.Empty<string>();
        }
    }
}
