/*
 * Checks one-time codes offline against a per-user seed loaded through OfflineOathSettings,
 * computing HMAC-based codes for an event number derived from the clock. Authenticate and
 * AuthenticateSequentialOTC build candidates through GetNextOtp and GetOtpWithOffset, which share
 * CalculateEventNumber and GetOtp. Use counts each accepted code in usedOtcs, and a code is
 * rejected once it exceeds maxOathUsage. Missed codes raise failureCount, which blocks further
 * checks once it reaches lockoutCount. Both counters live only in this instance; Save stores the
 * settings object, not these counters.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace EvlaBex
{
    /// <summary>
    /// Records how many times one code has been accepted, together with the time the record was
    /// created or given.
    /// </summary>
    class OtcUse
    {
        public OtcUse(string s)
        {
            otc = s;
            Used = 0;
            Timestamp = DateTime.Now;
        }

        public OtcUse(string s, int u, DateTime t)
        {
            otc = s;
            Used = u;
            Timestamp = t;
        }

        public int Used { get; private set; }
        public void Use()
        {
            ++Used;
        }
        public DateTime Timestamp { get; private set; }

        private string otc;
    }

    public class OfflineOathAuthenticator
    {

        public static bool LocalUserExists(string username)
        {
            return OfflineOathSettings.OfflineOathExistsForUser(username);
        }

        public static OfflineOathAuthenticator GetOfflineOathForUser(string username)
        {
            if (!OfflineOathSettings.OfflineOathExistsForUser(username))
            {
                return null;
            }
            return new OfflineOathAuthenticator(username);
        }

        private OfflineOathSettings oathSettings;
        private int failureCount;
        public void Save()
        {
            if (oathSettings != null)
                oathSettings.Store();
        }

        public void Delete()
        {
            oathSettings.Delete();
        }

        /// <summary>
        /// Candidates are checked in order: the current code, then offsets -1 to -ErrorWindow, then
        /// +1 to +ErrorWindow, so ErrorWindow 10 means up to 21 computed codes. A match that Use
        /// reports as over its limit is rejected without changing failureCount; any other match
        /// resets failureCount to 0. Only a complete miss counts as a failure, and only while
        /// lockout is enabled.
        /// </summary>
        public bool Authenticate(string otc)
        {
            // Lockout applies only for a positive lockoutCount; once the count is reached, every
            // call fails without computing codes.
            if ((lockoutCount > 0) && (failureCount >= lockoutCount))
            {
                return false;
            }
            if (oathSettings == null || string.IsNullOrEmpty(oathSettings.Seed))
            {
                return false;
            }
            string nextOtp = GetNextOtp(oathSettings);

            if (otc == nextOtp)
            {
                if (Use(otc))
                {
                    return false;
                }
                failureCount = 0;
                return true;
            }
            // there's a chance that we're wrong: the user did sequential & the sync was off: looking backwards.
            for (int i = 1; i <= oathSettings.ErrorWindow; i++)
            {
                string currentOtp = GetOtpWithOffset(oathSettings, -i);
                if (otc == currentOtp)
                {
                    if (Use(otc))
                    {
                        return false;
                    }
                    failureCount = 0;
                    return true;
                }
            }

            // there's a chance that we're wrong: the user did sequential: but did it too quickly.
            for (int i = 1; i <= oathSettings.ErrorWindow; i++)
            {
                string currentOtp = GetOtpWithOffset(oathSettings, i);
                if (otc == currentOtp)
                {
                    if (Use(otc))
                    {
                        return false;
                    }
                    failureCount = 0;
                    return true;
                }
            }
            // When lockout is disabled, failureCount starts at -1 and is never increased.
            if (lockoutCount > 0)
            {
                ++failureCount;
            }
            return false;
        }
        private const Int32 SHA256_KEY_LENGTH = 32;

        /// <summary>
        /// Attempts to authenticate the OTC using the standard algorithm, cheking backwards then forwards for sequential OATH.
        /// If the server sends two OTPs: the normal OTC and a new OTC to setup the next OATH seed.
        /// 
        /// </summary>
        /// <param name="otc">normal otc</param>
        /// <param name="newotc">new OTC for next authentication</param>
        /// <returns>
        /// true if we think the normal OTC is valid.
        /// </returns>
        public bool AuthenticateSequentialOTC(string otc, string newotc)
        {
            // Builds the ordered list of offsets -ErrorWindow..-1, 0, +1..+ErrorWindow, then
            // requires newotc to equal the entry right after the first one that matches otc.
            // Example with ErrorWindow 2: the list is [-2,-1,0,+1,+2], so an otc at -1 needs a
            // newotc at 0. An otc matching the last entry (+2) has no successor and fails. A pair
            // that does not match counts one failure when lockout is enabled.
            if ((lockoutCount > 0) && (failureCount >= lockoutCount))
            {
                return false;
            }

            List<string> otpOptions = new List<string>();

            string nextOtp;

            bool correctOtpFound = false;

            // there's a chance that we're wrong: the user did sequential & the sync was off: looking backwards.
            for (int i = oathSettings.ErrorWindow; i > 0; --i)
            {
                string currentOtp = GetOtpWithOffset(oathSettings, -i);
                otpOptions.Add(currentOtp);
            }

            //add the next token which is actually the otp
            nextOtp = GetNextOtp(oathSettings);
            otpOptions.Add(nextOtp);

            // there's a chance that we're wrong: the user did sequential: but did it too quickly.
            for (int i = 1; i <= oathSettings.ErrorWindow; i++)
            {
                string currentOtp = GetOtpWithOffset(oathSettings, i);
                otpOptions.Add(currentOtp);
            }

            foreach (string option in otpOptions)
            {
                if (correctOtpFound)
                {
                    if (newotc == option)
                    {
                        // Only otc is counted against maxOathUsage; newotc is not recorded.
                        if (Use(otc))
                        {
                            return false;
                        }
                        failureCount = 0;
                        return true;
                    }

                    if (lockoutCount > 0)
                    {
                        ++failureCount;
                    }
                    return false;
                }
                else if (otc == option)
                {
                    correctOtpFound = true;
                }
            }

            if (lockoutCount > 0)
            {
                ++failureCount;
            }
            return false;
        }

        /// <summary>
        /// The username is lowercased for use as the settings key. failureCount starts at 0 with
        /// lockout enabled and at -1 otherwise. usedOtcs starts empty for each instance, so reuse
        /// limits apply only within one authenticator.
        /// </summary>
        private OfflineOathAuthenticator(string username)
        {
            this.username = username.ToLower();
            this.oathSettings = null;

            LoginSettings settings = LoginSettings.Instance;
            this.lockoutCount = settings.LockoutCount;

            if (this.lockoutCount > 0)
            {
                this.failureCount = 0;
            }
            else
            {
                this.failureCount = -1;
            }

            this.maxOathUsage = settings.MaxOathUsage;
            usedOtcs = new Dictionary<String, OtcUse>();

            // load offline data upon creation; if invalid, delete it
            if (!Load())
            {
                Delete();
            }
        }

        /// <summary>
        /// For a non-empty username this succeeds whenever OfflineOathSettings returns an object,
        /// which it does even after a failed load.
        /// </summary>
        private bool Load()
        {
            this.oathSettings = OfflineOathSettings.GetOfflineOathForUser(username);
            return (this.oathSettings != null);
        }



        /// <summary>
        /// Parses the seed as hex pairs, e.g. "0a1B" gives {0x0A, 0x1B}. An odd trailing character
        /// is ignored, and a non-hex pair makes Byte.Parse throw.
        /// </summary>
        private byte[] StringToRennenoHex(String seed)
        {
            int seedlength = seed.Length/2;
            byte[] retSeed = new byte[seedlength];
            for (int i = 0; i < seedlength; ++i)
            {
                Byte b = Byte.Parse(seed.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                retSeed[i] = b;
            }
            return retSeed;
        }

        /// <summary>
        /// The event number is written big-endian into 8 bytes and run through HMAC with the seed
        /// bytes, using SHA-256 for a 32-byte key and SHA-1 for any other length. The low 4 bits of
        /// the last MAC byte pick an offset from 0 to 15. The four bytes at that offset form a
        /// 31-bit number with the top bit cleared.
        /// </summary>
        private string GetOtp(long eventTime, String seed, int otplength)
        {
            const int EVENT_LENGTH = 8;
            byte[] eventData = new byte[EVENT_LENGTH];
            long current = eventTime;
            for (int i = EVENT_LENGTH - 1; i >= 0; --i)
            {
                eventData[i] = (byte)(current & 0xFF);
                current >>= 8;
            }

            // convert, store hex properly
            byte[] rennenoKey = StringToRennenoHex(seed);

            IDigest digest;
            if (rennenoKey.Length != SHA256_KEY_LENGTH) digest = new Sha1Digest();
            else digest = new Sha256Digest();

            HMac hMac = new HMac(digest);
            hMac.Init(new KeyParameter(rennenoKey));
            hMac.BlockUpdate(eventData, 0, EVENT_LENGTH);

            int hashSize = hMac.GetMacSize();
            byte[] hashVal = new byte[hashSize];
            hMac.DoFinal(hashVal, 0);

            int offset = hashVal[hashSize - 1] & 0xf;

            int binary =
                        ((hashVal[offset] & 0x7f) << 24) |
                        ((hashVal[offset + 1] & 0xff) << 16) |
                        ((hashVal[offset + 2] & 0xff) << 8) |
                        (hashVal[offset + 3] & 0xff);

            // Example: binary 1234567890 with otplength 6 gives 567890, and a result of 1234 is
            // padded to "001234".
            int maskedCode = MaskDigits(binary, otplength);

            string code = maskedCode.ToString();
            while (code.Length < otplength)
            {
                code = '0' + code; // pad with leading zeros to the OTP length
            }

            return code;
        }


        private string GetNextOtp(OfflineOathSettings settings)
        {
            return GetNextOtp(settings.Seed, settings.OtpLength, settings.SequenceNumber, settings.TimeStep);
        }

        private string GetNextOtp(String seed, int otplength, long sequenceNumber, int timeStep)
        {
            long eventNumber = CalculateEventNumber(sequenceNumber, timeStep);
            string otp = GetOtp(eventNumber, seed, otplength);
            return otp;
        }

        private string GetOtpWithOffset(OfflineOathSettings settings, int offset)
        {
            return GetOtpWithOffset(settings.Seed, settings.OtpLength, settings.SequenceNumber, settings.TimeStep, offset);
        }
        /// <summary>
        /// The offset is added to the event number, so -1 gives the code for the previous time
        /// step.
        /// </summary>
        private string GetOtpWithOffset(String seed, int otplength, long sequenceNumber, int timeStep, int offset)
        {
            long eventNumber = CalculateEventNumber(sequenceNumber, timeStep);
            string otp = GetOtp(eventNumber + offset, seed, otplength);
            return otp;
        }

        /// <summary>
        /// Counts every accepted use of a code and returns true once the count exceeds
        /// maxOathUsage. With maxOathUsage 1, the first use passes (Used 1) and the second is
        /// rejected (Used 2); with 0, every use is rejected.
        /// </summary>
        private bool Use(string otc)
        {
            OtcUse ou;
            if (usedOtcs.ContainsKey(otc))
            {
                ou = usedOtcs[otc];
            }
            else
            {
                ou = new OtcUse(otc);
                usedOtcs[otc] = ou;
            }

            ou.Use();
            return (ou.Used > maxOathUsage);
        }

        /// <summary>
        /// Keeps the last otpLength decimal digits by taking the value modulo 10^otpLength.
        /// </summary>
        private int MaskDigits(long code, int otpLength)
        {
            long mask = (long)Math.Pow(10, otpLength);
            return (int)(code % mask);
        }


        /// <summary>
        /// Computes the step count twice: once from DateTimeOffset's Unix seconds, and once from
        /// UTC ticks minus the constant's milliseconds, converted to whole seconds. When the two
        /// differ, the tick-based one is returned. A timeStep above 1000 is divided by 1000, so
        /// 60000 becomes 60, while values up to 1000 are used as they are. Example: sequenceNumber
        /// 5 with 1200 seconds and step 60 gives 5 + 20 = 25.
        /// </summary>
        private static long CalculateEventNumber(long sequenceNumber, int timeStep)
        {
            const long UNIX_EPOCH_MILLIS = 62135596800000L;
            const long TICKS_TO_SECONDS = TimeSpan.TicksPerSecond;

            DateTime UTCTimestamp = DateTime.UtcNow;
            DateTimeOffset DTOTimestamp = DateTimeOffset.Now;

            long internalUnixTime = DTOTimestamp.ToUnixTimeSeconds();
            long eventCount = UTCTimestamp.Subtract(TimeSpan.FromMilliseconds(UNIX_EPOCH_MILLIS)).Ticks/TICKS_TO_SECONDS;

            if (timeStep > 1000)
            {
                timeStep /= 1000;
            }

            long eventInternal = sequenceNumber + ( internalUnixTime / timeStep);
            long eventExternal = sequenceNumber + (eventCount / timeStep);


            if (eventInternal == eventExternal)
            {
                return eventInternal;
            }
            else
            {
                // choose external event number
                return eventExternal;
            }
        }

        /// <summary>
        /// Read once from LoginSettings at construction; a value of 0 or less disables lockout.
        /// </summary>
        private readonly int lockoutCount;
        private readonly int maxOathUsage;
        private readonly string username;
        private readonly Dictionary<String, OtcUse> usedOtcs;
    }
}
