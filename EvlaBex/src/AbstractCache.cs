/*
 * Builds per-user cache file paths under the machine-wide application data folder, optionally
 * creating each directory level on the way. GetCacheFileForUser adds an escaped username and
 * ".cache" to the folder from GetCacheFolder, which extends the path from GetDataFolder. The
 * create flag passes down the whole chain, so existence checks can build a path without making
 * directories.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;

namespace EvlaBex {
	public abstract partial class AbstractCache {

		protected const string APPDATA_FOLDER = "\\Renneno Secure";
		protected const string CREDENTIAL_FOLDER = "\\AuthControl Desktop";
		protected const string OLD_CREDENTIAL_FOLDER = "\\Credential Provider";
		public string Username { get; }

		protected AbstractCache (string username) {
			this.Username = username;
		}

		protected static string GetFolderForUsername (string username) {
			StringBuilder safeFolder = new StringBuilder (username);
			// Runs first, so only the user's own underscores are escaped and no two names meet:
			// "a:b" becomes "a_cb", while "a_cb" becomes "a_ucb".
			safeFolder.Replace ("_", "_u");
			safeFolder.Replace ("\"", "_s");
			safeFolder.Replace ("\\", "_b");
			safeFolder.Replace ("/", "_f");
			safeFolder.Replace (":", "_c");
			safeFolder.Replace ("*", "_a");
			safeFolder.Replace ("?", "_q");
			safeFolder.Replace ("<", "_l");
			safeFolder.Replace (">", "_g");
			safeFolder.Replace ("|", "_p");
			return safeFolder.ToString ();
		}

		protected static string GetCacheFileForUser (string folder, string username, bool create = true) {
			StringBuilder credentialFolder = GetCacheFolder (folder, create);
			string safeFolder = GetFolderForUsername (username);
			credentialFolder.Append ("\\");
			credentialFolder.Append (safeFolder);
			credentialFolder.Append (".cache");
			return credentialFolder.ToString ();
		}

		/// <summary>
		/// folderName is appended as given, so it needs a leading backslash like the constants
		/// above.
		/// </summary>
		protected static StringBuilder GetCacheFolder (string folderName, bool create = true) {
			StringBuilder credentialFolder = GetDataFolder (CREDENTIAL_FOLDER, create);
			credentialFolder.Append (folderName);
			if (create) {
				Directory.CreateDirectory (credentialFolder.ToString ());
			}
			return credentialFolder;
		}

		/// <summary>
		/// Returns the common application data path plus APPDATA_FOLDER plus topFolder, creating
		/// the parent before the child when create is true.
		/// </summary>
		private static StringBuilder GetDataFolder (string topFolder, bool create) {
			StringBuilder appDataFolder = new StringBuilder ();
			appDataFolder.Append (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData));
			appDataFolder.Append (APPDATA_FOLDER);
			if (create) {
				Directory.CreateDirectory (appDataFolder.ToString ());
			}
			appDataFolder.Append (topFolder);
			if (create) {
				Directory.CreateDirectory (appDataFolder.ToString ());
			}

			return appDataFolder;
		}

		public static string DataFolder {
			get {
				return GetDataFolder (CREDENTIAL_FOLDER, true).ToString ();
			}
		}

		/// <summary>
		/// Passes create false, so reading the old location never makes it on disk.
		/// </summary>
		public static string OldDataFolder {
			get {
				return GetDataFolder (OLD_CREDENTIAL_FOLDER, false).ToString ();
			}
		}

		/// <summary>
		/// Passes create false, so checking for a file never creates folders.
		/// </summary>
		public static bool CacheFileExists (string folder, string username) {
			return File.Exists (GetCacheFileForUser (folder, username, false));
		}
	}
}
