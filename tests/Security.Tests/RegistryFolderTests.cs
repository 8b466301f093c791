/*
 * Checks that RegistryFolder round-trips registry values under the Winlogon key and opens user and
 * classes keys. The first test writes through one folder, disposes it, and reads through a second
 * folder. The last test opens keys without creating them, removes any key that does appear, and
 * only then asserts, so that a failing assertion cannot leave keys behind.
 */
using System.Collections.Generic;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class RegistryFolderTests : MachineState
    {
        private const string Key = LoginSettings.WINLOGON_KEY + "\\RegistryFolderTests";

        [Fact]
        public void WriteAllValuesThenReadAllValuesKeepsEachKind()
        {
            using (RegistryFolder folder = RegistryFolder.FolderFromLocalMachine(Key))
            {
                // One value of each kind: bool, int, string and string array.
                folder.WriteAllValues(new Dictionary<string, object>
                {
                    ["flag"] = true, ["count"] = 7, ["name"] = "text", ["users"] = new[] { "alice", "bob" }
                });
            }

            using (RegistryFolder folder = RegistryFolder.FolderFromLocalMachine(Key, false, false))
            {
                Dictionary<string, object> values = folder.ReadAllValues();
                // The flag is checked through GetBool rather than the dictionary.
                Assert.True(folder.GetBool("flag", false));
                Assert.Equal(7, values["count"]);
                Assert.Equal("text", values["name"]);
                Assert.Equal(new[] { "alice", "bob" }, values["users"]);
            }
        }

        [Fact]
        public void GetStringArraySplitsAPlainString()
        {
            using (RegistryFolder folder = RegistryFolder.FolderFromLocalMachine(Key))
            {
                // A plain string value is split at "?+" when it is read as an array.
                folder.SetString("users", "alice?+bob");

                Assert.Equal(new[] { "alice", "bob" }, folder.GetStringArray("users"));
            }
        }

        [Fact]
        public void AMissingUserOrClassKeyAskedForWithoutCreateStaysMissing()
        {
            const string Missing = "RegistryFolderTestsMissing";
            bool user, classes;
            using (RegistryFolder folder = RegistryFolder.FolderFromUser(Missing, create: false))
            {
                user = folder.Valid;
            }
            using (RegistryFolder folder = RegistryFolder.FolderFromClasses(Missing, create: false))
            {
                classes = folder.Valid;
            }
            // Passing false means no exception is thrown when the key was correctly never created.
            Registry.CurrentUser.DeleteSubKey(Missing, false);
            Registry.ClassesRoot.DeleteSubKey(Missing, false);

            Assert.False(user);
            Assert.False(classes);
        }
    }
}
