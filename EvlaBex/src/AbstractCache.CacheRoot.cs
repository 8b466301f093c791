/*
 * Resolves the on-disk cache root and per-user cache folders, and writes values into memory
 * streams as zero-terminated UTF-8 text. GetCacheForUser asks GetCacheFolderRoot for the root.
 * That root comes from a registry value, then the login data folder, then a registry data path.
 * The registry reads go through GetRennenoRegistryFolder, which opens the local-machine key either
 * read-only or for writing.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace EvlaBex
{
    public abstract partial class AbstractCache
    {
        private const string CACHEFOLDERKEY = "CacheFolder";

        public static String GetCacheForUser(String folder, String username, bool create)
        {
            String root = GetCacheFolderRoot();
            String dirname = root != null
                                 ? Path.Combine(root, folder.Trim('\\', '/'), username.Trim())
                                 : null;

            try
            {
                if (String.IsNullOrEmpty(dirname) || (!Directory.Exists(dirname) && !create))
                    return null;
                if (!Directory.Exists(dirname))
                    Directory.CreateDirectory(dirname);
            }
            catch (Exception e)
            {
                Logger.Instance.LogError(String.Format("Offline user path not accessible {0}, error {1}\n {2}", dirname, e.Message, e.StackTrace), "GetCacheForUser");
                dirname = null;
            }

            return dirname;
        }

        /// <summary>
        /// Lookup order is the CacheFolder registry value, then LoginSettings.DataFolder, then the
        /// datapath registry value. For either data path, trailing slashes are removed and "\Cache"
        /// is appended, e.g. "D:\Data\" gives "D:\Data\Cache". Reads pass lookInWow6432 as false,
        /// so only the plain key is consulted.
        /// </summary>
        public static String GetCacheFolderRoot()
        {
            const String LOCAL_CACHE = "\\Cache";
            const String LOCAL_DATAPATH = "\\Server\\datapath";
            String root;
            using (RegistryFolder fld = GetRennenoRegistryFolder(false, false))
            {
                root = fld.GetString(CACHEFOLDERKEY);
            }
            if (String.IsNullOrEmpty(root))
            {
                String datapath = LoginSettings.DataFolder;
                root = datapath != null ? ((datapath.TrimEnd('\\', '/')) + LOCAL_CACHE) : null;
            }
            if (String.IsNullOrEmpty(root))
            {
                using (RegistryFolder fld = GetRennenoRegistryFolder(false, false))
                {
                    String datapath = fld.GetString(LOCAL_DATAPATH);
                    root = datapath != null ? ((datapath.TrimEnd('\\', '/')) + LOCAL_CACHE) : null;
                }
            }
            return root;
        }

        public static RegistryFolder GetRennenoRegistryFolder(bool create = true)
        {
            return GetRennenoRegistryFolder(create, true);
        }

        /// <summary>
        /// With create, the key is opened writable and created if absent. Otherwise it is opened
        /// read-only without creating; if that fails and lookInWow6432 is set, the Wow6432Node path
        /// is tried.
        /// </summary>
        private static RegistryFolder GetRennenoRegistryFolder(bool create, bool lookInWow6432)
        {
            const string REG_HLM_RenneNo_RW = "SOFTWARE\\Renneno";
            const string REG_HLM_RenneNo_RO = "SOFTWARE\\Renneno";

            if (create)
                return RegistryFolder.FolderFromLocalMachine(REG_HLM_RenneNo_RW);

            RegistryFolder ret = RegistryFolder.FolderFromLocalMachine(REG_HLM_RenneNo_RO, false, false);
            if (!ret.Valid && lookInWow6432)
            {
                const string REG_HLM_RenneNo_WOW6432_RO = "SOFTWARE\\Wow6432Node\\Renneno";
                ret = RegistryFolder.FolderFromLocalMachine(REG_HLM_RenneNo_WOW6432_RO, false, false);
            }

            return ret;
        }


        /// <summary>
        /// Each value is written as UTF-8 bytes plus one zero byte, and ints are written as decimal
        /// text, which is the layout zero-terminated readers split on.
        /// </summary>
        protected void WriteToMemoryStream(MemoryStream stream, string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
        }

        protected void WriteToMemoryStream(MemoryStream stream, int value)
        {
            WriteToMemoryStream(stream, value.ToString());
        }
    }
}
