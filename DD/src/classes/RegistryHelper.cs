/*
 * Reads and writes application settings as values under a fixed current-user settings key, and
 * manages a shell verb kept under the classes root at RecycleBinPath. Most accessors go through
 * GetRegKey, which opens the key, creating it if it is missing, and the accessor closes the key
 * after a single get or set. Typed getters return the caller's default when a value is absent. A
 * failed SaveValue shows an error and ends the process, while the shell verb methods only log
 * their failures. CopyRegistryKey duplicates a current-user key tree recursively.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using NortaRo;
using DD.Resources;
using Strings = DD.Resources.Strings;
using System.Windows;

namespace DD.classes {
	public class RegistryHelper {
		const string SettingsPath = @"Software\RalleRen\Disk Drill\Settings";
		const string RecycleBinPath = @"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\shell\DiskDrillUndelete";
		const string Feature96DpiPixelPath = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_96DPI_PIXEL";
		public const string PrivatePropertiesPath = @"Software\Microsoft\Shared";
		public const string PrivatePropertiesKey1 = "DC28C8E5-1F2C-4161-BBC9-A47714DFA57F";

		public static RegistryKey GetDefaultSettingsRegKey() {
			return GetRegKey(SettingsPath);
		}

		/// <summary>
		/// Creates the key when it does not exist, so callers get a key even on first run.
		/// CreateSubKey always opens for writing, so writable=false only has an effect when the key
		/// already exists.
		/// </summary>
		public static RegistryKey GetRegKey(string keyName, bool writable = true) {
			RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, writable);

			if (key == null) {
				key = Registry.CurrentUser.CreateSubKey(keyName);
			}

			return key;
		}

		static void SaveValue(object value, string name) {
			SaveValue(value, SettingsPath, name);
		}

		/// <summary>
		/// SetValue without a kind infers the registry type from the runtime type. An int becomes a
		/// DWORD and a string stays a String, but other types such as ulong are stored as their
		/// string text. For example, SaveLongValue(5UL, name) stores "5".
		/// </summary>
		public static void SaveValue(object value, string path, string name) {
			try {
				RegistryKey key = GetRegKey(path);

				if (key != null) {
					key.SetValue(name, value);
					key.Close();
				}
			}
			catch (Exception ex) {
				// Any failure logs the path and name, shows a localized error, runs
				// DisksEnumerator.cleanUp and exits with code 0, so nothing after the caller's
				// SaveValue call ever runs.
				Logger.Info("Saving to registry: {0}\\{1}", path, name);
				Logger.Info("Error: {0}", ex.Message);
				MessageBox.Show(Strings.Default_aspx.msg3503, Strings.Default_aspx.msg3502, MessageBoxButton.OK, MessageBoxImage.Error);
				DisksEnumerator.cleanUp();
				System.Environment.Exit(0);
			}

		}

		public static void SaveIntValue(int value, string name) {
			SaveValue(value, name);
		}

		/// <summary>
		/// The name is checked first because RegistryKey.DeleteValue(name) throws when the value
		/// does not exist.
		/// </summary>
		public static void DeleteValue(string name) {
			RegistryKey key = GetRegKey(SettingsPath);

			if (key != null) {
				if (key.GetValueNames().Contains(name)) {
					key.DeleteValue(name);
				}
				key.Close();
			}
		}

		public static int GetIntValue(string name, int defaultvalue) {
			return GetIntValue(name, SettingsPath, defaultvalue);
		}
		/// <summary>
		/// The cast to int needs a DWORD value. A value stored as a string throws
		/// InvalidCastException here, and nothing catches it.
		/// </summary>
		public static int GetIntValue(string name, string path, int defaultvalue) {
			RegistryKey key = GetRegKey(path);

			if (key != null) {
				int value = (int)key.GetValue(name, defaultvalue);
				key.Close();

				return value;
			}
			else {
				return defaultvalue;
			}
		}

		public static void SaveLongValue(ulong value, string name) {
			SaveValue(value, name);
		}

		public static void SaveLongValue(ulong value, string path, string name) {
			SaveValue(value, path, name);
		}
		public static ulong GetLongValue(string name, ulong defaultvalue) {
			return GetLongValue(SettingsPath, name, defaultvalue);
		}

		/// <summary>
		/// Convert.ToUInt64 accepts several stored kinds: a DWORD 7 gives 7 and the string "123"
		/// gives 123. A negative or non-numeric value throws, and the catch then returns
		/// defaultvalue.
		/// </summary>
		public static ulong GetLongValue(string path, string name, ulong defaultvalue) {
			RegistryKey key = GetRegKey(path);

			if (key != null) {
				ulong value = 0;
				object obj = null;
				try {
					obj = key.GetValue(name, defaultvalue);
					value = Convert.ToUInt64(obj);
				}
				catch (Exception ex) {
					Logger.Info("GetLongValue - {0}", obj.ToString());
					Logger.Info("{0} exception: {1}", name, ex.Message);
					value = defaultvalue;
				}
				key.Close();

				return value;
			}
			else {
				return defaultvalue;
			}
		}

		public static void SaveStringValue(string value, string name) {
			SaveValue(value, name);
		}
		/// <summary>
		/// Repeats the open-or-create logic of GetRegKey for an arbitrary path. Convert.ToString
		/// turns non-string values into text, so a DWORD 1 comes back as "1".
		/// </summary>
		public static string GetStringValue(string keyName, string name, string defaultvalue) {
			RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true);

			if (key == null) {
				key = Registry.CurrentUser.CreateSubKey(keyName);
			}

			if (key != null) {
				string value = Convert.ToString(key.GetValue(name, defaultvalue));
				key.Close();

				return value;
			}
			else {
				return defaultvalue;
			}
		}

		public static string GetStringValue(string name, string defaultvalue) {
			RegistryKey key = GetRegKey(SettingsPath);

			if (key != null) {
				string value = Convert.ToString(key.GetValue(name, defaultvalue));
				key.Close();

				return value;
			}
			else {
				return defaultvalue;
			}
		}

		/// <summary>
		/// The kind is set explicitly to MultiString. No try surrounds this, so registry errors
		/// reach the caller.
		/// </summary>
		public static void SaveMultyStringValue(List<string> value, string name) {
			RegistryKey key = GetRegKey(SettingsPath);

			if (key != null) {
				key.SetValue(name, value.ToArray(), RegistryValueKind.MultiString);
				key.Close();
			}
		}

		/// <summary>
		/// A missing value yields an empty list. The stored value is cast to Array and each element
		/// to string, so a value of any other kind throws.
		/// </summary>
		public static List<string> GetMultyStringValue(string name) {
			RegistryKey key = GetRegKey(SettingsPath);

			List<string> retArray = new List<string>();
			Array strArr = (Array)key.GetValue(name, null);
			if (strArr != null) {
				foreach (string s in strArr) {
					retArray.Add(s);
				}
			}
			key.Close();

			return retArray;
		}

		/// <summary>
		/// The verb text is rewritten only when it differs from the current localized msg3491, so a
		/// change of UI language is picked up. A missing MUIVerb reads back as the default msg3491,
		/// so in that case nothing is written.
		/// </summary>
		public static void UpdateRecycleBinString() {
			RegistryKey rk = Registry.ClassesRoot.CreateSubKey(RecycleBinPath, true);
			if (rk != null) {
				if (rk.GetValue("MUIVerb", Strings.Default_aspx.msg3491).ToString() != Strings.Default_aspx.msg3491) {
					rk.SetValue("MUIVerb", Strings.Default_aspx.msg3491);
				}
				rk.Close();
			}
		}

		/// <summary>
		/// The presence of the "command" subkey counts as registered. Otherwise any leftover keys
		/// are removed first, then MUIVerb, Icon and the command's default value are written, with
		/// Icon and the command both set to the running executable's path. Errors such as missing
		/// rights on the classes root are only logged.
		/// </summary>
		public static void RegisterRecycleBinExtension() {
			if (IsRegisteredRecycleBinExtension()) return;
			try {
				UnRegisterRecycleBinExtension();
				RegistryKey rk = Registry.ClassesRoot.CreateSubKey(RecycleBinPath, true);
				if (rk != null) {
					string appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

					rk.SetValue("MUIVerb", Strings.Default_aspx.msg3491);
					rk.SetValue("Icon", appPath);

					RegistryKey rk1 = rk.CreateSubKey("command", true);
					if (rk1 != null) {
						rk1.SetValue(null, appPath);
						rk1.Close();
					}
					else { UnRegisterRecycleBinExtension(); }

					rk.Close();
				}
			}
			catch (Exception ex) {
				Logger.Info("exception by RegisterRecycleBinExtension: {0}", ex.Message);
			}
		}

		/// <summary>
		/// The key is opened for writing, so a key that exists but is not writable throws. That
		/// exception is logged and the method reports false.
		/// </summary>
		public static bool IsRegisteredRecycleBinExtension() {
			try {
				RegistryKey rk = Registry.ClassesRoot.OpenSubKey(RecycleBinPath + @"\command", true);
				if (rk != null) {
					rk.Close();
					return true;
				}
			}
			catch (Exception ex) {
				Logger.Info("exception by open Registry ClassesRoot: {0}", ex.Message);
			}

			return false;
		}

		/// <summary>
		/// The child is deleted before its parent because DeleteSubKey fails on a key that still
		/// has subkeys. The false argument suppresses the exception for a missing key, but
		/// exceptions about rights still propagate to the caller.
		/// </summary>
		public static void UnRegisterRecycleBinExtension() {
			Registry.ClassesRoot.DeleteSubKey(RecycleBinPath + @"\command", false);
			Registry.ClassesRoot.DeleteSubKey(RecycleBinPath, false);
		}

		/// <summary>
		/// Writes DWORD 1 for "DD.exe" when the value is missing or zero. Every exception is
		/// swallowed, so a value of another kind fails the int cast and nothing is written.
		/// </summary>
		public static void FixDPI() {
			//HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_96DPI_PIXEL
			//"DD.exe"=dword:00000001
			try {
				RegistryKey rk = GetRegKey(Feature96DpiPixelPath);
				if (rk != null) {
					object oVal = rk.GetValue("DD.exe");
					if (oVal == null || (int)oVal == 0) {
						rk.SetValue("DD.exe", 1);
					}
					rk.Close();
				}
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Values are copied with their original kinds, then each subkey is copied depth-first by
		/// its full path. Destination values with the same names are overwritten, and other
		/// existing values are kept. For example, copying A to B turns A\X into B\X. A source
		/// missing at any level throws ArgumentException.
		/// </summary>
		public static void CopyRegistryKey(string sourceKeyPath, string destinationKeyPath) {
			using (RegistryKey sourceKey = Registry.CurrentUser.OpenSubKey(sourceKeyPath, false)) {
				if (sourceKey == null) {
					throw new ArgumentException("Source key not found: " + sourceKeyPath);
				}

				using (RegistryKey destinationKey = GetRegKey(destinationKeyPath, true)) {
					if (destinationKey == null) {
						throw new InvalidOperationException("Could not create or open destination key: " + destinationKeyPath);
					}

					// Kopiere alle Werte im aktuellen Schlüssel
					foreach (string valueName in sourceKey.GetValueNames()) {
						object value = sourceKey.GetValue(valueName);
						RegistryValueKind kind = sourceKey.GetValueKind(valueName);
						destinationKey.SetValue(valueName, value, kind);
					}

					// Rekursiv alle Unterschlüssel kopieren
					foreach (string subKeyName in sourceKey.GetSubKeyNames()) {
						string sourceSubKeyPath = sourceKeyPath + "\\" + subKeyName;
						string destinationSubKeyPath = destinationKeyPath + "\\" + subKeyName;
						CopyRegistryKey(sourceSubKeyPath, destinationSubKeyPath);
					}
				}
			}
		}
	}
}
