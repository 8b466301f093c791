/*
 * Holds one user's offline OATH parameters and persists them as an encrypted file in the cache's
 * OATH folder. GetOfflineOathForUser keeps one instance per lowercased username in a static table
 * and loads it from disk on first request. Store writes the fields as zero-terminated UTF-8
 * strings in a fixed order: seed, sequence number, type, time step, error window, OTP length,
 * two-OTP flag, failure count. It then encrypts them. Load decrypts and reads them back in the
 * same order, so the two orders must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace EvlaBex
{
    public class OfflineOathSettings: AbstractCache
    {
        public string Seed { get; set; }
        public int SequenceNumber { get; set; }
        public string OathType { get; set; }
        public int TimeStep { get; set; }
        public int ErrorWindow { get; set; }
        public int OtpLength { get; set; }
        public bool TwoOtpNeeded { get; set; }
        public int FailureCount { get; set; }

        public static bool OfflineOathExistsForUser(string username)
        {
            return AbstractCache.CacheFileExists(OATH_FOLDER, username);
        }

        /// <summary>
        /// Returns null only for an empty username, and lookups ignore case through ToLower, so all
        /// callers share the same cached object. If loading throws, the error is logged, the file
        /// is deleted and the cleared entry is returned without being stored in CacheTable. The
        /// next request therefore reads from disk again.
        /// </summary>
        public static OfflineOathSettings GetOfflineOathForUser(string username)
        {
            if (string.IsNullOrEmpty(username)) { return null; }

            String usernameLower = username.ToLower();

            // check our local table
            if (CacheTable.ContainsKey(usernameLower))
            {
                return CacheTable[usernameLower];
            }

            // not a part of our current cache, so create a new cache entry
            OfflineOathSettings entry = new OfflineOathSettings(username);
            try
            {
                entry.Load(); // load the data from disk
                CacheTable[usernameLower] = entry; // store the entry
                return entry;
            }
            catch (Exception e)
            {
                Logger.Instance.LogError("Failed to load offline OATH seed: " + e.Message, "GetOfflineOathForUser");
                entry.Delete(); // the unreadable file goes, as the caller's delete of invalid data would do
            }
            return entry;
        }

        private OfflineOathSettings(String username) : base(username)
        {

        }

        /// <summary>
        /// A missing element yields null InnerText. Seed and OathType then become null, while
        /// int.Parse throws for the numeric fields and leaves earlier properties already set.
        /// TwoOtpNeeded and FailureCount are not read from XML.
        /// </summary>
        public void ImportFromXml(XmlElement elem)
        {
            Seed = elem["seed"]?.InnerText;
            SequenceNumber = int.Parse(elem["sequenceNumber"]?.InnerText);
            OathType = elem["oathType"]?.InnerText;
            TimeStep = int.Parse(elem["timeStep"]?.InnerText);
            ErrorWindow = int.Parse(elem["errorWindow"]?.InnerText);
            OtpLength = int.Parse(elem["otpLength"]?.InnerText);
        }

        /// <summary>
        /// Sets the defaults used until a loaded field replaces them; TwoOtpNeeded and FailureCount
        /// are not reset here. The event number calculation reduces TimeStep 60000 to 60.
        /// </summary>
        private void Clear()
        {
            Seed = null;
            SequenceNumber = 0;
            OathType = "TOTP";
            TimeStep = 60000;
            ErrorWindow = 10;
            OtpLength = 6;
        }

        /// <summary>
        /// Clears the in-memory values before removing the file, so this object stays usable with
        /// defaults.
        /// </summary>
        public void Delete()
        {
            Clear();

            String fullPath = AbstractCache.GetCacheFileForUser(OATH_FOLDER, Username, true);
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        /// <summary>
        /// Fields are read one by one, and loading stops at the first one that is missing or empty,
        /// keeping defaults for it and every later field. A value that is present but not an
        /// integer keeps the default only for that field. If decryption returns nothing, every
        /// field keeps its default.
        /// </summary>
        private void Load()
        {
            // reset existing values
            Clear();

            String fullPath = AbstractCache.GetCacheFileForUser(OATH_FOLDER, Username, true);
            if (!File.Exists(fullPath)) return;

            using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
            {
                int numBytes = (int)stream.Length;
                byte[] buffer = new byte[numBytes];
                stream.Read(buffer, 0, numBytes);

                Crypto crypto = new Crypto();
                byte[] dataBytes = crypto.DecryptBytesWithKey(buffer, Crypto.OfflineEncryptionKey);

                if (dataBytes == null || dataBytes.Length == 0)
                {
                    return;
                }

                int index = 0;

                // An empty seed passes this check, but an empty field leaves index on its
                // terminator, so the next read also returns empty and loading stops there.
                Seed = GetStringFromByteArray(dataBytes, ref index);
                if (Seed == null)
                {
                    return;
                }

                string value = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                int intValue;
                if (Int32.TryParse(value, out intValue))
                {
                    SequenceNumber = intValue;
                }

                OathType = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(OathType))
                {
                    return;
                }

                value = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (Int32.TryParse(value, out intValue))
                {
                    TimeStep = intValue;
                }

                value = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (Int32.TryParse(value, out intValue))
                {
                    ErrorWindow = intValue;
                }

                value = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (Int32.TryParse(value, out intValue))
                {
                    OtpLength = intValue;
                }

                value = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (Int32.TryParse(value, out intValue))
                {
                    TwoOtpNeeded = intValue != 0;
                }

                value = GetStringFromByteArray(dataBytes, ref index);
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (Int32.TryParse(value, out intValue))
                {
                    FailureCount = intValue;
                }
            }
        }

        /// <summary>
        /// Read the next zero-terminated string from the array; advance the iterator index.
        /// 
        /// Return null string on failure.
        /// </summary>
        /// <param name="array"> the byte array to read from</param>
        /// <param name="index"> index to read from; will be advanced on successful parsing</param>
        /// <returns>
        /// the next zero-terminated string read from the array, or null on error
        /// </returns>
        private string GetStringFromByteArray(byte[] array, ref int index)
        {
            // IndexOf returns -1 when no zero byte follows index, which gives null. Example: bytes
            // 'a','b',0 read from index 0 give "ab" and move index to 3. An empty field returns ""
            // without moving index.
            int nextIndex = Array.IndexOf(array, (byte)0, index);
            if (nextIndex < index)
            {
                return null;
            }
            if (nextIndex == index)
            {
                return "";
            }
            string result = System.Text.Encoding.UTF8.GetString(array, index, nextIndex - index);
            index = nextIndex + 1;
            return result;
        }


        /// <summary>
        /// If encryption returns null, nothing is written and the previous file is kept; otherwise
        /// the file is overwritten in full.
        /// </summary>
        public void Store()
        {
            byte[] dataBytes = null;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                WriteToMemoryStream(memoryStream, Seed);
                WriteToMemoryStream(memoryStream, SequenceNumber);
                WriteToMemoryStream(memoryStream, OathType);
                WriteToMemoryStream(memoryStream, TimeStep);
                WriteToMemoryStream(memoryStream, ErrorWindow);
                WriteToMemoryStream(memoryStream, OtpLength);
                WriteToMemoryStream(memoryStream, TwoOtpNeeded ? "1" : "0");
                WriteToMemoryStream(memoryStream, FailureCount);

                Crypto crypto = new Crypto();
                dataBytes = crypto.EncryptBytesWithKey(memoryStream.GetBuffer(), Crypto.OfflineEncryptionKey);
            }

            if (dataBytes == null)
            {
                return;
            }

            // calculate filename to write to
            String fullPath = AbstractCache.GetCacheFileForUser(OATH_FOLDER, Username, true);
            using (Stream stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            {
                stream.Write(dataBytes, 0, dataBytes.Length);
            }
        }

        /// <summary>
        /// Unlike the base writer, this maps a null value to an empty field, because Store may
        /// write a null Seed or OathType.
        /// </summary>
        private void WriteToMemoryStream(MemoryStream stream, string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value ?? "");
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
        }

        private void WriteToMemoryStream(MemoryStream stream, int value)
        {
            WriteToMemoryStream(stream, value.ToString());
        }

        private const string OATH_FOLDER = "\\OATH";
        /// <summary>
        /// Shared by every caller in the process and keyed by lowercased username; entries are
        /// never removed by this class.
        /// </summary>
        private static readonly Dictionary<string, OfflineOathSettings> CacheTable = new Dictionary<string, OfflineOathSettings>();
    }
}
