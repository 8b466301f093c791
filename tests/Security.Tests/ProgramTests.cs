/*
 * Runs the ImportSettings and RennenoTokenGenerator console programs under Mono, through
 * MachineState.Run, and checks their output and the registry values they leave. WriteSettings
 * makes the plain XML input in the working folder. Several tests export the settings, delete them
 * and import them again, so that what is read back can only have come from the file.
 */
using System.IO;
using EvlaBex;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The console programs, run under Mono as a user runs them.
    /// </summary>
    public class ProgramTests : MachineState
    {
        private const string Import = "ImportSettings.exe";

        /// <summary>
        /// The values are inserted into the XML as they are, so they must not contain XML markup
        /// characters.
        /// </summary>
        private void WriteSettings(string name, string ip, string secret)
        {
            File.WriteAllText(PathOf(name),
                "<PINsafeLoginConfig xmlns=\"http://schema.cydalix.com/login\">" +
                $"<RennenoIP>{ip}</RennenoIP><RennenoSecret>{secret}</RennenoSecret></PINsafeLoginConfig>");
        }

        [Fact]
        public void ImportSettingsWithoutFileShowsUsageAndMissingFileIsReported()
        {
            Assert.Contains("Usage:", Run(Import, ""));
            Assert.Contains("The file \"nosuch.xml\" does not exist.", Run(Import, "", "-i", "nosuch.xml"));
        }

        [Fact]
        public void ImportSettingsImportsPlainXmlAndExportsIt()
        {
            WriteSettings("settings.xml", "sentry.example.test", "s3cret");

            Run(Import, "", "-i", "settings.xml");
            // The IP is stored as plain text, but the secret is kept only in encrypted form. The
            // export writes the decrypted secret back out.
            Assert.Equal("sentry.example.test", SettingsValue("RennenoIP"));
            Assert.Null(SettingsValue("RennenoSecret"));
            string encrypted = (string)SettingsValue(LoginSettings.RENNENO_SECRET_ENC);
            Assert.False(string.IsNullOrEmpty(encrypted));
            Assert.DoesNotContain("s3cret", encrypted);

            Run(Import, "", "-x", "out.xml");
            string exported = File.ReadAllText(PathOf("out.xml"));
            Assert.Contains("<RennenoIP>sentry.example.test</RennenoIP>", exported);
            Assert.Contains("<RennenoSecret>s3cret</RennenoSecret>", exported);
        }

        [Fact]
        public void ImportSettingsEncryptsWithGivenPasswordAndRefusesAWrongOne()
        {
            WriteSettings("settings.xml", "sentry.example.test", "s3cret");
            // The file name is given here without -i.
            Run(Import, "", "settings.xml");
            Run(Import, "", "-x", "settings.enc", "PASSWORD");
            Assert.DoesNotContain("sentry.example.test", File.ReadAllText(PathOf("settings.enc")));
            // The settings are deleted so that IP values left over from earlier steps cannot hide
            // a failed import.
            LoginSettings.DeleteSettings();

            // With the wrong password the import reports an error and does not store the IP.
            Assert.Contains("Error decrypting settings", Run(Import, "", "-i", "settings.enc", "WRONG"));
            Assert.NotEqual("sentry.example.test", SettingsValue("RennenoIP"));

            Run(Import, "", "-i", "settings.enc", "PASSWORD");
            Assert.Equal("sentry.example.test", SettingsValue("RennenoIP"));
        }

        [Fact]
        public void ImportSettingsUsesTheDefaultPasswordWithD()
        {
            WriteSettings("settings.xml", "sentry.example.test", "s3cret");
            Run(Import, "", "settings.xml");
            // With -d, export and import both use the default password, so no password is given on
            // the command line.
            Run(Import, "", "-x", "-d", "default.enc");
            LoginSettings.DeleteSettings();

            Run(Import, "", "-i", "-d", "default.enc");
            Assert.Equal("sentry.example.test", SettingsValue("RennenoIP"));
        }

        [Fact]
        public void TokenGeneratorPrintsTheMd5OfTheWordOrRefusesAnEmptyLine()
        {
            const string Generator = "RennenoTokenGenerator.exe";
            // "hello" must give this fixed token, and an empty line gives no token.
            Assert.Contains("Renneno Token: 5d41402abc4b2a76b9719d911017c592", Run(Generator, "hello\n"));
            Assert.Contains("TOKEN NOT CREATED", Run(Generator, "\n"));
        }
    }
}
