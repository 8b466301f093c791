using System.IO;
using System.Linq;
using EvlaBex;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The rules of LoginSettings that the programs rest on.
    /// </summary>
    public class LoginSettingsTests : MachineState
    {
        [Theory]
        [InlineData("not base64!")]
        [InlineData("AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8gISIjJCUmJygpKissLS4v")]
        public void ImportedEncryptedSecretThatDoesNotDecryptLeavesTheSecretEmpty(string encrypted)
        {
            File.WriteAllText(PathOf("settings.xml"),
                "<PINsafeLoginConfig xmlns=\"http://schema.cydalix.com/login\">" +
                $"<RennenoSecretEncrypted>{encrypted}</RennenoSecretEncrypted></PINsafeLoginConfig>");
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
            settings.Save();
            // This read builds the logger from the saved level; the next one logs through it.
            _ = LoginSettings.CustomInstance;
            if (Directory.Exists(LoginSettings.LoggingLocation))
            {
                Directory.Delete(LoginSettings.LoggingLocation, true);
            }

            _ = LoginSettings.CustomInstance;

            bool debug = Directory.Exists(LoginSettings.LoggingLocation) &&
                Directory.GetFiles(LoginSettings.LoggingLocation).SelectMany(File.ReadAllLines).Any(l => l.Contains("Debug Refresh: Interpreting settings"));
            Assert.Equal(written, debug);
        }
    }
}
