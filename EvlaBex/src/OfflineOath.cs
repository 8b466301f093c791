/*
 * Keeps per-user OATH one-time-password settings in a process-wide cache, backed by one encrypted
 * file per user. GetOfflineOathForUser returns the cached instance for a username, or builds one,
 * loads it from disk and caches it. Load resets defaults, decrypts the file and reads
 * null-terminated UTF-8 fields in a fixed order. Store writes the same fields in the same order,
 * encrypts them and overwrites the file, so the two orders must stay identical. ImportFromXml only
 * fills properties; nothing is saved until Store is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace EvlaBex
{
    public class OfflineOath : AbstractCache
    {
        /// <summary>
        /// Subfolder passed to GetCacheFileForUser for every read and write of a user's file.
        /// </summary>
        private const string OATH_FOLDER = "\\OATH";

        public string Seed { get; set; }
        public int SequenceNumber { get; set; }
        public string OathType { get; set; }
        public int TimeStep { get; set; }
        public int ErrorWindow { get; set; }
        public int OtpLength { get; set; }
        public bool TwoOtpNeeded { get; set; }
        public int FailureCount { get; set; }

        public static OfflineOath GetOfflineOathForUser(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                return null;
            }

            // Lowercasing makes lookups case-insensitive, so "Alice" and "alice" share one object;
            // only the key is lowered, and the instance keeps the username as given for its file
            // path and encryption.
            string keyname = username.ToLower();
            if (CACHE_TABLE.ContainsKey(keyname))
            {
                return CACHE_TABLE[keyname];
            }

            OfflineOath instance = new OfflineOath(username);
            instance.Load();
            // The instance is cached even when no file existed, so later calls get the same object
            // without rereading disk; nothing here removes entries.
            CACHE_TABLE[keyname] = instance;
            return instance;
        }

        private static readonly Dictionary<string, OfflineOath> CACHE_TABLE = new Dictionary<string, OfflineOath>();

        private OfflineOath(string username)
            : base(username)
        {
        }

        public void ImportFromXml(XmlElement elem)
        {
            Seed = elem["seed"]?.InnerText;
            // Int32.Parse throws when an element is missing (null text) or not numeric.
            // TwoOtpNeeded and FailureCount are not touched by an import.
            SequenceNumber = Int32.Parse(elem["sequenceNumber"]?.InnerText);
            OathType = elem["oathType"]?.InnerText;
            TimeStep = Int32.Parse(elem["timeStep"]?.InnerText);
            ErrorWindow = Int32.Parse(elem["errorWindow"]?.InnerText);
            OtpLength = Int32.Parse(elem["otpLength"]?.InnerText);
        }

        /// <summary>
        /// Only called from Load on a fresh instance, so TwoOtpNeeded and FailureCount already hold
        /// their zero defaults and are not reset here.
        /// </summary>
        private void Clear()
        {
            Seed = null;
            SequenceNumber = 0;
            OathType = "TOTP"; // Assume TOTP if not specified
            TimeStep = 60;
            ErrorWindow = 10;
            OtpLength = 6;
        }

        private void Load()
        {
            Clear();
            // With no file, the defaults from Clear remain.
            string filePath = GetCacheFileForUser(OATH_FOLDER, Username);
            if (!File.Exists(filePath))
            {
                return;
            }

            using (Stream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                int length = (int)fileStream.Length;
                byte[] array = new byte[length];
                fileStream.Read(array, 0, length);
                Crypto crypto = new Crypto();
                string secret = LoginSettings.Instance.OfflineId;
                byte[] decrypted = crypto.DecryptBytesWithUsername(array, Username, secret);
                if (decrypted == null || decrypted.Length == 0)
                {
                    return;
                }

                // Index moves past each field's zero terminator as fields are read.
                int index = 0;

                // Each early return keeps the defaults for all later fields; a file holding only
                // seed and sequence number loads as TOTP, 60, 10, 6.
                Seed = GetStringFromByteArray(decrypted, ref index);
                if (Seed == null)
                {
                    return;
                }

                String sSequenceNumber = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(sSequenceNumber))
                {
                    return;
                }

                int tmp;
                // Unparsable numeric text leaves the current value but reading continues with the
                // next field.
                if (Int32.TryParse(sSequenceNumber, out tmp))
                {
                    SequenceNumber = tmp;
                }

                OathType = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(OathType))
                {
                    return;
                }

                String sTimeStep = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(sTimeStep))
                {
                    return;
                }

                if (Int32.TryParse(sTimeStep, out tmp))
                {
                    TimeStep = tmp;
                }

                String sErrorWindow = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(sErrorWindow))
                {
                    return;
                }

                if (Int32.TryParse(sErrorWindow, out tmp))
                {
                    ErrorWindow = tmp;
                }

                String sOtpLength = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(sOtpLength))
                {
                    return;
                }

                if (Int32.TryParse(sOtpLength, out tmp))
                {
                    OtpLength = tmp;
                }

                // No default value set
                String sDualOtpNeeded = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(sDualOtpNeeded))
                {
                    return;
                }

                if (Int32.TryParse(sDualOtpNeeded, out tmp))
                {
                    // Any nonzero number counts as true; Store writes "1" or "0".
                    TwoOtpNeeded = tmp != 0;
                }

                // No default value set
                String sFailureCount = GetStringFromByteArray(decrypted, ref index);
                if (String.IsNullOrEmpty(sFailureCount))
                {
                    return;
                }

                if (Int32.TryParse(sFailureCount, out tmp))
                {
                    FailureCount = tmp;
                }               
            }
        }

        /// <summary>
        /// Returns the text from index up to the next zero byte and moves index past that byte. It
        /// returns null at the end of the array, when no terminator follows (IndexOf gives -1), or
        /// when the field is empty. For "ab\0cd\0": from 0 it gives "ab" and index 3, then "cd" and
        /// index 6, then null. An empty Seed written by Store therefore reads back as null and ends
        /// the load.
        /// </summary>
        private string GetStringFromByteArray(byte[] array, ref int index)
        {
            if (index >= array.Length)
            {
                return null;
            }
            int nextIndex = Array.IndexOf(array, (byte)0, index, array.Length - index);
            if (nextIndex <= index)
            {
                return null;
            }
            string value = Encoding.UTF8.GetString(array, index, nextIndex - index);
            index = nextIndex + 1; // skip over the null
            return value;
        }

        public void Store()
        {
            byte[] decrypted = null;
            using (MemoryStream stream = new MemoryStream())
            {
                // A null Seed is written as an empty field.
                WriteToMemoryStream(stream, Seed);
                WriteToMemoryStream(stream, SequenceNumber);
                WriteToMemoryStream(stream, OathType);
                WriteToMemoryStream(stream, TimeStep);
                WriteToMemoryStream(stream, ErrorWindow);
                WriteToMemoryStream(stream, OtpLength);
                WriteToMemoryStream(stream, TwoOtpNeeded ? "1" : "0");
                WriteToMemoryStream(stream, FailureCount);

                Crypto crypto = new Crypto();
                crypto.SessionStart(true);
                // GetBuffer returns the stream's whole internal buffer, which can extend past the
                // written bytes with zeros; Load stops after the eighth field, so those bytes are
                // never parsed.
                decrypted = crypto.EncryptBytesWithUsername(stream.GetBuffer(), Username, LoginSettings.Instance.OfflineId);
            }

            // On encryption failure the existing file is left unchanged.
            if (decrypted == null)
            {
                return;
            }

            // FileMode.Create replaces any previous file completely.
            using (Stream fileStream = new FileStream(GetCacheFileForUser(OATH_FOLDER, Username), FileMode.Create, FileAccess.Write))
            {
                fileStream.Write(decrypted, 0, decrypted.Length);
            }
        }

        private void WriteToMemoryStream(MemoryStream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            stream.Write(bytes, 0, bytes.Length);
            // Because zero marks the end of a field, a value containing a zero byte would be split
            // in two when read back.
            stream.Write(new byte[1], 0, 1); // write a null at the end
        }

        /// <summary>
        /// Numbers are stored as decimal text so Load can parse them with Int32.TryParse.
        /// </summary>
        private void WriteToMemoryStream(MemoryStream stream, int value)
        {
            WriteToMemoryStream(stream, value.ToString());
        }
    }

    public delegate void LoggingHandler(string message);
}
