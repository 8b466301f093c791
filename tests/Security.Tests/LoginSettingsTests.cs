/*
 * xUnit tests of the LoginSettings rules that the other programs rely on. They cover saving and
 * reading back, plain and encrypted export and import, merging updates from a file, imported
 * values that are dropped or left empty, deleting the registry key, reading the saved encrypted
 * settings, and the logger level taken from saved settings. Each test takes its objects from
 * CustomInstance and puts its files at PathOf locations.
 */
using System;
using System.IO;
using System.Linq;
using EvlaBex;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The rules of LoginSettings that the programs rest on.
    /// </summary>
    public class LoginSettingsTests : MachineState
    {
        private const string Ip = "sentry.example.test";

        /// <summary>
        /// Wraps the given elements in the settings root element and its namespace, so a test can
        /// write a file that holds only the elements it needs.
        /// </summary>
        private void WriteSettings(string body)
        {
            File.WriteAllText(PathOf("settings.xml"), "<PINsafeLoginConfig xmlns=\"http://schema.cydalix.com/login\">" + body + "</PINsafeLoginConfig>");
        }

        [Fact]
        public void SavedSettingsReadBackInAFreshInstance()
        {
            LoginSettings settings = LoginSettings.CustomInstance;
            settings.RennenoIP = Ip;
            settings.HttpTimeout = 25;
            settings.RemoteOnly = true;
            settings.SetTrustedUsers(new[] { "alice", "bob" });
            settings.ScreenSaverDelay = 30;
            settings.CacheSecret = "cache-secret";

            // This save is the only write before the second CustomInstance read, so every
            // assertion below checks a value that came back from stored settings.
            settings.Save();

            LoginSettings fresh = LoginSettings.CustomInstance;
            Assert.Equal(Ip, fresh.RennenoIP);
            Assert.Equal(25, fresh.HttpTimeout);
            Assert.True(fresh.RemoteOnly);
            // The trusted users come back in the order they were set.
            Assert.Equal(new[] { "alice", "bob" }, fresh.TrustedUsers);
            Assert.Equal(30, fresh.ScreenSaverDelay);
            Assert.Equal("cache-secret", fresh.CacheSecret);
        }

        [Fact]
        public void ExportedFilesLoadIntoFreshSettingsAndAWrongPasswordThrows()
        {
            LoginSettings settings = LoginSettings.CustomInstance;
            settings.RennenoIP = Ip;
            settings.RennenoSecret = "s3cret";
            settings.SetTrustedUsers(new[] { "alice" });
            settings.SaveToFile(PathOf("settings.xml"));
            // Both files come from the same object, so they hold the same values; "PASSWORD" is
            // used both to encrypt and to decrypt.
            settings.SaveToFileEncrypted(PathOf("settings.enc"), "PASSWORD");

            LoginSettings plain = LoginSettings.CustomInstance;
            plain.LoadFromFile(PathOf("settings.xml"));
            LoginSettings encrypted = LoginSettings.CustomInstance;
            encrypted.LoadFromFileEncrypted(PathOf("settings.enc"), "PASSWORD");

            foreach (LoginSettings loaded in new[] { plain, encrypted })
            {
                Assert.Equal(Ip, loaded.RennenoIP);
                Assert.Equal("s3cret", loaded.RennenoSecret);
                Assert.Equal(new[] { "alice" }, loaded.TrustedUsers);
            }
            // Decrypting with "WRONG" must throw; ThrowsAny accepts any exception type, so the
            // exact type is not fixed.
            Assert.ThrowsAny<Exception>(() => LoginSettings.CustomInstance.LoadFromFileEncrypted(PathOf("settings.enc"), "WRONG"));
        }

        [Fact]
        public void UpdateFromFileKeepsPresentValuesUnlessOverwriteAndMergesTrustedUsersLowerCased()
        {
            LoginSettings settings = LoginSettings.CustomInstance;
            settings.RennenoIP = Ip;
            settings.RennenoPort = "8443";
            settings.SetTrustedUsers(new[] { "alice" });
            WriteSettings("<RennenoIP>other.example.test</RennenoIP><RennenoPort overwrite=\"true\">9443</RennenoPort>" +
                "<RennenoContext>login</RennenoContext><TrustedUsers>Bob+?,alice</TrustedUsers>");

            // Traced through the file: RennenoIP is already set and has no overwrite attribute, so
            // it keeps its old value. RennenoPort has overwrite="true", so 8443 becomes 9443.
            // RennenoContext was unset, so it takes "login". The users merge lower-cased, with
            // "Bob+?" ending as "bob" and the duplicate entry dropped.
            settings.UpdateFromFile(PathOf("settings.xml"));

            Assert.Equal(Ip, settings.RennenoIP);
            Assert.Equal("9443", settings.RennenoPort);
            Assert.Equal("login", settings.RennenoContext);
            Assert.Equal(new[] { "alice", "bob" }, settings.TrustedUsers);
        }

        [Fact]
        public void UpdateFromFileThatOverwritesTheEncryptedSecretGivesTheNewSecret()
        {
            LoginSettings settings = LoginSettings.CustomInstance;
            settings.RennenoSecret = "old-secret";
            // The new secret is encrypted with the same Crypto call and online key that the
            // settings use for the secret, so the overwriting element can be decrypted.
            string encrypted = new Crypto().EncryptStringWithKey("new-secret", Crypto.OnlineEncryptionKey);
            WriteSettings($"<RennenoSecretEncrypted overwrite=\"true\">{encrypted}</RennenoSecretEncrypted>");

            settings.UpdateFromFile(PathOf("settings.xml"));

            Assert.Equal("new-secret", settings.RennenoSecret);
        }

        [Fact]
        public void ImportedDirectAccessModeThatIsNoModeIsDropped()
        {
            LoginSettings settings = LoginSettings.CustomInstance;
            settings.DirectAccess = LoginSettings.DirectAccessMode.AtInterval;
            // "Sometimes" names no DirectAccessMode, so the load replaces the AtInterval set above
            // with Never rather than keeping it.
            WriteSettings("<DirectAccessMode>Sometimes</DirectAccessMode>");

            settings.LoadFromFile(PathOf("settings.xml"));

            Assert.Equal(LoginSettings.DirectAccessMode.Never, settings.DirectAccess);
        }

        [Fact]
        public void DeleteSettingsRemovesTheKey()
        {
            // Saving first ensures the key exists, so the Null check after the delete proves the
            // deletion.
            LoginSettings.CustomInstance.Save();
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(LoginSettings.WINLOGON_KEY));

            LoginSettings.DeleteSettings();

            Assert.Null(Registry.LocalMachine.OpenSubKey(LoginSettings.WINLOGON_KEY));
        }

        [Fact]
        public void SavedEncryptedSettingsGiveTheSecretAndOnlineId()
        {
            // The values under SAVED_KEY are written unencrypted, and GetSavedEncryptedSettings
            // must copy them into RennenoSecret and OnlineId.
            using (RegistryKey saved = Registry.LocalMachine.CreateSubKey(LoginSettings.SAVED_KEY))
            {
                saved.SetValue("RennenoSecret", "saved-secret");
                saved.SetValue("OnlineID", "{SAVED-ID}");
            }
            LoginSettings settings = LoginSettings.CustomInstance;

            settings.GetSavedEncryptedSettings();

            Assert.Equal("saved-secret", settings.RennenoSecret);
            Assert.Equal("{SAVED-ID}", settings.OnlineId);
        }

        [Theory]
        [InlineData("not base64!")]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gISIjJCUmJygpKissLS4v")]
        public void ImportedEncryptedSecretThatDoesNotDecryptLeavesTheSecretEmpty(string encrypted)
        {
            // Both inputs must leave the secret and EncryptedSecret empty rather than fail the
            // load: the first is not base64, and the second is base64 that does not decrypt under
            // the online key.
            WriteSettings($"<RennenoSecretEncrypted>{encrypted}</RennenoSecretEncrypted>");
            LoginSettings settings = LoginSettings.CustomInstance;

            settings.LoadFromFile(PathOf("settings.xml"));

            Assert.Equal("", settings.RennenoSecret);
            Assert.Equal("", settings.EncryptedSecret);
        }

        [Theory]
        [InlineData("3", true)]
        [InlineData("1", false)]
        public void LoggerFromSavedLevelWritesDebugLinesOnlyAtDebug(string level, bool written)
        {
            LoginSettings settings = LoginSettings.CustomInstance;
            settings.LoggingLevel = level;
            // Level "3" is Debug, which lets Debug lines through; level "1" is Error, which drops
            // them.
            settings.Save();
            // This read builds the logger from the saved level; the next one logs through it.
            _ = LoginSettings.CustomInstance;
            // Deleting the log folder ensures that any Debug line found below was written by the
            // next read alone.
            if (Directory.Exists(LoginSettings.LoggingLocation))
            {
                Directory.Delete(LoginSettings.LoggingLocation, true);
            }

            _ = LoginSettings.CustomInstance;

            // When nothing was logged the folder may not exist, so Exists is checked before
            // listing its files.
            bool debug = Directory.Exists(LoginSettings.LoggingLocation) &&
                Directory.GetFiles(LoginSettings.LoggingLocation).SelectMany(File.ReadAllLines).Any(l => l.Contains("Debug Refresh: Interpreting settings"));
            Assert.Equal(written, debug);
        }
    }
}
