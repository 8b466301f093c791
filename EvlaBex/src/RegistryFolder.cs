/*
 * Wraps one Windows registry key under a chosen hive, opening it on construction or Reload and
 * closing it on Dispose or Close. While no key is open, the getters fall back to their defaults
 * and the setters that check key do nothing. Save, DeleteSubFolder, SetDefault and DeleteValue use
 * the key directly and need Valid to be true. WriteAllValues and ReadAllValues move dictionary
 * entries to and from registry values through the typed setters and GetValue.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;


namespace EvlaBex
{
    public class RegistryFolder : IDisposable
    {
        public static RegistryFolder FolderFromLocalMachine(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(name, writeable, create);
        }

        public static RegistryFolder FolderFromClasses(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(Registry.ClassesRoot, name, writeable, create);
        }

        public static RegistryFolder FolderFromUser(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(Registry.CurrentUser, name, writeable, create);
        }

        public static RegistryFolder FolderFromConfig(string name, bool writeable = true, bool create = true)
        {
            return new RegistryFolder(Registry.CurrentConfig, name, writeable, create);
        }

        protected RegistryFolder(string name, bool writeable = true, bool create = true) : this(Registry.LocalMachine, name, writeable, create)
        {
        }

        /// <summary>
        /// The key is created only when both create and writeable are true, so a read-only folder
        /// never creates its key.
        /// </summary>
        private RegistryFolder(RegistryKey baseKey, string name, bool writeable = true, bool create = true)
        {
            this.baseKey = baseKey;
            this.keyname = name;
            this.writeable = writeable;
            key = null;
            Reload(create && writeable);
        }

        /// <summary>
        /// Any exception while opening or creating leaves key null, which shows up as Valid being
        /// false instead of an exception.
        /// </summary>
        public void Reload(bool create = false)
        {
            Close();
            try
            {
                key = baseKey.OpenSubKey(keyname, writeable);
                if ((key == null) && create)
                    key = baseKey.CreateSubKey(keyname);
            }
            catch (Exception)
            {
                key = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public void Close()
        {
            if (key != null)
            {
                key.Close();
                key = null;
            }
        }

        public void Save()
        {
            key.Flush();
        }

        public void DeleteSubFolder(String name, Boolean isTree = true)
        {
            if (isTree)
            {
                key.DeleteSubKeyTree(name, false);
                return;
            }
            key.DeleteSubKey(name, false);
        }

        public bool Valid
        {
            get { return key != null; }
        }

        /// <summary>
        /// The value is cast to String, so a non-string value such as a DWORD throws
        /// InvalidCastException; a missing value gives defVal.
        /// </summary>
        public String GetString(String name, String defVal = "")
        {
            return key != null ? ((String) key.GetValue(name, defVal)) : defVal;
        }

        public void SetString(String name, String value)
        {
            if (key != null)
                key.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Only the exact string "1" is true, so a stored "true" reads as false. A missing value
        /// falls back to "1" or "0" built from defVal.
        /// </summary>
        public Boolean GetBool(String name, Boolean defVal)
        {
            return (0 == String.CompareOrdinal(GetString(name, defVal ? "1" : "0"), "1"));
        }

        public void SetBool(String name, Boolean value)
        {
            SetString(name, value ? "1" : "0");
        }

        /// <summary>
        /// String values are parsed and DWORD values are used directly. An unparsable string, or
        /// any other kind such as QWORD, gives defVal.
        /// </summary>
        public Int32 GetInt(String name, Int32 defVal)
        {
            if (key == null) return defVal;
            object value = key.GetValue(name);
            int ret = defVal;
            if (value != null)
            {
                if (value is string)
                {
                    if (!Int32.TryParse(value.ToString(), out ret))
                        ret = defVal;
                }
                else if (value is Int32)
                    ret = (Int32) value;
            }
            return ret;
        }

        public void SetInt(String name, Int32 value)
        {
            if (key != null)
                key.SetValue(name, value, RegistryValueKind.DWord);
        }

        public String DefaultString
        {
            get { return GetDefaultString(""); }
        }

        public String GetDefaultString(String defValue)
        {
            return GetString(null, defValue);
        }

        public void SetDefault(String value)
        {
            key.SetValue(null, value);
        }

        public void DeleteValue(String name)
        {
            key.DeleteValue(name, false);
        }

        /// <summary>
        /// A plain string value is split on the literal separator "?+", e.g. "a?+b" gives
        /// ["a","b"]. A multi-string is returned as stored, and any other kind or a missing value
        /// gives an empty array.
        /// </summary>
        public String[] GetStringArray (String name)
        {
            if (key == null) return new String[0];
            object value = key.GetValue(name);
            if (value == null) return new String[0];
            RegistryValueKind kind = key.GetValueKind(name);
            if (kind == RegistryValueKind.String)
                return ((string) value).Split(new[] {"?+"}, StringSplitOptions.None);
            return (kind == RegistryValueKind.MultiString) ? (String[]) value : new String[0];
        }

        /// <summary>
        /// RegistryKey.SetValue stores a string array as a multi-string value.
        /// </summary>
        public void SetStringArray(String name, String[] values)
        {
            if (key != null)
                key.SetValue(name, values);
        }

        public Dictionary<string, object> ReadAllValues()
        {
            Dictionary<String, object> values = new Dictionary<string, object>();
            ReadAllValues(values);
            return values;
        }

        /// <summary>
        /// Adds into the given dictionary, overwriting entries with matching names and keeping all
        /// others.
        /// </summary>
        public void ReadAllValues ( Dictionary < String, object> values )
        {
            if (key != null && values != null)
            {
                var valueNames = key.GetValueNames();
                foreach (string item in valueNames)
                {
                    values[item] = key.GetValue(item);
                }
            }
        }

        /// <summary>
        /// Null values are skipped. Bools are stored as "1"/"0" strings, ints as DWORD, string
        /// arrays through SetStringArray, and anything else as its ToString text.
        /// </summary>
        public void WriteAllValues(Dictionary<String, object> data)
        {
            foreach (var item in data)
            {
                var name = item.Key;
                var value = item.Value;

                if (value == null)
                    continue;

                if (value is bool)
                {
                    var val = (bool) value;
                    SetBool(name, val);
                    continue;
                }
                
                if (value is int)
                {
                    var val = (int) value;
                    SetInt(name, val);
                    continue;
                }
                
                var list = value as string[];
                if (list == null)
                {
                    var val = value.ToString();
                    SetString(name, val);
                    continue;
                }
                SetStringArray(name, list);
            }
        }

        protected readonly RegistryKey baseKey;
        private RegistryKey key;
        protected readonly String keyname;
        protected readonly bool writeable;
    }
}
