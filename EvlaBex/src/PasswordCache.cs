/*
 * Keeps a per-user password in memory and in an encrypted file in the cache's Password folder.
 * GetCacheForUser returns one shared instance per lowercased username without reading disk, so
 * Load must be called to fill Password, and Store writes it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvlaBex
{
    public class PasswordCache : AbstractCache
    {
        private static readonly Dictionary<string, PasswordCache> CACHE_TABLE =
            new Dictionary<string, PasswordCache>();

        private const string PASSWORD_FOLDER = "\\Password";

        public string Password { get; set; }

        /// <summary>
        /// The new entry is cached at once and Password stays unset until Load runs or a caller
        /// assigns it.
        /// </summary>
        public static PasswordCache GetCacheForUser(string username)
        {

            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            String usernameLower = username.ToLower();

            // check our local table
            if (CACHE_TABLE.ContainsKey(usernameLower))
            {
                return CACHE_TABLE[usernameLower];
            }

            // not a part of our current cache, so create a new cache entry
            PasswordCache entry = new PasswordCache(username);
            CACHE_TABLE[usernameLower] = entry; // store the entry

            return entry;
        }

        private PasswordCache(string username):base(username)
        {
        }

        /// <summary>
        /// A null or empty password writes an empty file without encryption. If encryption returns
        /// null, the method returns and the old file stays.
        /// </summary>
        public void Store()
        {
            // calculate filename to write to
            String fullPath = AbstractCache.GetCacheFileForUser(PASSWORD_FOLDER, Username, true);

            byte[] buffer = String.IsNullOrEmpty(Password) ? new byte[0] : Encoding.UTF8.GetBytes(Password);
            if (buffer.Length > 0)
            {
                Crypto crypto = new Crypto();
                buffer = crypto.EncryptBytesWithKey(buffer, Crypto.OfflineEncryptionKey);
                if (buffer == null)
                {
                    return;
                }
            }
            // write file
            using (Stream stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            {
                stream.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// An empty file gives an empty password. If decryption throws or returns null, the raw
        /// bytes are decoded as UTF-8 instead.
        /// </summary>
        public void Load()
        {
            // clear memory cache
            Clear();

            String fullPath = AbstractCache.GetCacheFileForUser(PASSWORD_FOLDER, Username, true);
            if (!File.Exists(fullPath))
                return;

            // read file
            using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
            {
                int numBytes = (int) stream.Length;
                byte[] buffer = new byte[numBytes];
                stream.Read(buffer, 0, numBytes);
                byte[] dataBytes = null;
                if (numBytes > 0)
                {
                    try
                    {
                        Crypto crypto = new Crypto();
                        dataBytes = crypto.DecryptBytesWithKey(buffer, Crypto.OfflineEncryptionKey);
                    }
                    catch (Exception)
                    {
                        // older cache files hold the password as plain UTF-8
                        dataBytes = null;
                    }
                }
                Password = Encoding.UTF8.GetString(dataBytes ?? buffer);
            }
        }

        /// <summary>
        /// Resets to an empty string, not null, before each load.
        /// </summary>
        private void Clear()
        {
            Password = "";
        }
    }
}
