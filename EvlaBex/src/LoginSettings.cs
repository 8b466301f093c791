/*
 * Keeps the login settings in memory as a dictionary of named values, loaded from and saved to a
 * registry key under HKEY_LOCAL_MACHINE. A second dictionary of defaults answers any read whose
 * stored value is missing or cannot be parsed. Refresh fills the dictionary, falling back to an
 * older key name and setting Legacy, and Save writes every stored value back. The same values can
 * be exported to XML as plain text or as a password-encrypted file. They are imported either in
 * full (LoadFromFile) or as a merge that keeps existing values unless an element is marked
 * overwrite (UpdateFromFile). The server secret is held encrypted in the dictionary, with its
 * plaintext cached in a field. Static helpers build data-folder paths and start or stop a separate
 * taskbar process.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace EvlaBex
{
    /// <summary>
    /// One shared object comes from Instance. CustomInstance builds separate objects, and each of
    /// them reads the registry when it is constructed. All objects share the static logger, which
    /// the latest Refresh replaces.
    /// </summary>
    public class LoginSettings
    {
        public const String SOFTWARE_KEY = "SOFTWARE";

        public const String RENNENO_KEY = "CydaLix";

        public const String CRED_PROV_KEY = "AuthControl Desktop";

        public const String OLD_CRED_PROV_KEY = "AuthControl Credential Provider";

        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE. Refresh and Save use it to read and write the
        /// settings, and DeleteSettings removes it.
        /// </summary>
        public const String WINLOGON_KEY = SOFTWARE_KEY + "\\" + RENNENO_KEY + "\\" + CRED_PROV_KEY;

        /// <summary>
        /// Read only when the current key is not valid. Save always writes to WINLOGON_KEY, so
        /// saving after a legacy read moves the settings to the new key and leaves the old one
        /// untouched.
        /// </summary>
        public const String OLD_WINLOGON_KEY = SOFTWARE_KEY + "\\" + RENNENO_KEY + "\\" + OLD_CRED_PROV_KEY;

        /// <summary>
        /// The standard Windows Winlogon key. Only the ScreenSaverGracePeriod value is read from
        /// and written to it, and that value backs the ScreenSaverDelay property.
        /// </summary>
        public const String WINDOWS_LOGON_KEY = SOFTWARE_KEY + "\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon";

        /// <summary>
        /// Sibling key under the same parent. GetSavedEncryptedSettings reads a secret and an
        /// online id from it. Because it sits under RENNENO_KEY, its presence keeps DeleteSettings
        /// from removing that parent.
        /// </summary>
        public const String SAVED_KEY = SOFTWARE_KEY + "\\" + RENNENO_KEY + "\\ACD Saved";

        /// <summary>
        /// Registry value names double as dictionary keys. Where an XML element has the same text,
        /// the XML loaders also pass them as the element name.
        /// </summary>
        public const String SWIVELIP = "RennenoIP";
        public const String SWIVELPORT = "RennenoPort";
        public const String SWIVELCONTEXT = "RennenoContext";
        /// <summary>
        /// Names both the plaintext secret element in imported XML and the secret value under
        /// SAVED_KEY. The secret held in data is always under RENNENO_SECRET_ENC.
        /// </summary>
        private const String RENNENO_SECRET = "RennenoSecret";
        public const String RENNENO_SECRET_ENC = "RennenoSecretEncrypted";
        public const String SWIVELSSL = "RennenoSSL";
        public const String USE_SSO = "UseRennenoSSO";
        public const String RENNENO_SSO_SERVER = "RennenoSSOServer";
        public const String RENNENO_SSO_PORT = "RennenoSSOPort";
        public const String RENNENO_SSO_CONTEXT = "RennenoSSOContext";
        public const String RENNENO_ALLOW_SELF_CERT = "RennenoAllowSelfCert";
        public const String SENTRY_VERSION = "SentryVersion";
        public const String ACD_VERSION = "ACDVersion";
        public const String ALLOW_DEFAULT_AUTHENTICATION = "AllowDefaultAuthentication";
        public const String ALLOW_OFFLINE_AUTHENTICATION = "AllowOfflineAuthentication";
        public const String PREFER_OFFLINE_AUTHENTICATION = "PreferOfflineAuthentication";
        public const String TEST_MODE = "TestMode";
        public const String IGNORE_DOMAIN_PREFIX = "IgnoreDomainPrefix";
        public const String IGNORE_DOMAIN_SUFFIX = "IgnoreDomainSuffix";
        public const String ALLOW_UNKNOWN_USERS_ONLINE = "AllowUnknownUsersOnline";
        public const String ALLOW_UNKNOWN_USERS_OFFLINE = "AllowUnknownUsersOffline";
        public const String ALLOW_ONE_UNKNOWN_USER_OFFLINE = "AllowOneUnknownUserOffline";
        public const String SELECTED_CREDENTIAL = "SelectedCredential";
        public const String BIOMETRIC_READ = "BiometricRead";
        private const String REQUIRE_FOR_LOCK_SCREEN = "RequireForLockScreen";
        private const String ENABLE_CHANGE_PIN = "EnableChangePin";
        private const String CODE_PAGE = "CodePage";
        /// <summary>
        /// This differs in letter case from XML_CONFIG_TURING_WIDTH_SCALE. The loaders therefore
        /// look up the width and height by their XML_CONFIG_ names, while still storing them under
        /// these keys.
        /// </summary>
        private const String TURING_WIDTH_SCALE = "TuringWidthScalePercent";
        private const String TURING_HEIGHT_SCALE = "TURingHeightScalePercent";
        private const String TURING_POSITION_X = "TURingPositionX";
        private const String TURING_OFFSET_X = "TURingOffsetX";
        private const String TURING_POSITION_Y = "TURingPositionY";
        private const String TURING_OFFSET_Y = "TURingOffsetY";
        private const String REMOTE_ONLY = "RemoteOnly";
        private const String PASSWORD_CACHING = "PasswordCaching";
        private const String DIRECT_ACCESS_MODE = "DirectAccessMode";
        private const String ONE_TOUCH_TIMEOUT = "OneTouchTimeout";
        private const String TRUSTED_USERS = "TrustedUsers";
        private const String LOGGING_LEVEL = "LoggingLevel";
        private const String SECURITY_PROTOCOL = "SecurityProtocol";
        private const String HTTP_TIMEOUT = "HttpTimeout";
        private const String WAIT_FOR_TIMEOUT = "WaitForSentryTimeout";
        private const String DIRECT_ACCESS_INTERVAL = "DirectAccessInterval";
        private const String DEFAULT_DOMAIN = "DefaultDomain";
        private const String DA_NLS_NAME = "DirectAccessNetworkLocationServer";
        private const String DA_DOMAIN_NAME = "DirectAccessDomainName";
        private const String DA_INTERNET_URL = "DirectAccessInternetUrl";
        private const String DA_FLAG = "DAFlag";
        private const String BIOMETRIC_IDENTIFICATION = "BiometricIdentification";
        private const String LOGIN_VALIDITY_MINUTES = "LoginValidity";
        private const String SKIP_ON_LOGIN = "SkipOnLogin";
        private const String SKIP_ON_LOCK = "SkipOnLock";
        private const String SCREEN_SAVER_DELAY = "ScreenSaverGracePeriod";
        private const String PROXY_SERVER = "ProxyServer";
        private const String SHOW_IN_CRED_UI = "ShowInCredUI";
        private const String SHOW_OTC_IN_OTHER_USER = "ShowOtcInOtherUser";
        private const String USE_SENTRY_CHECKER = "BackgroundConnectionCheck";
        /// <summary>
        /// Integer form of a server version, used as the default SentryVersion. VERSION_413 is the
        /// other value of this kind.
        /// </summary>
        public const int VERSION_410 = 1040;
        public const int VERSION_413 = 1043;
        private const String SUPERUSER_PASSWORD = "SuperUserPassword";
        private const String CACHE_SIZE = "RennenoOfflineCacheSize";
        private const String CACHE_SECRET = "CacheSecret";
        private const String SESSION_TIMEOUT = "RennenoSessionTimeout";
        private const String ONLINE_IDENTIFIER = "OnlineID";
        private const String FONTS_FOLDER = "RennenoOfflineFontsFolder";
        private const String BACKGROUNDS_FOLDER = "RennenoOfflineBackgroundsFolder";
        private const String LOCKOUT_COUNT = "RennenoOfflineLockoutCount";
        private const String USE_SC_TEXT = "UseSCText";
        private const String MAX_OATH_USAGE = "MaxOathUsage";
        private const String CHECK_NETWORK_CHANGED = "CheckNetworkChanged";
        private const String RUN_TASKBAR = "RunTaskbar";
        private const String RUN_ON_SUCCESS = "RunOnSuccess";
        private const String RUN_ON_SUCCESS_TRUSTED = "RunOnSuccessTrusted";
        private const String RUN_ON_SUCCESS_UNTRUSTED = "RunOnSuccessUntrusted";
        private const String RUN_FOR_TRUSTED_USERS = "RunForTrustedUsers";
        private const String RUN_FOR_UNTRUSTED_USERS = "RunForUntrustedUsers";

        /// <summary>
        /// Root element of exported settings. The loaders do not check the root name; they take
        /// only its namespace and use it to look up every child.
        /// </summary>
        private const String XML_CONFIG_ROOT = "PINsafeLoginConfig";
        private const String XML_CONFIG_NAMESPACE = "http://schema.cydalix.com/login";
        private const String XML_CONFIG_SWIVELIP = "RennenoIP";
        private const String XML_CONFIG_SWIVELPORT = "RennenoPort";
        private const String XML_CONFIG_SWIVELCONTEXT = "RennenoContext";
        private const String XML_CONFIG_USE_RENNENO_SSO = "UseRennenoSSO";
        private const String XML_CONFIG_RENNENO_SSO_SERVER = "RennenoSSOServer";
        private const String XML_CONFIG_RENNENO_SSO_PORT = "RennenoSSOPort";
        private const String XML_CONFIG_RENNENO_SSO_CONTEXT = "RennenoSSOContext";
        private const String XML_CONFIG_SWIVELSECRET = "RennenoSecret";
        private const String XML_CONFIG_RENNENO_SECRET_ENCRYPTED = "RennenoSecretEncrypted";
        private const String XML_CONFIG_SWIVELSSL = "RennenoSSL";
        private const String XML_CONFIG_SWIVELALLOWSELFCERT = "RennenoAllowSelfCert";
        public const String XML_SENTRY_VERSION = "SentryVersion";
        private const String XML_CONFIG_TESTMODE = "TestMode";
        private const String XML_CONFIG_ALLOW_DEFAULT_AUTHENTICATION = "AllowDefaultAuthentication";
        private const String XML_CONFIG_ALLOW_OFFLINE_AUTHENTICATION = "AllowOfflineAuthentication";
        private const String XML_CONFIG_PREFER_OFFLINE_AUTHENTICATION = "PreferOfflineAuthentication";
        private const String XML_CONFIG_IGNORE_DOMAIN_PREFIX = "IgnoreDomainPrefix";
        private const String XML_CONFIG_IGNORE_DOMAIN_SUFFIX = "IgnoreDomainSuffix";
        private const String XML_CONFIG_ALLOW_UNKNOWN_USERS_ONLINE = "AllowUnknownUsersOnline";
        private const String XML_CONFIG_ALLOW_UNKNOWN_USERS_OFFLINE = "AllowUnknownUsersOffline";
        private const String XML_CONFIG_ALLOW_ONE_OFFLINE_AUTHENTICATION = "AllowOneUnknownUserOffline";
        private const String XML_CONFIG_REQUIRE_FOR_LOCK_SCREEN = "RequireForLockScreen";
        private const String XML_CONFIG_ENABLE_CHANGE_PIN = "EnableChangePin";
        private const String XML_CONFIG_CODE_PAGE = "CodePage";
        private const String XML_CONFIG_TURING_WIDTH_SCALE = "TURingWidthScalePercent";
        private const String XML_CONFIG_TURING_HEIGHT_SCALE = "TURingHeightScalePercent";
        private const String XML_CONFIG_TURING_POSITION_X = "TURingPositionX";
        private const String XML_CONFIG_TURING_OFFSET_X = "TURingOffsetX";
        private const String XML_CONFIG_TURING_POSITION_Y = "TURingPositionY";
        private const String XML_CONFIG_TURING_OFFSET_Y = "TURingOffsetY";
        private const String XML_CONFIG_REMOTE_ONLY = "RemoteOnly";
        private const String XML_CONFIG_PASSWORD_CACHING = "PasswordCaching";
        private const String XML_CONFIG_DIRECT_ACCESS_MODE = "DirectAccessMode";
        private const String XML_CONFIG_DIRECT_ACCESS_INTERVAL = "DirectAccessInterval";
        private const String XML_CONFIG_ONE_TOUCH_TIMEOUT = "OneTouchTimeout";
        private const String XML_CONFIG_TRUSTED_USERS = "TrustedUsers";
        private const String XML_CONFIG_LOGGING_LEVEL = "LoggingLevel";
        private const String XML_CONFIG_SECURITY_PROTOCOL = "SecurityProtocol";
        private const String XML_CONFIG_HTTP_TIMEOUT = "HttpTimeout";
        private const String XML_CONFIG_WAIT_FOR_TIMEOUT = "WaitForSentryTimeout";
        private const String XML_CONFIG_DEFAULT_DOMAIN = "DefaultDomain";
        private const String XML_CONFIG_DA_NLS_NAME = "DirectAccessNetworkLocationServer";
        private const String XML_CONFIG_DA_DOMAIN_NAME = "DirectAccessDomainName";
        private const String XML_CONFIG_DA_INTERNET_URL = "DirectAccessInternetUrl";
        private const String XML_CONFIG_USE_SC_TEXT = "UseSCText";
        private const String XML_CONFIG_MAX_OATH_USAGE = "MaxOathUsage";
        private const String XML_CONFIG_SELECTED_CREDENTIAL = "SelectedCredential";
        /// <summary>
        /// Serves as the dictionary key, the default key and the XML element name.
        /// XML_CONFIG_DIRECT_ACCESS_CREDENTIAL has the same text.
        /// </summary>
        public const String DIRECT_ACCESS_CREDENTIAL = "DirectAccessCredential";
        private const String XML_CONFIG_DIRECT_ACCESS_CREDENTIAL = "DirectAccessCredential";
        private const String XML_CONFIG_BIOMETRIC_IDENTIFICATION = "BiometricIdentification";
        private const String XML_CONFIG_BIOMETRIC_READ = "BiometricRead";
        private const String XML_CONFIG_SUPERUSER_PASSWORD = "SuperUserPassword";
        private const String XML_CONFIG_CHECK_NETWORK_CHANGED = "CheckNetworkChanged";
        private const String XML_CONFIG_RUN_TASKBAR = "RunTaskbar";
        private const String XML_CONFIG_LOGIN_VALIDITY_MINUTES = "LoginValidity";
        private const String XML_CONFIG_SKIP_ON_LOGIN = "SkipOnLogin";
        private const String XML_CONFIG_SKIP_ON_LOCK = "SkipOnLock";
        private const String XML_CONFIG_SCREEN_SAVER_DELAY = "ScreenSaverGracePeriod";
        private const String XML_CONFIG_PROXY_SERVER = "ProxyServer";
        private const String XML_CONFIG_SHOW_IN_CRED_UI = "ShowInCredUI";
        private const String XML_CONFIG_SHOW_OTC_IN_OTHER_USER = "ShowOtcInOtherUser";
        /// <summary>
        /// Element name for the online id in XML. It differs from the dictionary key
        /// ONLINE_IDENTIFIER, so export and both loaders map between the two names.
        /// </summary>
        private const String XML_CONFIG_ONLINE_ID_PLAIN = "OnlineIdPlaintext";
        private const String XML_CONFIG_USE_SENTRY_CHECKER = "BackgroundConnectionCheck";
        private const String XML_CONFIG_RUN_ON_SUCCESS = "RunOnSuccess";
        private const String XML_CONFIG_RUN_ON_SUCCESS_TRUSTED = "RunOnSuccessTrusted";
        private const String XML_CONFIG_RUN_ON_SUCCESS_UNTRUSTED = "RunOnSuccessUntrusted";
        private const String XML_CONFIG_RUN_FOR_TRUSTED_USERS = "RunForTrustedUsers";
        private const String XML_CONFIG_RUN_FOR_UNTRUSTED_USERS = "RunForUntrustedUsers";

        /// <summary>
        /// Attribute that SaveElement writes and the Update readers honour. It is read with
        /// bool.TryParse, so "true" and "True" both count, and a missing attribute or any other
        /// text means false.
        /// </summary>
        private const String OVERWRITE = "overwrite";

        public const String DEFAULT_EXPORT_PASSWORD = "EXPORT_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Created on first access through Instance and reused after that; CustomInstance never
        /// sets it.
        /// </summary>
        private static LoginSettings instance;

        /// <summary>
        /// Holds the current values. They come from the registry, a file or a property setter, as
        /// boxed ints, bools, strings or string arrays. The typed getters therefore accept several
        /// stored forms.
        /// </summary>
        private readonly Dictionary<String, object> data = new Dictionary<string, object>();

        /// <summary>
        /// Filled once by SetDefaults and never saved: Save writes only data, so a default never
        /// reaches the registry unless it was first set through a property.
        /// </summary>
        private readonly Dictionary<String, object> defaults = new Dictionary<string, object>();

        /// <summary>
        /// Static, so every instance logs through the same object. The constructor creates it at
        /// Error level, and each Refresh that finds a settings key replaces it with one built from
        /// that instance.
        /// </summary>
        private static Logger logger;

        /// <summary>
        /// Cached plaintext of the server secret. Null or empty means it is decrypted from
        /// RennenoSecretEncrypted on the next read.
        /// </summary>
        private string secret;

        /// <summary>
        /// Delete the settings key for AuthControl Desktop
        /// The parent key is removed as well when nothing is left in it
        /// </summary>
        public static void DeleteSettings()
        {
            // Opened for writing so that sub keys can be deleted. If SOFTWARE cannot be opened,
            // the method does nothing.
            using (RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(SOFTWARE_KEY, true))
            {
                if (softwareKey != null)
                {
                    bool remove = false;
                    using (RegistryKey rennenoKey = softwareKey.OpenSubKey(RENNENO_KEY, true))
                    {
                        if (rennenoKey != null)
                        {
                            // The false argument means a missing settings key throws nothing, so
                            // the method can be called on a machine without settings.
                            rennenoKey.DeleteSubKeyTree(CRED_PROV_KEY, false);
                            rennenoKey.Flush();
                            // The parent is removed only when the settings key's deletion left it
                            // with no values and no sub keys. A remaining sibling, such as the
                            // saved-settings key, keeps the parent in place.
                            remove = rennenoKey.ValueCount == 0 && rennenoKey.SubKeyCount == 0;
                        }
                    }
                    if (remove)
                    {
                        // Called after the parent's handle has been disposed, so the key being
                        // deleted is not held open here.
                        softwareKey.DeleteSubKey(RENNENO_KEY, false);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the shared object on the first read, which also reads the registry through the
        /// constructor; later reads return the same object.
        /// </summary>
        public static LoginSettings Instance => instance ?? (instance = new LoginSettings());

        /// <summary>
        /// Get an independent settings instance
        /// </summary>
        public static LoginSettings CustomInstance => new LoginSettings();

        /// <summary>
        /// Base data folder as a string, always ending in a backslash.
        /// </summary>
        public static String DataFolder => GetDataFolder().ToString();

        private LoginSettings()
        {
            // The logger must exist before Refresh runs, because Refresh logs before it can
            // replace the logger. Only the first construction creates it.
            if (logger == null)
            {
                logger = new Logger(LogLevel.Error);
            }
            // Defaults have to be in place before Refresh, because Refresh reads Version through
            // GetString, which falls back to them.
            SetDefaults();
            Refresh();
        }

        private void SetDefaults()
        {
            defaults[SWIVELPORT] = "8080";
            defaults[SWIVELCONTEXT] = "sentry";
            defaults[SWIVELSSL] = true;
            defaults[ALLOW_DEFAULT_AUTHENTICATION] = false;
            defaults[ALLOW_OFFLINE_AUTHENTICATION] = false;
            defaults[PREFER_OFFLINE_AUTHENTICATION] = false;
            defaults[RENNENO_ALLOW_SELF_CERT] = true;
            defaults[SENTRY_VERSION] = VERSION_410;
            defaults[USE_SSO] = false;
            defaults[TEST_MODE] = true;
            defaults[IGNORE_DOMAIN_PREFIX] = true;
            defaults[IGNORE_DOMAIN_SUFFIX] = true;
            defaults[ALLOW_UNKNOWN_USERS_ONLINE] = false;
            defaults[ALLOW_UNKNOWN_USERS_OFFLINE] = false;
            defaults[ALLOW_ONE_UNKNOWN_USER_OFFLINE] = false;
            defaults[REQUIRE_FOR_LOCK_SCREEN] = false;
            defaults[ENABLE_CHANGE_PIN] = true;
            defaults[CODE_PAGE] = 0;
            defaults[SECURITY_PROTOCOL] = (int)SecureProtocol.TLS12;
            defaults[TURING_WIDTH_SCALE] = "100";
            defaults[TURING_HEIGHT_SCALE] = "100";
            defaults[TURING_POSITION_X] = "0";
            defaults[TURING_POSITION_Y] = "0";
            defaults[TURING_OFFSET_X] = "-100";
            defaults[TURING_OFFSET_Y] = "-100";
            defaults[SELECTED_CREDENTIAL] = "none";
            defaults[REMOTE_ONLY] = false;
            defaults[PASSWORD_CACHING] = false;
            defaults[CHECK_NETWORK_CHANGED] = false;
            defaults[RUN_TASKBAR] = false;
            defaults[DIRECT_ACCESS_MODE] = DirectAccessMode.Never.ToString();
            defaults[DIRECT_ACCESS_CREDENTIAL] = "requestless";
            defaults[DIRECT_ACCESS_INTERVAL] = 0;
            defaults[DA_FLAG] = false;
            defaults[ONE_TOUCH_TIMEOUT] = "60";
            defaults[LOGGING_LEVEL] = "0";
            defaults[BIOMETRIC_IDENTIFICATION] = false;
            defaults[USE_SC_TEXT] = false;
            defaults[MAX_OATH_USAGE] = 1;
            defaults[BIOMETRIC_READ] = "nitgen";
            defaults[LOCKOUT_COUNT] = 0;
            defaults[CACHE_SIZE] = 50;
            defaults[CACHE_SECRET] = "secret";
            defaults[SESSION_TIMEOUT] = 120;
            defaults[HTTP_TIMEOUT] = 10;
            defaults[WAIT_FOR_TIMEOUT] = false;
            defaults[LOGIN_VALIDITY_MINUTES] = 0;
            defaults[SKIP_ON_LOGIN] = false;
            defaults[SKIP_ON_LOCK] = false;
            defaults[SCREEN_SAVER_DELAY] = 0;
            defaults[PROXY_SERVER] = "";
            defaults[SHOW_IN_CRED_UI] = false;
            defaults[SHOW_OTC_IN_OTHER_USER] = true;
            defaults[USE_SENTRY_CHECKER] = false;
            defaults[RUN_ON_SUCCESS] = "";
            defaults[RUN_ON_SUCCESS_TRUSTED] = "";
            defaults[RUN_ON_SUCCESS_UNTRUSTED] = "";
            defaults[RUN_FOR_TRUSTED_USERS] = true;
            defaults[RUN_FOR_UNTRUSTED_USERS] = true;
            defaults[ACD_VERSION] = "";
        }
        #region Actual Data

        /// <summary>
        /// Reads the current key, or the old key if the current one is not valid, into data. It
        /// stamps the assembly version and rebuilds the logger from the loaded values.
        /// ScreenSaverDelay is loaded separately from the Windows Winlogon key.
        /// </summary>
        public void Refresh()
        {
            RegistryFolder winlogon = null;
            try
            {
                // Reset on every call, so Legacy reflects only the most recent read.
                Legacy = false;
                winlogon = RegistryFolder.FolderFromLocalMachine(WINLOGON_KEY, false, false);
                if (!winlogon.Valid)
                {
                    logger.LogDebug("Reading legacy settings", "Refresh");
                    Legacy = true;
                    winlogon = RegistryFolder.FolderFromLocalMachine(OLD_WINLOGON_KEY, false, false);
                }
                if (winlogon.Valid)
                {
                    logger.LogDebug("Interpreting settings", "Refresh");
                    // Values are copied into data only when a key was found; otherwise data keeps
                    // what it held and the getters fall back to defaults.
                    winlogon.ReadAllValues(data);

                    var version = GetType().Assembly.GetName().Version.ToString();
                    if (version != Version)
                    {
                        Version = version;
                    }
                    // Replaced only after the values are loaded, so the new logger is built from
                    // the settings just read.
                    logger = new Logger(this);
                }
            }
            finally
            {
                // Runs even if reading throws, so the registry handle of whichever key was opened
                // is released.
                winlogon?.Dispose();
            }
            using (RegistryFolder windows_winlogon = RegistryFolder.FolderFromLocalMachine(WINDOWS_LOGON_KEY, false, false))
            {
                // ScreenSaverDelay lives outside data and becomes 0 when the Windows key cannot be
                // opened or has no such value.
                ScreenSaverDelay = windows_winlogon.Valid ? windows_winlogon.GetInt(SCREEN_SAVER_DELAY, 0) : 0;
            }
        }

        /// <summary>
        /// Writes every entry in data to the current key, even when the settings were read from the
        /// old one. It then writes ScreenSaverDelay to the Windows Winlogon key.
        /// </summary>
        public void Save()
        {
            using (RegistryFolder winlogon = RegistryFolder.FolderFromLocalMachine(WINLOGON_KEY, true, true))
            {
                winlogon.WriteAllValues(data);
                // The settings now exist under the current key, so later reads are no longer
                // legacy.
                Legacy = false;
            }
            using (RegistryFolder windows_winlogon = RegistryFolder.FolderFromLocalMachine(WINDOWS_LOGON_KEY, true, true))
            {
                windows_winlogon.SetInt(SCREEN_SAVER_DELAY, ScreenSaverDelay);
            }
        }

        /// <summary>
        /// Checks data first, then defaults, then returns "". For example, with no stored port,
        /// RennenoPort returns "8080". A stored non-string value comes back through ToString, so a
        /// stored true reads as "True".
        /// </summary>
        private string GetString(String name)
        {
            if (data.ContainsKey(name) && data[name] != null)
            {
                return data[name].ToString();
            }
            else if (defaults.ContainsKey(name) && defaults[name] != null)
            {
                return defaults[name].ToString();
            }
            return "";
        }

        /// <summary>
        /// A null value is ignored and leaves any stored value in place. An empty string is stored,
        /// and GetString then returns it instead of the default.
        /// </summary>
        private void SetString(string name, string value)
        {
            if (value != null)
            {
                data[name] = value;
            }
        }

        /// <summary>
        /// Accepts a boxed int or any stored value whose text parses as an int. Otherwise it uses
        /// the default, but only if the default is itself an int; a string default yields 0. For
        /// example, a stored "abc" for HttpTimeout gives the default 10.
        /// </summary>
        private int GetInt(String name)
        {
            if (data.ContainsKey(name) && data[name] != null)
            {
                var v = data[name];
                if (v is int z)
                {
                    return z;
                }
                else if (int.TryParse(v.ToString(), out int val))
                {
                    return val;
                }
            }
            if (defaults.ContainsKey(name) && defaults[name] != null &&
                (defaults[name] is int defInt))
            {
                return defInt;
            }
            return 0;
        }

        /// <summary>
        /// Stores a boxed int, which GetInt returns directly.
        /// </summary>
        private void SetInt(string name, int value)
        {
            data[name] = value;
        }

        /// <summary>
        /// A stored int counts as true when non-zero. A string is tried as an int first, so "1" is
        /// true and "0" false, and then as "True" or "False" in any case. Text such as "yes" falls
        /// back to the default.
        /// </summary>
        private bool GetBool(string name)
        {
            if (data.ContainsKey(name) && data[name] != null)
            {
                var v = data[name];
                if (v is short || v is int)
                {
                    return (int)v != 0;
                }
                else if (int.TryParse(v.ToString(), out int iVal))
                {
                    return iVal != 0;
                }
                else if (bool.TryParse(v.ToString(), out bool val))
                {
                    return val;
                }
            }
            // The default counts only if it is a bool; a missing or non-bool default gives false.
            return defaults.ContainsKey(name) && (defaults[name] as bool? ?? false);
        }

        private void SetBool(String name, bool value)
        {
            data[name] = value;
        }

        /// <summary>
        /// Returns a stored array as it is, not a copy, so changing the result changes data. Any
        /// other stored value is split on "?+". Nothing stored gives an empty array, and defaults
        /// are never consulted.
        /// </summary>
        private String[] GetStringArray(String name)
        {
            if (data.ContainsKey(name) && data[name] != null)
            {
                var v = data[name];
                if (v is string[] arr)
                {
                    return arr;
                }
                return v.ToString().Split(new[] { "?+" }, StringSplitOptions.None);
            }
            return new string[0];
        }

        private void SetStringArray(string name, string[] value)
        {
            // Null becomes an empty array, so a cleared list is stored as empty rather than
            // removed.
            data[name] = value ?? new string[0];
        }

        /// <summary>
        /// Compared with and updated to the assembly version by Refresh.
        /// </summary>
        public String Version
        {
            get => GetString(ACD_VERSION);
            set => SetString(ACD_VERSION, value);
        }
        public String RennenoIP
        {
            get => GetString(SWIVELIP);
            set => SetString(SWIVELIP, value);
        }
        public String RennenoPort
        {
            get => GetString(SWIVELPORT);
            set => SetString(SWIVELPORT, value);
        }
        public String RennenoContext
        {
            get => GetString(SWIVELCONTEXT);
            set => SetString(SWIVELCONTEXT, value);
        }
        public bool UseSSO
        {
            get => GetBool(USE_SSO);
            set => SetBool(USE_SSO, value);
        }
        public String RennenoSSOServer
        {
            get => GetString(RENNENO_SSO_SERVER);
            set => SetString(RENNENO_SSO_SERVER, value);
        }
        public String RennenoSSOPort
        {
            get => GetString(RENNENO_SSO_PORT);
            set => SetString(RENNENO_SSO_PORT, value);
        }
        public String RennenoSSOContext
        {
            get => GetString(RENNENO_SSO_CONTEXT);
            set => SetString(RENNENO_SSO_CONTEXT, value);
        }
        /// <summary>
        /// Plaintext secret, decrypted lazily from EncryptedSecret and cached in the secret field
        /// until EncryptedSecret is assigned again.
        /// </summary>
        public String RennenoSecret
        {
            get
            {
                if (String.IsNullOrEmpty(secret))
                {
                    // Try to decrypt the encrypted secret
                    Crypto crypto = new Crypto();
                    try
                    {
                        // A BouncyCastle CryptoException is swallowed. The getter then returns the
                        // field unchanged, which is null or empty at that point, and the next read
                        // tries again.
                        secret = crypto.DecryptIdWithKey(EncryptedSecret, Crypto.OnlineEncryptionKey);
                    }
                    catch (Org.BouncyCastle.Crypto.CryptoException)
                    {
                    }
                }
                return secret;
            }
            set
            {
                // The order matters. Assigning EncryptedSecret clears the cache, so the plaintext
                // is cached only afterwards; done the other way round, the value just set would be
                // dropped.
                EncryptedSecret = new Crypto().EncryptStringWithKey(value, Crypto.OnlineEncryptionKey);
                secret = value;
            }
        }
        public String EncryptedSecret
        {
            get => GetString(RENNENO_SECRET_ENC);
            set
            {
                SetString(RENNENO_SECRET_ENC, value);
                // The cached plaintext is dropped here, so the next RennenoSecret read decrypts the
                // new value. SetString ignores null, so assigning null leaves the stored
                // ciphertext as it was.
                secret = null;
            }
        }
        /// <summary>
        /// Default true. It is read through GetBool, so a stored 0 or "False" turns it off.
        /// </summary>
        public bool RennenoSSL
        {
            get => GetBool(SWIVELSSL);
            set => SetBool(SWIVELSSL, value);
        }
        /// <summary>
        /// Default VERSION_410, which is 1040.
        /// </summary>
        public int SentryVersion
        {
            get => GetInt(SENTRY_VERSION);
            set => SetInt(SENTRY_VERSION, value);
        }
        public bool AllowDefaultAuthentication
        {
            get => GetBool(ALLOW_DEFAULT_AUTHENTICATION);
            set => SetBool(ALLOW_DEFAULT_AUTHENTICATION, value);
        }
        public bool AllowOfflineAuthentication
        {
            get => GetBool(ALLOW_OFFLINE_AUTHENTICATION);
            set => SetBool(ALLOW_OFFLINE_AUTHENTICATION, value);
        }
        public bool PreferOfflineAuthentication
        {
            get => GetBool(PREFER_OFFLINE_AUTHENTICATION);
            set => SetBool(PREFER_OFFLINE_AUTHENTICATION, value);
        }
        public bool RennenoAllowSelfCert
        {
            get => GetBool(RENNENO_ALLOW_SELF_CERT);
            set => SetBool(RENNENO_ALLOW_SELF_CERT, value);
        }
        public bool TestMode
        {
            get => GetBool(TEST_MODE);
            set => SetBool(TEST_MODE, value);
        }
        public bool IgnoreDomainPrefix
        {
            get => GetBool(IGNORE_DOMAIN_PREFIX);
            set => SetBool(IGNORE_DOMAIN_PREFIX, value);
        }
        public bool IgnoreDomainSuffix
        {
            get => GetBool(IGNORE_DOMAIN_SUFFIX);
            set => SetBool(IGNORE_DOMAIN_SUFFIX, value);
        }
        public bool AllowUnknownUsersOnline
        {
            get => GetBool(ALLOW_UNKNOWN_USERS_ONLINE);
            set => SetBool(ALLOW_UNKNOWN_USERS_ONLINE, value);
        }
        public bool AllowUnknownUsersOffline
        {
            get => GetBool(ALLOW_UNKNOWN_USERS_OFFLINE);
            set => SetBool(ALLOW_UNKNOWN_USERS_OFFLINE, value);
        }
        public bool AllowOneUnknownUserOffline
        {
            get => GetBool(ALLOW_ONE_UNKNOWN_USER_OFFLINE);
            set => SetBool(ALLOW_ONE_UNKNOWN_USER_OFFLINE, value);
        }
        /// <summary>
        /// Reads as true whenever PasswordCaching is on. The setter stores the value ORed with
        /// PasswordCaching, so setting false while caching is on still stores true. That true
        /// remains after caching is later switched off.
        /// </summary>
        public bool RequireForLockScreen
        {
            get => GetBool(REQUIRE_FOR_LOCK_SCREEN) || PasswordCaching;
            set => SetBool(REQUIRE_FOR_LOCK_SCREEN, value || PasswordCaching);
        }
        public bool EnableChangePin
        {
            get => GetBool(ENABLE_CHANGE_PIN);
            set => SetBool(ENABLE_CHANGE_PIN, value);
        }
        /// <summary>
        /// Default 0. It is exported and imported as an int.
        /// </summary>
        public int CodePage {
            get => GetInt(CODE_PAGE);
            set => SetInt(CODE_PAGE, value);
        }

        /// <summary>
        /// Bit flags, so several protocols combine into one int. For example, TLS11 | TLS12 is 4 +
        /// 8 = 12.
        /// </summary>
        [Flags]
        public enum SecureProtocol {
            None = 0,
            SSL3 = 1,
            TLS1 = 2,
            TLS11 = 4,
            TLS12 = 8
        }

        /// <summary>
        /// Kept as a plain int combination of SecureProtocol flags; the default is 8, which is
        /// TLS12 alone.
        /// </summary>
        public int SecurityProtocol {
            get => GetInt(SECURITY_PROTOCOL);
            set => SetInt(SECURITY_PROTOCOL, value);
        }

        /// <summary>
        /// Kept as text rather than an int, with the default "100". It is exported through its
        /// XML_CONFIG_ element name.
        /// </summary>
        public String TURingWidthScalePercent {
            get => GetString(TURING_WIDTH_SCALE);
            set => SetString(TURING_WIDTH_SCALE, value);
        }
        public String TURingHeightScalePercent {
            get => GetString(TURING_HEIGHT_SCALE);
            set => SetString(TURING_HEIGHT_SCALE, value);
        }
        /// <summary>
        /// Read through GetInt, which ignores string defaults, so this returns 0 when nothing is
        /// stored.
        /// </summary>
        public int TURingPositionX
        {
            get => GetInt(TURING_POSITION_X);
            set => SetInt(TURING_POSITION_X, value);
        }
        public int TURingOffsetX {
            get => GetInt(TURING_OFFSET_X);
            set => SetInt(TURING_OFFSET_X, value);
        }
        public int TURingPositionY
        {
            get => GetInt(TURING_POSITION_Y);
            set => SetInt(TURING_POSITION_Y, value);
        }
        public int TURingOffsetY {
            get => GetInt(TURING_OFFSET_Y);
            set => SetInt(TURING_OFFSET_Y, value);
        }
        public string SelectedCredential
        {
            get => GetString(SELECTED_CREDENTIAL);
            set => SetString(SELECTED_CREDENTIAL, value);
        }
        public bool RemoteOnly
        {
            get => GetBool(REMOTE_ONLY);
            set => SetBool(REMOTE_ONLY, value);
        }
        /// <summary>
        /// Also forces RequireForLockScreen to read as true while it is on.
        /// </summary>
        public bool PasswordCaching
        {
            get => GetBool(PASSWORD_CACHING);
            set => SetBool(PASSWORD_CACHING, value);
        }
        public bool CheckNetworkChanged
        {
            get => GetBool(CHECK_NETWORK_CHANGED);
            set => SetBool(CHECK_NETWORK_CHANGED, value);
        }
        public bool RunTaskbar
        {
            get => GetBool(RUN_TASKBAR);
            set => SetBool(RUN_TASKBAR, value);
        }
        public bool UseSCText
        {
            get => GetBool(USE_SC_TEXT);
            set => SetBool(USE_SC_TEXT, value);
        }
        
        /// <summary>
        /// Never less than 1. For example, a stored 0 or -3 reads as 1, while the stored value
        /// itself is kept.
        /// </summary>
        public int MaxOathUsage {
            get => Math.Max(GetInt(MAX_OATH_USAGE), 1);
            set => SetInt(MAX_OATH_USAGE, value);
        }

        /// <summary>
        /// Parsed case-insensitively, so "always" gives Always. Enum.TryParse also accepts numeric
        /// text such as "2" for AtInterval. Text that does not parse gives Never, and the setter
        /// stores the member name.
        /// </summary>
        public DirectAccessMode DirectAccess
        {
            get => Enum.TryParse(GetString(DIRECT_ACCESS_MODE), true, out DirectAccessMode mode) ? mode : DirectAccessMode.Never;
            set => SetString(DIRECT_ACCESS_MODE, value.ToString());
        }

        public int DirectAccessInterval
        {
            get => GetInt(DIRECT_ACCESS_INTERVAL);
            set => SetInt(DIRECT_ACCESS_INTERVAL, value);
        }
        public string DirectAccessCredential
        {
            get => GetString(DIRECT_ACCESS_CREDENTIAL);
            set => SetString(DIRECT_ACCESS_CREDENTIAL, value);
        }
        public string DirectAccessNetworkLocationServer
        {
            get => GetString(DA_NLS_NAME);
            set => SetString(DA_NLS_NAME, value);
        }
        public string DirectAccessDomainName
        {
            get => GetString(DA_DOMAIN_NAME);
            set => SetString(DA_DOMAIN_NAME, value);
        }
        public string DirectAccessInternetUrl
        {
            get => GetString(DA_INTERNET_URL);
            set => SetString(DA_INTERNET_URL, value);
        }
        public bool DirectAccessFlag
        {
            get => GetBool(DA_FLAG);
            set => SetBool(DA_FLAG, value);
        }
        public String OneTouchTimeout
        {
            get => GetString(ONE_TOUCH_TIMEOUT);
            set => SetString(ONE_TOUCH_TIMEOUT, value);
        }

        public int LoginValidityMinutes
        {
            get => GetInt(LOGIN_VALIDITY_MINUTES);
            set => SetInt(LOGIN_VALIDITY_MINUTES, value);
        }

        public bool SkipOnLogin
        {
            get => GetBool(SKIP_ON_LOGIN);
            set => SetBool(SKIP_ON_LOGIN, value);
        }

        public bool SkipOnLock
        {
            get => GetBool(SKIP_ON_LOCK);
            set => SetBool(SKIP_ON_LOCK, value);
        }

        /// <summary>
        /// Not kept in data. Refresh loads it from the Windows Winlogon key and Save writes it
        /// there.
        /// </summary>
        public int ScreenSaverDelay { get; set; }

        /// <summary>
        /// The stored array itself, as returned by GetStringArray.
        /// </summary>
        public String[] TrustedUsers => GetStringArray(TRUSTED_USERS);

        /// <summary>
        /// A new list built from the array, so changing it does not touch data until it is passed
        /// back to SetTrustedUsers.
        /// </summary>
        public List<String> TrustedUserList => TrustedUsers.ToList();

        public void SetTrustedUsers(string[] value)
        {
            SetStringArray(TRUSTED_USERS, value);
        }

        public void SetTrustedUsers(List<String> value)
        {
            SetTrustedUsers(value.ToArray());
        }
        /// <summary>
        /// Stores an empty array through SetStringArray's null handling, rather than removing the
        /// entry.
        /// </summary>
        public void ClearTrustedUsers()
        {
            SetStringArray(TRUSTED_USERS, null);
        }

        public string LoggingLevel
        {
            get => GetString(LOGGING_LEVEL);
            set => SetString(LOGGING_LEVEL, value);
        }

        public string BackgroundsFolder
        {
            get => GetString(BACKGROUNDS_FOLDER);
            set => SetString(BACKGROUNDS_FOLDER, value);
        }

        public string FontsFolder
        {
            get => GetString(FONTS_FOLDER);
            set => SetString(FONTS_FOLDER, value);
        }

        public String ProxyServer
        {
            get => GetString(PROXY_SERVER);
            set => SetString(PROXY_SERVER, value);
        }

        public bool ShowInCredentialUI
        {
            get => GetBool(SHOW_IN_CRED_UI);
            set => SetBool(SHOW_IN_CRED_UI, value);
        }

        public bool ShowOtcInOtherUser
        {
            get => GetBool(SHOW_OTC_IN_OTHER_USER);
            set => SetBool(SHOW_OTC_IN_OTHER_USER, value);
        }

        public bool UseSentryChecker
        {
            get => GetBool(USE_SENTRY_CHECKER);
            set => SetBool(USE_SENTRY_CHECKER, value);
        }

        public string RunOnSuccess
        {
            get => GetString(RUN_ON_SUCCESS);
            set => SetString(RUN_ON_SUCCESS, value);
        }

        public string RunOnSuccessTrusted
        {
            get => GetString(RUN_ON_SUCCESS_TRUSTED);
            set => SetString(RUN_ON_SUCCESS_TRUSTED, value);
        }

        public string RunOnSuccessUntrusted
        {
            get => GetString(RUN_ON_SUCCESS_UNTRUSTED);
            set => SetString(RUN_ON_SUCCESS_UNTRUSTED, value);
        }

        public bool RunForTrustedUsers
        {
            get => GetBool(RUN_FOR_TRUSTED_USERS);
            set => SetBool(RUN_FOR_TRUSTED_USERS, value);
        }

        public bool RunForUntrustedUsers
        {
            get => GetBool(RUN_FOR_UNTRUSTED_USERS);
            set => SetBool(RUN_FOR_UNTRUSTED_USERS, value);
        }

        #endregion Actual Data

        /// <summary>
        /// The path is CommonApplicationData followed by "CydaLix\AuthControl Desktop\", always
        /// ending in a backslash, for example "C:\ProgramData\CydaLix\AuthControl Desktop\". A
        /// separator is added after the system path only when it lacks one.
        /// </summary>
        private static StringBuilder GetDataFolder()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var dataFolder = new StringBuilder(appData);
            if (!appData.EndsWith("\\"))
            {
                dataFolder.Append("\\");
            }
            dataFolder.Append(RENNENO_KEY);
            dataFolder.Append("\\");
            dataFolder.Append(CRED_PROV_KEY);
            dataFolder.Append("\\");
            return dataFolder;
        }

        /// <summary>
        /// Appends folder to the base path exactly as given, with no separator handling. A null or
        /// empty folder returns the base path.
        /// </summary>
        public static String GetDataFolder(String folder)
        {
            StringBuilder dataFolder = GetDataFolder();
            if (string.IsNullOrEmpty(folder))
            {
                return dataFolder.ToString();
            }
            dataFolder.Append(folder);
            return dataFolder.ToString();
        }

        /// <summary>
        /// The Logs sub folder of the data folder. LoggingLocation, OfflineStringsLocation,
        /// OfflineOathLocation and BiometricLocation all build their paths the same way.
        /// </summary>
        public static String LoggingLocation => GetDataFolder("\\Logs");

        public static String OfflineStringsLocation => GetDataFolder("\\Strings");

        public static String OfflineOathLocation => GetDataFolder("\\MobileApp");

        public static String BiometricLocation => GetDataFolder("\\Biometric");

        /// <summary>
        /// True only when the last Refresh read the old key; Save sets it back to false.
        /// </summary>
        public bool Legacy { get; private set; } = false;

        /// <summary>
        /// Joins with "+?,", the separator that both XML trusted-user readers split on.
        /// </summary>
        private String GetTrustedUsersAsString()
        {
            return string.Join("+?,", TrustedUsers);
        }

        /// <summary>
        /// Replaces the list. A missing or empty element clears it. Otherwise the text is split on
        /// "+?,", empty pieces are dropped and names keep their letter case.
        /// </summary>
        private void SetTrustedUsers(XmlElement settingsElem, String ns, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem == null || string.IsNullOrEmpty(elem.InnerText))
            {
                ClearTrustedUsers();
            }
            else
            {
                String[] users = elem.InnerText.Split(new String[] { "+?," }, StringSplitOptions.RemoveEmptyEntries);
                SetTrustedUsers(new List<string>(users));
            }
        }

        /// <summary>
        /// Merges into the current list. A missing element changes nothing. With overwrite="true"
        /// the list is cleared first, so an overwrite element with empty text leaves it empty.
        /// </summary>
        private void UpdateTrustedUsers(XmlElement settingsElem, String ns, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem == null)
            {
                logger.LogDebug("No trusted users given", "UpdateTrustedUsers");
            }
            else
            {
                _ = bool.TryParse(elem.Attributes[OVERWRITE]?.Value, out bool overwrite);
                if (overwrite)
                {
                    logger.LogDebug("Trusted users cleared", "UpdateTrustedUsers");
                    ClearTrustedUsers();
                }

                var users = elem.InnerText;
                if (string.IsNullOrEmpty(users))
                {
                    logger.LogDebug("Empty trusted user list given", "UpdateTrustedUsers");
                }
                else
                {
                    // A copy of the current list; names are added to it and the result is stored
                    // once at the end.
                    var user_list = TrustedUserList;
                    // Incoming names are lower-cased before the ordinal Contains check. For
                    // example, with ["bob"] stored, "Alice+?,BOB" adds only "alice". A stored
                    // "Bob" would not match "bob", and both would then be kept.
                    foreach (string user in new List<string>(users.ToLower().Split(new String[] { "+?," }, StringSplitOptions.RemoveEmptyEntries)))
                    {
                        if (!string.IsNullOrEmpty(user) && !user_list.Contains(user))
                        {
                            user_list.Add(user);
                            logger.LogDebug($"Added trusted user {user}", "UpdateTrustedUsers");
                        }
                    }
                    SetTrustedUsers(user_list);
                }
            }
        }

        public string DefaultDomain
        {
            get => GetString(DEFAULT_DOMAIN);
            set => SetString(DEFAULT_DOMAIN, value);
        }

        public bool BiometricIdentification
        {
            get => GetBool(BIOMETRIC_IDENTIFICATION);
            set => SetBool(BIOMETRIC_IDENTIFICATION, value);
        }

        public string BiometricRead
        {
            get => GetString(BIOMETRIC_READ);
            set => SetString(BIOMETRIC_READ, value);
        }

        public string SuperUserPassword
        {
            get => GetString(SUPERUSER_PASSWORD);
            set => SetString(SUPERUSER_PASSWORD, value);
        }
        public int LockoutCount
        {
            get => GetInt(LOCKOUT_COUNT);
            set => SetInt(LOCKOUT_COUNT, value);
        }

        /// <summary>
        /// Used both as the Rijndael block size in bits and, divided by 8, as the byte length of
        /// the salt, IV and key.
        /// </summary>
        const int KEYSIZE = 256;
        const int KEY_BYTE_SIZE = KEYSIZE / 8;
        /// <summary>
        /// Number of PBKDF2 rounds that Rfc2898DeriveBytes runs when it turns the export password
        /// into a key.
        /// </summary>
        const int ITERATIONS = 1024;

        public string CacheSecret
        {
            get => GetString(CACHE_SECRET);
            set => SetString(CACHE_SECRET, value);
        }

        public int CachedStringCount
        {
            get => GetInt(CACHE_SIZE);
            set => SetInt(CACHE_SIZE, value);
        }
        public int SessionTimeout
        {
            get => GetInt(SESSION_TIMEOUT);
            set => SetInt(SESSION_TIMEOUT, value);
        }

        public int HttpTimeout
        {
            get => GetInt(HTTP_TIMEOUT);
            set => SetInt(HTTP_TIMEOUT, value);
        }

        public bool WaitForSentryTimeout
        {
            get => GetBool(WAIT_FOR_TIMEOUT);
            set => SetBool(WAIT_FOR_TIMEOUT, value);
        }

        public string OnlineId
        {
            get => GetString(ONLINE_IDENTIFIER);
            set => SetString(ONLINE_IDENTIFIER, value);
        }

        /// <summary>
        /// The GUID is formatted as "B", with braces and hyphens and 38 characters, then
        /// upper-cased. With a non-empty key, it is encrypted using the key's UTF-8 bytes as a
        /// password; otherwise it is stored as plain text.
        /// </summary>
        private void CreateRandomId(string name, string key)
        {
            Guid guid = Guid.NewGuid();
            String randomValue = guid.ToString("B").ToUpper();
            logger.LogDebug($"Created random {name}", "CreateRandomId");
            string value = string.IsNullOrEmpty(key) ? randomValue : new Crypto().EncryptStringWithPassword(randomValue, System.Text.Encoding.UTF8.GetBytes(key));
            SetString(name, value);
        }

        /// <summary>
        /// Same as the string overload, but it encrypts with a raw key. A null or empty key stores
        /// the GUID text unencrypted.
        /// </summary>
        private void CreateRandomId(string name, byte[] encryptionKey)
        {
            Guid guid = Guid.NewGuid();
            String randomValue = guid.ToString("B").ToUpper();
            logger.LogDebug($"Created random {name}", "CreateRandomId");
            String value = encryptionKey == null || encryptionKey.Length == 0 ?
                randomValue : new Crypto().EncryptStringWithKey(randomValue, encryptionKey);
            SetString(name, value);
        }

        /// <summary>
        /// With overwrite set, each element carries overwrite="true". UpdateFromFile then applies
        /// it even over values that are already present.
        /// </summary>
        private void SaveElement(XmlWriter xmlWriter, String name, String value, bool overwrite)
        {
            if (overwrite)
            {
                // If insisting that values overwrite, we need to set an attribute
                xmlWriter.WriteStartElement(name);
                xmlWriter.WriteAttributeString(OVERWRITE, "true");
                xmlWriter.WriteString(value);
                xmlWriter.WriteEndElement();
            }
            else
            {
                xmlWriter.WriteElementString(name, value);
            }
        }

        #region SaveSettings

        /// <summary>
        /// The StreamWriter replaces any existing file. CloseOutput is false, so the file is closed
        /// by the using block rather than by the XmlWriter.
        /// </summary>
        public void SaveToFile(string filename, bool overwrite = false, bool includeHidden = true)
        {
            using (StreamWriter file = new StreamWriter(filename))
            {
                // SaveToXml ends with Flush, which pushes the XmlWriter's buffered text into the
                // file before the using block closes it.
                XmlWriter xmlWriter = XmlWriter.Create(file, new XmlWriterSettings() { Indent = true, CloseOutput = false });
                SaveToXml(xmlWriter, overwrite, includeHidden);
            }
        }

        /// <summary>
        /// Child elements are written without a namespace argument, so they take the root's default
        /// namespace. That is the namespace the readers look up through the root's NamespaceURI.
        /// The secret is exported decrypted under "RennenoSecret", and the online id under
        /// "OnlineIdPlaintext". Booleans come out as "True" or "False", which bool.TryParse reads
        /// back.
        /// </summary>
        private void SaveToXml(XmlWriter xmlWriter, bool overwrite, bool includeHidden)
        {
            xmlWriter.WriteStartDocument();
            // Written with the namespace, which becomes the default namespace for every child that
            // SaveElement writes.
            xmlWriter.WriteStartElement(XML_CONFIG_ROOT, XML_CONFIG_NAMESPACE);
            SaveElement(xmlWriter, XML_CONFIG_SWIVELIP, RennenoIP, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SWIVELPORT, RennenoPort, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SWIVELCONTEXT, RennenoContext, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_USE_RENNENO_SSO, UseSSO.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RENNENO_SSO_SERVER, RennenoSSOServer, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RENNENO_SSO_PORT, RennenoSSOPort, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RENNENO_SSO_CONTEXT, RennenoSSOContext, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SWIVELSECRET, RennenoSecret, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SWIVELSSL, RennenoSSL.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SWIVELALLOWSELFCERT, RennenoAllowSelfCert.ToString(), overwrite);
            SaveElement(xmlWriter, XML_SENTRY_VERSION, SentryVersion.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_TESTMODE, TestMode.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ALLOW_DEFAULT_AUTHENTICATION, AllowDefaultAuthentication.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ALLOW_OFFLINE_AUTHENTICATION, AllowOfflineAuthentication.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_PREFER_OFFLINE_AUTHENTICATION, PreferOfflineAuthentication.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_IGNORE_DOMAIN_PREFIX, IgnoreDomainPrefix.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_IGNORE_DOMAIN_SUFFIX, IgnoreDomainSuffix.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ALLOW_UNKNOWN_USERS_ONLINE, AllowUnknownUsersOnline.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ALLOW_UNKNOWN_USERS_OFFLINE, AllowUnknownUsersOffline.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ALLOW_ONE_OFFLINE_AUTHENTICATION, AllowOneUnknownUserOffline.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_REQUIRE_FOR_LOCK_SCREEN, RequireForLockScreen.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ENABLE_CHANGE_PIN, EnableChangePin.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_CODE_PAGE, CodePage.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SECURITY_PROTOCOL, SecurityProtocol.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_HTTP_TIMEOUT, HttpTimeout.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_WAIT_FOR_TIMEOUT, WaitForSentryTimeout.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_TURING_WIDTH_SCALE, TURingWidthScalePercent.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_TURING_HEIGHT_SCALE, TURingHeightScalePercent.ToString(System.Globalization.CultureInfo.InvariantCulture), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SELECTED_CREDENTIAL, SelectedCredential, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_REMOTE_ONLY, RemoteOnly.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_PASSWORD_CACHING, PasswordCaching.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DIRECT_ACCESS_MODE, DirectAccess.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DIRECT_ACCESS_INTERVAL, DirectAccessInterval.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DIRECT_ACCESS_CREDENTIAL, DirectAccessCredential, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_USE_SC_TEXT, UseSCText.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_MAX_OATH_USAGE, MaxOathUsage.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DA_NLS_NAME, DirectAccessNetworkLocationServer, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DA_DOMAIN_NAME, DirectAccessDomainName, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DA_INTERNET_URL, DirectAccessInternetUrl, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ONE_TOUCH_TIMEOUT, OneTouchTimeout, overwrite);
            // Names joined with "+?,", matching the split in both XML readers.
            SaveElement(xmlWriter, XML_CONFIG_TRUSTED_USERS, GetTrustedUsersAsString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_DEFAULT_DOMAIN, DefaultDomain, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_LOGGING_LEVEL, LoggingLevel, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_BIOMETRIC_IDENTIFICATION, BiometricIdentification.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_BIOMETRIC_READ, BiometricRead, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SUPERUSER_PASSWORD, SuperUserPassword, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_CHECK_NETWORK_CHANGED, CheckNetworkChanged.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RUN_TASKBAR, RunTaskbar.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_LOGIN_VALIDITY_MINUTES, LoginValidityMinutes.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SKIP_ON_LOGIN, SkipOnLogin.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SKIP_ON_LOCK, SkipOnLock.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SCREEN_SAVER_DELAY, ScreenSaverDelay.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_PROXY_SERVER, ProxyServer, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SHOW_IN_CRED_UI, ShowInCredentialUI.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_SHOW_OTC_IN_OTHER_USER, ShowOtcInOtherUser.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_USE_SENTRY_CHECKER, UseSentryChecker.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RUN_ON_SUCCESS, RunOnSuccess, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RUN_ON_SUCCESS_TRUSTED, RunOnSuccessTrusted, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RUN_ON_SUCCESS_UNTRUSTED, RunOnSuccessUntrusted, overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RUN_FOR_TRUSTED_USERS, RunForTrustedUsers.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_RUN_FOR_UNTRUSTED_USERS, RunForUntrustedUsers.ToString(), overwrite);
            SaveElement(xmlWriter, XML_CONFIG_ONLINE_ID_PLAIN, OnlineId, overwrite);
            // Closes the root. The Flush that follows matters for both callers, because neither
            // disposes the XmlWriter.
            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
        }

        /// <summary>
        /// Output layout is salt (32 bytes), IV (32 bytes), then the ciphertext, all
        /// base64-encoded. For example, 100 bytes of text pad to 128 bytes of ciphertext, giving
        /// 192 bytes and 256 base64 characters.
        /// </summary>
        private String EncryptString(string text, string password)
        {
            var salt = new byte[KEY_BYTE_SIZE];
            using (var csprng = new RNGCryptoServiceProvider())
            {
                csprng.GetBytes(salt);
            }
            var IV = new byte[KEY_BYTE_SIZE];
            using (var csprng = new RNGCryptoServiceProvider())
            {
                csprng.GetBytes(IV);
            }
            // A fresh random salt on each call means the same text and password give a different
            // key and output each time; DecryptString reads the salt back from the front.
            var keyDerivationFunction = new Rfc2898DeriveBytes(password, salt, ITERATIONS);
            using (RijndaelManaged cipher = new RijndaelManaged())
            {
                // Rijndael with a 256-bit block needs a 32-byte IV, which is why the IV is as long
                // as the key.
                cipher.BlockSize = KEYSIZE;
                cipher.Mode = CipherMode.CBC;
                cipher.Padding = PaddingMode.PKCS7;
                ICryptoTransform encryptor = cipher.CreateEncryptor(keyDerivationFunction.GetBytes(KEY_BYTE_SIZE), IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // Salt and IV are written in plain form ahead of the ciphertext, so the
                    // decryptor can rebuild the key and IV.
                    msEncrypt.Write(salt, 0, KEY_BYTE_SIZE);
                    msEncrypt.Write(IV, 0, KEY_BYTE_SIZE);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            // The StreamWriter encodes the text as UTF-8 without a byte-order
                            // mark. Disposing it also disposes the CryptoStream, which writes the
                            // final padded block.
                            swEncrypt.Write(text);
                        }
                        // Read only after the writer is closed, so the padding block is included;
                        // MemoryStream.ToArray still works on a closed stream.
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Builds the XML in memory, unindented, and writes only the encrypted base64 text to the
        /// file, replacing any existing one. LoadFromFileEncrypted with the same password reverses
        /// it.
        /// </summary>
        public void SaveToFileEncrypted(string filename, string password, bool overwrite = false, bool includeHidden = true)
        {
            using (StringWriter text = new StringWriter())
            {
                XmlWriter xmlWriter = XmlWriter.Create(text);
                SaveToXml(xmlWriter, overwrite, includeHidden);

                using (StreamWriter file = new StreamWriter(filename))
                {
                    // text.ToString is taken after SaveToXml's Flush, so the whole document is
                    // included.
                    file.Write(EncryptString(text.ToString(), password));
                }
            }
        }

        #endregion SaveSettings

        #region LoadSettings

        /// <summary>
        /// Reads the whole file and applies every present element through LoadFromXml, replacing
        /// the current values. The result stays in memory until Save.
        /// </summary>
        public void LoadFromFile(string filename)
        {
            using (StreamReader file = new StreamReader(filename))
            {
                string text = file.ReadToEnd();

                XmlDocument xmlConfig = new XmlDocument();
                // With no resolver, the document cannot pull in external resources while loading.
                xmlConfig.XmlResolver = null;
                xmlConfig.LoadXml(text);
                // A document without a root element is rejected here, before any value is changed.
                XmlElement settingsElem = xmlConfig.DocumentElement ?? throw new XmlException("Empty Document");

                LoadFromXml(settingsElem);
            }
        }

        /// <summary>
        /// Elements that are present and parse replace the stored values. Missing, empty or
        /// unparsable ones leave the current values as they are. Trusted users is the exception: a
        /// missing element clears that list.
        /// </summary>
        private void LoadFromXml(XmlElement settingsElem)
        {
            var ns = settingsElem.NamespaceURI;
            ReadElementValue(settingsElem, ns, SWIVELIP, SWIVELIP);
            ReadElementValue(settingsElem, ns, SWIVELPORT, SWIVELPORT);
            ReadElementValue(settingsElem, ns, SWIVELCONTEXT, SWIVELCONTEXT);
            ReadElementBool(settingsElem, ns, USE_SSO, USE_SSO);
            ReadElementValue(settingsElem, ns, RENNENO_SSO_SERVER, RENNENO_SSO_SERVER);
            ReadElementValue(settingsElem, ns, RENNENO_SSO_PORT, RENNENO_SSO_PORT);
            ReadElementValue(settingsElem, ns, RENNENO_SSO_CONTEXT, RENNENO_SSO_CONTEXT);
            ReadElementValue(settingsElem, ns, RENNENO_SECRET_ENC, RENNENO_SECRET_ENC);
            // ReadElementValue writes straight into data and bypasses the EncryptedSecret setter,
            // so the cache has to be handled here by hand. When the file has no encrypted secret,
            // the plaintext RennenoSecret element (the one SaveToXml writes) is read into the
            // ciphertext slot. It is then passed through the RennenoSecret setter so it gets
            // encrypted for real.
            if (string.IsNullOrEmpty(EncryptedSecret))
            {
                // If we haven't got an encrypted secret, try to load a plaintext secret
                ReadElementValue(settingsElem, ns, RENNENO_SECRET_ENC, RENNENO_SECRET);
                // Ensure the secret is encrypted
                RennenoSecret = EncryptedSecret;
            } else
            {
                // Ensure the decrypted secret is not cached
                secret = null;
                // Force to empty if no secret specified
                if (string.IsNullOrEmpty(RennenoSecret))
                {
                    // Decryption either gave an empty result or failed, since a failure leaves the
                    // getter returning null. In both cases the stored ciphertext becomes ""
                    // through the setter, which also drops the cache.
                    EncryptedSecret = "";
                }
            }
            ReadElementBool(settingsElem, ns, SWIVELSSL, SWIVELSSL);
            ReadElementBool(settingsElem, ns, RENNENO_ALLOW_SELF_CERT, RENNENO_ALLOW_SELF_CERT);
            ReadElementInt(settingsElem, ns, SENTRY_VERSION, SENTRY_VERSION);
            ReadElementBool(settingsElem, ns, TEST_MODE, TEST_MODE);
            ReadElementBool(settingsElem, ns, ALLOW_DEFAULT_AUTHENTICATION, ALLOW_DEFAULT_AUTHENTICATION);
            ReadElementBool(settingsElem, ns, ALLOW_OFFLINE_AUTHENTICATION, ALLOW_OFFLINE_AUTHENTICATION);
            ReadElementBool(settingsElem, ns, PREFER_OFFLINE_AUTHENTICATION, PREFER_OFFLINE_AUTHENTICATION);
            ReadElementBool(settingsElem, ns, ALLOW_ONE_UNKNOWN_USER_OFFLINE, ALLOW_ONE_UNKNOWN_USER_OFFLINE);
            ReadElementBool(settingsElem, ns, IGNORE_DOMAIN_PREFIX, IGNORE_DOMAIN_PREFIX);
            ReadElementBool(settingsElem, ns, IGNORE_DOMAIN_SUFFIX, IGNORE_DOMAIN_SUFFIX);
            ReadElementBool(settingsElem, ns, ALLOW_UNKNOWN_USERS_ONLINE, ALLOW_UNKNOWN_USERS_ONLINE);
            ReadElementBool(settingsElem, ns, ALLOW_UNKNOWN_USERS_OFFLINE, ALLOW_UNKNOWN_USERS_OFFLINE);
            ReadElementBool(settingsElem, ns, REQUIRE_FOR_LOCK_SCREEN, REQUIRE_FOR_LOCK_SCREEN);
            ReadElementBool(settingsElem, ns, ENABLE_CHANGE_PIN, ENABLE_CHANGE_PIN);
            ReadElementInt(settingsElem, ns, CODE_PAGE, CODE_PAGE);
            ReadElementInt(settingsElem, ns, SECURITY_PROTOCOL, SECURITY_PROTOCOL);
            ReadElementInt(settingsElem, ns, HTTP_TIMEOUT, HTTP_TIMEOUT);
            // The element is looked up by its XML_CONFIG_ name, because its letter case differs
            // from the registry key it is stored under.
            ReadElementValue(settingsElem, ns, TURING_WIDTH_SCALE, XML_CONFIG_TURING_WIDTH_SCALE);
            ReadElementValue(settingsElem, ns, TURING_HEIGHT_SCALE, XML_CONFIG_TURING_HEIGHT_SCALE);
            ReadElementInt(settingsElem, ns, TURING_POSITION_X, TURING_POSITION_X);
            ReadElementInt(settingsElem, ns, TURING_OFFSET_X, TURING_OFFSET_X);
            ReadElementInt(settingsElem, ns, TURING_POSITION_Y, TURING_POSITION_Y);
            ReadElementInt(settingsElem, ns, TURING_OFFSET_Y, TURING_OFFSET_Y);
            ReadElementValue(settingsElem, ns, SELECTED_CREDENTIAL, SELECTED_CREDENTIAL);
            ReadElementBool(settingsElem, ns, REMOTE_ONLY, REMOTE_ONLY);
            ReadElementBool(settingsElem, ns, PASSWORD_CACHING, PASSWORD_CACHING);
            ReadElementValue(settingsElem, ns, DIRECT_ACCESS_MODE, DIRECT_ACCESS_MODE);
            ReadElementBool(settingsElem, ns, USE_SC_TEXT, USE_SC_TEXT);
            ReadElementInt(settingsElem, ns, MAX_OATH_USAGE, MAX_OATH_USAGE);
            // Removes a mode that does not parse, whether it came from this file or was already
            // stored, so reads fall back to the default "Never". For example, "Sometimes" is
            // removed and "always" is kept.
            if (data.ContainsKey(DIRECT_ACCESS_MODE) && !Enum.TryParse(data[DIRECT_ACCESS_MODE].ToString(), true, out DirectAccessMode mode))
            {
                data.Remove(DIRECT_ACCESS_MODE);
            }
            ReadElementValue(settingsElem, ns, DIRECT_ACCESS_CREDENTIAL, XML_CONFIG_DIRECT_ACCESS_CREDENTIAL);
            ReadElementInt(settingsElem, ns, DIRECT_ACCESS_INTERVAL, DIRECT_ACCESS_INTERVAL);
            ReadElementValue(settingsElem, ns, DA_NLS_NAME, XML_CONFIG_DA_NLS_NAME);
            ReadElementValue(settingsElem, ns, DA_DOMAIN_NAME, XML_CONFIG_DA_DOMAIN_NAME);
            ReadElementValue(settingsElem, ns, DA_INTERNET_URL, XML_CONFIG_DA_INTERNET_URL);
            ReadElementValue(settingsElem, ns, ONE_TOUCH_TIMEOUT, ONE_TOUCH_TIMEOUT);
            // Replace semantics, unlike UpdateTrustedUsers in UpdateFromFile.
            SetTrustedUsers(settingsElem, ns, TRUSTED_USERS);
            ReadElementValue(settingsElem, ns, DEFAULT_DOMAIN, DEFAULT_DOMAIN);
            ReadElementValue(settingsElem, ns, LOGGING_LEVEL, LOGGING_LEVEL);
            ReadElementBool(settingsElem, ns, BIOMETRIC_IDENTIFICATION, BIOMETRIC_IDENTIFICATION);
            ReadElementValue(settingsElem, ns, BIOMETRIC_READ, XML_CONFIG_BIOMETRIC_READ);
            ReadElementValue(settingsElem, ns, SUPERUSER_PASSWORD, XML_CONFIG_SUPERUSER_PASSWORD);
            ReadElementBool(settingsElem, ns, CHECK_NETWORK_CHANGED, XML_CONFIG_CHECK_NETWORK_CHANGED);
            ReadElementBool(settingsElem, ns, RUN_TASKBAR, XML_CONFIG_RUN_TASKBAR);
            ReadElementInt(settingsElem, ns, LOGIN_VALIDITY_MINUTES, LOGIN_VALIDITY_MINUTES);
            ReadElementBool(settingsElem, ns, SKIP_ON_LOGIN, SKIP_ON_LOGIN);
            ReadElementBool(settingsElem, ns, SKIP_ON_LOCK, SKIP_ON_LOCK);
            ReadElementInt(settingsElem, ns, SCREEN_SAVER_DELAY, SCREEN_SAVER_DELAY);
            // The online id is taken from the OnlineIdPlaintext element and stored as the text it
            // holds.
            ReadElementValue(settingsElem, ns, ONLINE_IDENTIFIER, XML_CONFIG_ONLINE_ID_PLAIN);
            ReadElementValue(settingsElem, ns, PROXY_SERVER, PROXY_SERVER);
            ReadElementBool(settingsElem, ns, SHOW_IN_CRED_UI, SHOW_IN_CRED_UI);
            ReadElementBool(settingsElem, ns, SHOW_OTC_IN_OTHER_USER, SHOW_OTC_IN_OTHER_USER);
            ReadElementBool(settingsElem, ns, USE_SENTRY_CHECKER, USE_SENTRY_CHECKER);
            ReadElementValue(settingsElem, ns, RUN_ON_SUCCESS, RUN_ON_SUCCESS);
            ReadElementValue(settingsElem, ns, RUN_ON_SUCCESS_TRUSTED, RUN_ON_SUCCESS_TRUSTED);
            ReadElementValue(settingsElem, ns, RUN_ON_SUCCESS_UNTRUSTED, RUN_ON_SUCCESS_UNTRUSTED);
            ReadElementBool(settingsElem, ns, RUN_FOR_TRUSTED_USERS, RUN_FOR_TRUSTED_USERS);
            ReadElementBool(settingsElem, ns, RUN_FOR_UNTRUSTED_USERS, RUN_FOR_UNTRUSTED_USERS);
        }

        /// <summary>
        /// Reverses EncryptString. The first 32 bytes are the salt, the next 32 the IV and the rest
        /// the ciphertext. The key is derived again from the password and salt with the same 1024
        /// rounds.
        /// </summary>
        private String DecryptString(string text, string password)
        {
            // Text that is not valid base64 throws a FormatException here.
            var encryptedBytes = Convert.FromBase64String(text);

            var saltStringBytes = encryptedBytes.Take(KEY_BYTE_SIZE).ToArray();
            var ivStringBytes = encryptedBytes.Skip(KEY_BYTE_SIZE).Take(KEY_BYTE_SIZE).ToArray();
            var cipherTextBytes = encryptedBytes.Skip(KEY_BYTE_SIZE * 2).Take(encryptedBytes.Length - (KEY_BYTE_SIZE * 2)).ToArray();

            using (RijndaelManaged cipher = new RijndaelManaged())
            {
                var keyDerivationFunction = new Rfc2898DeriveBytes(password, saltStringBytes, ITERATIONS);
                var keyBytes = keyDerivationFunction.GetBytes(KEY_BYTE_SIZE);
                cipher.BlockSize = KEYSIZE;
                cipher.Mode = CipherMode.CBC;
                cipher.Padding = PaddingMode.PKCS7;
                // With a wrong password the derived key differs, and decryption then usually fails
                // on the PKCS7 padding check with a CryptographicException.
                ICryptoTransform decryptor = cipher.CreateDecryptor(keyBytes, ivStringBytes);
                using (MemoryStream msDecrypt = new MemoryStream(cipherTextBytes))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // The bytes are decoded as UTF-8, which matches the encoding
                            // EncryptString used to write them.
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The whole file is taken as base64 ciphertext and decrypted with the password. The
        /// resulting XML is then applied with the same replace semantics as LoadFromFile.
        /// </summary>
        public void LoadFromFileEncrypted(string filename, string password)
        {
            using (StreamReader file = new StreamReader(filename))
            {
                string text = file.ReadToEnd();

                XmlDocument xmlConfig = new XmlDocument();
                xmlConfig.XmlResolver = null;
                xmlConfig.LoadXml(DecryptString(text, password));
                XmlElement settingsElem = xmlConfig.DocumentElement ?? throw new XmlException("Empty Document");

                LoadFromXml(settingsElem);
            }
        }

        /// <summary>
        /// Merges a plain XML file. A present, non-empty element is applied only when its key is
        /// not yet in data or when it carries overwrite="true". Values already read from the
        /// registry count as present.
        /// </summary>
        public void UpdateFromFile(string filename)
        {
            using (StreamReader file = new StreamReader(filename))
            {
                string text = file.ReadToEnd();

                XmlDocument xmlConfig = new XmlDocument();
                xmlConfig.XmlResolver = null;
                xmlConfig.LoadXml(text);
                XmlElement settingsElem = xmlConfig.DocumentElement ?? throw new XmlException("Empty Document");
                String ns = settingsElem.NamespaceURI;

                // For example, with RennenoIP already stored, <RennenoIP>host</RennenoIP> is
                // ignored, while <RennenoIP overwrite="true">host</RennenoIP> replaces it.
                UpdateElementValue(settingsElem, ns, SWIVELIP, SWIVELIP);
                UpdateElementValue(settingsElem, ns, SWIVELPORT, SWIVELPORT);
                UpdateElementValue(settingsElem, ns, SWIVELCONTEXT, SWIVELCONTEXT);
                UpdateElementBool(settingsElem, ns, USE_SSO, USE_SSO);
                UpdateElementValue(settingsElem, ns, RENNENO_SSO_SERVER, RENNENO_SSO_SERVER);
                UpdateElementValue(settingsElem, ns, RENNENO_SSO_PORT, RENNENO_SSO_PORT);
                UpdateElementValue(settingsElem, ns, RENNENO_SSO_CONTEXT, RENNENO_SSO_CONTEXT);
                UpdateElementValue(settingsElem, ns, RENNENO_SECRET_ENC, RENNENO_SECRET_ENC);
                // UpdateElementValue bypasses the EncryptedSecret setter, so the cached plaintext
                // is dropped here by hand.
                secret = null;
                // This is the same plaintext fallback as in LoadFromXml. The RennenoSecret element
                // is read into the ciphertext slot and then encrypted in place. Assigning through
                // EncryptedSecret also drops the cached plaintext.
                if (string.IsNullOrEmpty(EncryptedSecret))
                {
                    UpdateElementValue(settingsElem, ns, RENNENO_SECRET_ENC, RENNENO_SECRET);
                    // EncryptedSecret briefly holds the plaintext that was read from the
                    // RennenoSecret element. Here that plaintext is encrypted and stored back
                    // under the same key.
                    EncryptedSecret = new Crypto().EncryptStringWithKey(EncryptedSecret, Crypto.OnlineEncryptionKey);
                }
                UpdateElementBool(settingsElem, ns, SWIVELSSL, SWIVELSSL);
                UpdateElementInt(settingsElem, ns, SENTRY_VERSION, SENTRY_VERSION);
                UpdateElementBool(settingsElem, ns, RENNENO_ALLOW_SELF_CERT, RENNENO_ALLOW_SELF_CERT);
                UpdateElementBool(settingsElem, ns, TEST_MODE, TEST_MODE);
                UpdateElementBool(settingsElem, ns, ALLOW_DEFAULT_AUTHENTICATION, ALLOW_DEFAULT_AUTHENTICATION);
                UpdateElementBool(settingsElem, ns, ALLOW_OFFLINE_AUTHENTICATION, ALLOW_OFFLINE_AUTHENTICATION);
                UpdateElementBool(settingsElem, ns, PREFER_OFFLINE_AUTHENTICATION, PREFER_OFFLINE_AUTHENTICATION);
                UpdateElementBool(settingsElem, ns, ALLOW_ONE_UNKNOWN_USER_OFFLINE, ALLOW_ONE_UNKNOWN_USER_OFFLINE);
                UpdateElementBool(settingsElem, ns, IGNORE_DOMAIN_PREFIX, IGNORE_DOMAIN_PREFIX);
                UpdateElementBool(settingsElem, ns, IGNORE_DOMAIN_SUFFIX, IGNORE_DOMAIN_SUFFIX);
                UpdateElementBool(settingsElem, ns, ALLOW_UNKNOWN_USERS_ONLINE, ALLOW_UNKNOWN_USERS_ONLINE);
                UpdateElementBool(settingsElem, ns, ALLOW_UNKNOWN_USERS_OFFLINE, ALLOW_UNKNOWN_USERS_OFFLINE);
                UpdateElementBool(settingsElem, ns, REQUIRE_FOR_LOCK_SCREEN, REQUIRE_FOR_LOCK_SCREEN);
                UpdateElementBool(settingsElem, ns, ENABLE_CHANGE_PIN, ENABLE_CHANGE_PIN);
                UpdateElementInt(settingsElem, ns, CODE_PAGE, CODE_PAGE);
                UpdateElementInt(settingsElem, ns, SECURITY_PROTOCOL, SECURITY_PROTOCOL);
                UpdateElementInt(settingsElem, ns, HTTP_TIMEOUT, HTTP_TIMEOUT);
                UpdateElementValue(settingsElem, ns, TURING_WIDTH_SCALE, XML_CONFIG_TURING_WIDTH_SCALE);
                UpdateElementValue(settingsElem, ns, TURING_HEIGHT_SCALE, XML_CONFIG_TURING_HEIGHT_SCALE);
                UpdateElementValue(settingsElem, ns, SELECTED_CREDENTIAL, SELECTED_CREDENTIAL);
                UpdateElementBool(settingsElem, ns, REMOTE_ONLY, REMOTE_ONLY);
                UpdateElementBool(settingsElem, ns, PASSWORD_CACHING, PASSWORD_CACHING);
                UpdateElementValue(settingsElem, ns, DIRECT_ACCESS_MODE, DIRECT_ACCESS_MODE);
                UpdateElementBool(settingsElem, ns, USE_SC_TEXT, USE_SC_TEXT);
                UpdateElementInt(settingsElem, ns, MAX_OATH_USAGE, MAX_OATH_USAGE);
                // Same clean-up of an unparsable mode as in LoadFromXml, so a bad merged value
                // does not linger.
                if (data.ContainsKey(DIRECT_ACCESS_MODE) && !Enum.TryParse(data[DIRECT_ACCESS_MODE].ToString(), true, out DirectAccessMode mode))
                {
                    data.Remove(DIRECT_ACCESS_MODE);
                }
                UpdateElementValue(settingsElem, ns, DIRECT_ACCESS_CREDENTIAL, XML_CONFIG_DIRECT_ACCESS_CREDENTIAL);
                UpdateElementInt(settingsElem, ns, DIRECT_ACCESS_INTERVAL, DIRECT_ACCESS_INTERVAL);
                UpdateElementValue(settingsElem, ns, DA_NLS_NAME, XML_CONFIG_DA_NLS_NAME);
                UpdateElementValue(settingsElem, ns, DA_DOMAIN_NAME, XML_CONFIG_DA_DOMAIN_NAME);
                UpdateElementValue(settingsElem, ns, DA_INTERNET_URL, XML_CONFIG_DA_INTERNET_URL);
                UpdateElementValue(settingsElem, ns, ONE_TOUCH_TIMEOUT, ONE_TOUCH_TIMEOUT);
                // Merge semantics: names are added to the list, and it is cleared first only when
                // the element is marked overwrite.
                UpdateTrustedUsers(settingsElem, ns, TRUSTED_USERS);
                UpdateElementValue(settingsElem, ns, DEFAULT_DOMAIN, DEFAULT_DOMAIN);
                UpdateElementValue(settingsElem, ns, LOGGING_LEVEL, LOGGING_LEVEL);
                UpdateElementBool(settingsElem, ns, BIOMETRIC_IDENTIFICATION, BIOMETRIC_IDENTIFICATION);
                UpdateElementValue(settingsElem, ns, BIOMETRIC_READ, XML_CONFIG_BIOMETRIC_READ);
                UpdateElementValue(settingsElem, ns, SUPERUSER_PASSWORD, XML_CONFIG_SUPERUSER_PASSWORD);
                UpdateElementBool(settingsElem, ns, CHECK_NETWORK_CHANGED, XML_CONFIG_CHECK_NETWORK_CHANGED);
                UpdateElementBool(settingsElem, ns, RUN_TASKBAR, XML_CONFIG_RUN_TASKBAR);
                UpdateElementInt(settingsElem, ns, LOGIN_VALIDITY_MINUTES, LOGIN_VALIDITY_MINUTES);
                UpdateElementBool(settingsElem, ns, SKIP_ON_LOGIN, SKIP_ON_LOGIN);
                UpdateElementBool(settingsElem, ns, SKIP_ON_LOCK, SKIP_ON_LOCK);
                UpdateElementInt(settingsElem, ns, SCREEN_SAVER_DELAY, SCREEN_SAVER_DELAY);
                UpdateElementValue(settingsElem, ns, ONLINE_IDENTIFIER, XML_CONFIG_ONLINE_ID_PLAIN);
                UpdateElementValue(settingsElem, ns, PROXY_SERVER, PROXY_SERVER);
                UpdateElementBool(settingsElem, ns, SHOW_IN_CRED_UI, SHOW_IN_CRED_UI);
                UpdateElementBool(settingsElem, ns, SHOW_OTC_IN_OTHER_USER, SHOW_OTC_IN_OTHER_USER);
                UpdateElementBool(settingsElem, ns, USE_SENTRY_CHECKER, USE_SENTRY_CHECKER);
                UpdateElementValue(settingsElem, ns, RUN_ON_SUCCESS, RUN_ON_SUCCESS);
                UpdateElementValue(settingsElem, ns, RUN_ON_SUCCESS_TRUSTED, RUN_ON_SUCCESS_TRUSTED);
                UpdateElementValue(settingsElem, ns, RUN_ON_SUCCESS_UNTRUSTED, RUN_ON_SUCCESS_UNTRUSTED);
                UpdateElementBool(settingsElem, ns, RUN_FOR_TRUSTED_USERS, RUN_FOR_TRUSTED_USERS);
                UpdateElementBool(settingsElem, ns, RUN_FOR_UNTRUSTED_USERS, RUN_FOR_UNTRUSTED_USERS);
            }
        }
        #endregion LoadSettings
        /// <summary>
        /// Returns the location if it exists or can be created. If creating it fails, it drops the
        /// last path segment and tries again, so the nearest creatable ancestor is returned. If
        /// that never works, it tries defaultLocation. An empty location returns "".
        /// </summary>
        private static String ValidateLocation(String location, String defaultLocation)
        {
            if (string.IsNullOrEmpty(location))
            {
                return "";
            }
            if (Directory.Exists(location))
            {
                return location;
            }
            // len only ends the loop when it falls to 0 or below. The break below handles a path
            // with no separator left.
            for (int len = location.Length; len > 0; )
            {
                try
                {
                    Directory.CreateDirectory(location);
                    return location;
                }
                catch
                {
                    // For example, if "D:\a\b\c" cannot be created, the next try is "D:\a\b", then
                    // "D:\a", then "D:".
                    len = location.LastIndexOf('\\');
                    // A trailing separator is skipped. For "D:\a\b\", the last backslash is the
                    // final character, so the cut is made at the one before it, giving "D:\a".
                    if (len == (location.Length - 1))
                    {
                        len = location.Substring(0, location.Length - 1).LastIndexOf('\\');
                    }
                    if (len >= 0)
                    {
                        location = location.Substring(0, len);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // The second argument is "", so a default that also fails cannot recurse further and
            // ends with "".
            return ValidateLocation(defaultLocation, "");
        }

        /// <summary>
        /// A missing element, empty text or text that int.TryParse rejects leaves data unchanged; a
        /// valid value is stored as a boxed int.
        /// </summary>
        private void ReadElementInt(XmlElement settingsElem, string ns, String fieldName, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem != null && !string.IsNullOrEmpty(elem.InnerText) && int.TryParse(elem.InnerText, out int ival))
            {
                data[fieldName] = ival;
            }
        }

        /// <summary>
        /// bool.TryParse accepts only "True" or "False" in any case, so an element holding "1" is
        /// ignored here, even though GetBool would accept "1" from the registry.
        /// </summary>
        private void ReadElementBool(XmlElement settingsElem, string ns, String fieldName, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem != null && !string.IsNullOrEmpty(elem.InnerText) && bool.TryParse(elem.InnerText, out bool val))
            {
                data[fieldName] = val;
            }
        }

        /// <summary>
        /// The text is stored as it is, with no trimming or validation; empty text is skipped
        /// rather than clearing the value.
        /// </summary>
        private void ReadElementValue(XmlElement settingsElem, string ns, String fieldName, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem != null && !string.IsNullOrEmpty(elem.InnerText))
            {
                data[fieldName] = elem.InnerText;
            }
        }

        /// <summary>
        /// Does nothing for a missing or empty element. Otherwise it writes only when the key is
        /// absent from data or the element is marked overwrite.
        /// </summary>
        private void UpdateElementValue(XmlElement settingsElem, string ns, String fieldName, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem == null)
            {
                return;
            }
            var value = elem.InnerText;
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            _ = bool.TryParse(elem.Attributes[OVERWRITE]?.Value, out bool overwrite);
            if (overwrite || !data.ContainsKey(fieldName))
            {
                data[fieldName] = value;
            }
        }

        /// <summary>
        /// The same rules as UpdateElementValue. Text that is not "True" or "False" is dropped even
        /// when the element is marked overwrite.
        /// </summary>
        private void UpdateElementBool(XmlElement settingsElem, string ns, String fieldName, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem == null)
            {
                return;
            }
            var value = elem.InnerText;
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            _ = bool.TryParse(elem.Attributes[OVERWRITE]?.Value, out bool overwrite);
            if (overwrite || !data.ContainsKey(fieldName))
            {
                if (bool.TryParse(value, out var val))
                {
                    data[fieldName] = val;
                }
            }
        }

        /// <summary>
        /// The same rules as UpdateElementValue. Text that is not an int is dropped even when the
        /// element is marked overwrite.
        /// </summary>
        private void UpdateElementInt(XmlElement settingsElem, string ns, String fieldName, String elemName)
        {
            XmlElement elem = settingsElem[elemName, ns];
            if (elem == null)
            {
                return;
            }
            var value = elem.InnerText;
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            _ = bool.TryParse(elem.Attributes[OVERWRITE]?.Value, out bool overwrite);
            if (overwrite || !data.ContainsKey(fieldName))
            {
                if (int.TryParse(value, out var val))
                {
                    data[fieldName] = val;
                }
            }
        }

        /// <summary>
        /// Looks up processes by name without the ".exe" extension and counts a match from any
        /// session.
        /// </summary>
        private static bool CheckTaskbarRunning() => Process.GetProcessesByName(TASKBAR_PROC).Length != 0;

        private const String TASKBAR_PROC = "AuthControlDesktopTaskBar";

        /// <summary>
        /// Writes "stop" to the taskbar's named pipe on this machine and returns true once the
        /// bytes are sent, without waiting for the process to exit. It returns false only if
        /// connecting times out, and other pipe errors propagate to the caller.
        /// </summary>
        public static bool StopTaskbar()
        {
            if (!CheckTaskbarRunning())
            {
                Logger.Instance.LogTrace("Taskbar not running", "StopTaskbar");
                return true;
            }
            try
            {
                Logger.Instance.LogTrace("Attempting to stop taskbar", "StopTaskbar");
                using (var pipe = new NamedPipeClientStream(".", TASKBAR_PROC, PipeDirection.Out, PipeOptions.None))
                {
                    // Waits up to 5000 milliseconds for the pipe server to accept the connection.
                    pipe.Connect(5000);
                    byte[] message = Encoding.UTF8.GetBytes("stop");
                    pipe.Write(message, 0, message.Length);
                    pipe.Flush();
                    pipe.Close();
                }
            }
            catch (TimeoutException)
            {
                Logger.Instance.LogTrace("Failed to stop taskbar", "StopTaskbar");
                return false;
            }
            Logger.Instance.LogTrace("Taskbar stopped (allegedly)", "StopTaskbar");
            return true;
        }

        /// <summary>
        /// Returns true when the taskbar is already running or Process.Start does not throw. It
        /// returns false when the program file is missing or starting it fails.
        /// </summary>
        public static bool StartTaskbar()
        {
            if (CheckTaskbarRunning())
            {
                Logger.Instance.LogTrace("Taskbar already running", "StartTaskbar");
                return true;
            }
            // The program is expected next to the running application. No separator is added, so
            // this depends on BaseDirectory ending in one.
            String progPath = AppDomain.CurrentDomain.BaseDirectory + @"AuthControlDesktopTaskBar.exe";
            if (File.Exists(progPath))
            {
                Logger.Instance.LogTrace("Attempting to start Taskbar", "StartTaskbar");
                try
                {
                    var process = new Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = progPath,
                            UseShellExecute = true
                        }
                    };
                    process.Start();
                    Logger.Instance.LogTrace("Taskbar started", "StartTaskbar");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogTrace($"Taskbar start error: {ex.Message}\n{ex.StackTrace}", "StartTaskbar");
                    return false;
                }
            }
            else
            {
                Logger.Instance.LogTrace($"Taskbar program {progPath} does not exist", "StartTaskbar");
                return false;
            }
        }

        /// <summary>
        /// Restores the server secret and online id from the "ACD Saved" key into memory only;
        /// nothing is written until Save. The saved secret is treated as plaintext and encrypted by
        /// the RennenoSecret setter. An empty saved secret leaves the current one in place, but
        /// OnlineId is always replaced, with "" when the value is missing.
        /// </summary>
        public void GetSavedEncryptedSettings()
        {
            using (RegistryFolder savedFolder = RegistryFolder.FolderFromLocalMachine(SAVED_KEY, true, false))
            {
                if (savedFolder == null || !savedFolder.Valid)
                {
                    System.Console.Out.WriteLine("No saved settings to restore");
                    return;
                }
                // This local variable hides the cached secret field, but the assignment below goes
                // through the property, which updates both the ciphertext in data and the field.
                var secret = savedFolder.GetString(RENNENO_SECRET, "");
                if (!string.IsNullOrEmpty(secret))
                {
                    RennenoSecret = secret;
                }
                OnlineId = savedFolder.GetString(ONLINE_IDENTIFIER, "");
            }
        }

        /// <summary>
        /// Stored by member name rather than by number. DirectAccess parses the name back and
        /// treats any unknown text as Never.
        /// </summary>
        public enum DirectAccessMode
        {
            Never = 0,
            Always = 1,
            AtInterval = 2
        }
    }
}
