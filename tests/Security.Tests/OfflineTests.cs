/*
 * Tests the offline one-time-code login, the password cache and the example console program
 * against known codes. Enrol stores TOTP settings for a user, with a time step so long that the
 * time-based count barely moves. It picks a sequence number that makes the current event number
 * equal a chosen counter, so that Vectors[i] is the code for counter i. Each test relies on
 * MachineState to start with no stored settings and to clean up afterwards.
 */
using System;
using System.IO;
using EvlaBex;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The offline jobs. The codes are RFC 4226's published test vectors for its seed: a long time
    /// step and a sequence number make the event number land on the vector's counter.
    /// </summary>
    public class OfflineTests : MachineState
    {
        private const string Seed = "3132333435363738393031323334353637383930";
        /// <summary>
        /// Vectors[i] is the expected six-digit code for counter i.
        /// </summary>
        private static readonly string[] Vectors =
            { "755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489" };

        /// <summary>
        /// In milliseconds, this divides to 2,147,483 seconds per step, so the time-based count
        /// rarely changes while a test runs.
        /// </summary>
        private const int TimeStep = int.MaxValue;

        /// <summary>
        /// The sequence number at which the event number of now is counter.
        /// </summary>
        private static int SequenceFor(int counter) =>
            counter - (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (TimeStep / 1000));

        /// <summary>
        /// The authenticator is fetched only after Store, so it works from the settings just saved.
        /// An error window of 1 lets counters 4 and 6 pass next to 5.
        /// </summary>
        private static OfflineOathAuthenticator Enrol(string user, int counter)
        {
            OfflineOathSettings oath = OfflineOathSettings.GetOfflineOathForUser(user);
            oath.Seed = Seed;
            oath.SequenceNumber = SequenceFor(counter);
            oath.OathType = "TOTP";
            oath.TimeStep = TimeStep;
            oath.ErrorWindow = 1;
            oath.OtpLength = 6;
            oath.Store();
            return OfflineOathAuthenticator.GetOfflineOathForUser(user);
        }

        [Fact]
        public void ExampleEnrolsThenLogsOnOffline()
        {
            // The sequence number is computed when the file is written, so the codes hold only
            // while the time count stays the same.
            File.WriteAllText(PathOf("oath.xml"),
                $"<oath><seed>{Seed}</seed><sequenceNumber>{SequenceFor(5)}</sequenceNumber><oathType>TOTP</oathType>" +
                $"<timeStep>{TimeStep}</timeStep><errorWindow>1</errorWindow><otpLength>6</otpLength></oath>");
            const string Example = "OfflineLogon.exe";

            // A logon with no user or code only prints the usage text.
            Assert.Contains("Usage:", Run(Example, "", "logon"));
            Run(Example, "", "enrol", "carol", "oath.xml", "Pa55word");

            Assert.Contains("accepted, password: Pa55word", Run(Example, "", "logon", "carol", Vectors[5]));
            // Counter 9 is outside the window around 5.
            Assert.Contains("rejected", Run(Example, "", "logon", "carol", Vectors[9]));
            // dave was never enrolled.
            Assert.Contains("dave has no offline data", Run(Example, "", "logon", "dave", Vectors[5]));
        }

        [Fact]
        public void CurrentCodeIsAcceptedOnceAndCodesInTheErrorWindowToo()
        {
            OfflineOathAuthenticator authenticator = Enrol("erin", 5);

            // Each code works once. The neighbours at 4 and 6 are inside the window, but 8 is two
            // steps beyond it.
            Assert.True(authenticator.Authenticate(Vectors[5]));
            Assert.False(authenticator.Authenticate(Vectors[5]));
            Assert.True(authenticator.Authenticate(Vectors[4]));
            Assert.False(authenticator.Authenticate(Vectors[4]));
            Assert.True(authenticator.Authenticate(Vectors[6]));
            Assert.False(authenticator.Authenticate(Vectors[6]));
            Assert.False(authenticator.Authenticate(Vectors[8]));
        }

        [Fact]
        public void RightCodeIsRefusedAfterLockoutCountFailuresThatNoAcceptedCodeReset()
        {
            // Set before enrolment so both users are enrolled with a lockout of 2. The finally
            // block puts it back to 0 even if Enrol throws.
            LoginSettings.Instance.LockoutCount = 2;
            OfflineOathAuthenticator authenticator, reset;
            try
            {
                authenticator = Enrol("frank", 5);
                reset = Enrol("ivan", 5);
            }
            finally
            {
                LoginSettings.Instance.LockoutCount = 0;
            }

            Assert.False(authenticator.Authenticate(Vectors[9]));
            Assert.False(authenticator.Authenticate(Vectors[9]));
            // After two failures in a row, even the current code is refused.
            Assert.False(authenticator.Authenticate(Vectors[5]));

            Assert.False(reset.Authenticate(Vectors[9]));
            // The accepted code resets the failure count, so ivan never reaches two failures in a
            // row and is not locked out.
            Assert.True(reset.Authenticate(Vectors[4]));
            Assert.False(reset.Authenticate(Vectors[9]));
            Assert.True(reset.Authenticate(Vectors[5]));
        }

        [Fact]
        public void SequentialCodesAreAcceptedOnlyInOrder()
        {
            OfflineOathAuthenticator authenticator = Enrol("grace", 5);

            Assert.True(authenticator.AuthenticateSequentialOTC(Vectors[5], Vectors[6]));
            // The pair must be in counter order, and a pair that has already been used is refused.
            Assert.False(authenticator.AuthenticateSequentialOTC(Vectors[6], Vectors[5]));
            Assert.False(authenticator.AuthenticateSequentialOTC(Vectors[5], Vectors[6]));
        }

        [Fact]
        public void PasswordCacheLoadsAnOlderPlainFile()
        {
            // A plain-text file is written at the exact path the library uses, so Load has to
            // accept the unencrypted form.
            File.WriteAllText(CachePath.For("\\Password", "heidi"), "plain-password");
            PasswordCache cache = PasswordCache.GetCacheForUser("heidi");

            cache.Load();

            Assert.Equal("plain-password", cache.Password);
        }

        [Fact]
        public void UsersWhoseEscapedNamesOnceMetKeepTheirOwnPasswords()
        {
            // "a_cb" is stored second, so if both users shared one file, loading "a:b" would
            // return "of a_cb".
            foreach (string user in new[] { "a:b", "a_cb" })
            {
                PasswordCache.GetCacheForUser(user).Password = "of " + user;
                PasswordCache.GetCacheForUser(user).Store();
            }
            PasswordCache cache = PasswordCache.GetCacheForUser("a:b");

            cache.Load();

            Assert.Equal("of a:b", cache.Password);
        }

        /// <summary>
        /// The library's own path of a user's cache file.
        /// </summary>
        private class CachePath : AbstractCache
        {
            private CachePath() : base("")
            {
            }

            public static string For(string folder, string user) => GetCacheFileForUser(folder, user);
        }
    }
}
