/*
 * Keeps four string settings in the appSettings section of a file whose path is the executing
 * assembly's location plus ".config". The Configuration is opened lazily on first use and cached
 * in a static field, and an empty file is written first if none exists. Setters change only the
 * cached object, so Save must be called to write them. Reload discards unsaved changes by
 * reopening the file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

internal class ConfigSettings
{
	private const string MacAddressKey = "MacAddress";

	private const string BluetoothAddressKey = "BluetoothAddress";

	private const string UsbSerialNumberKey = "USBSerialNumber";

	private const string WLanMacAddressKey = "WLanMacAddress";

	/// <summary>
	/// Filled by Current on first access and replaced by Reload and EnsureFileBeforeSave.
	/// </summary>
	private static Configuration configuration;

	private static readonly string configFilePath = Assembly.GetExecutingAssembly().Location + ".config";

	public static string MacAddress
	{
		get
		{
			return ConfigSettings.GetValue(MacAddressKey);
		}
		set
		{
			ConfigSettings.SetValue<string>(MacAddressKey, value);
		}
	}

	public static string BluetoothAddress
	{
		get
		{
			return ConfigSettings.GetValue(BluetoothAddressKey);
		}
		set
		{
			ConfigSettings.SetValue<string>(BluetoothAddressKey, value);
		}
	}

	public static string UsbSerialNumber
	{
		get
		{
			return ConfigSettings.GetValue(UsbSerialNumberKey);
		}
		set
		{
			ConfigSettings.SetValue<string>(UsbSerialNumberKey, value);
		}
	}

	public static string WLanMacAddress
	{
		get
		{
			return ConfigSettings.GetValue(WLanMacAddressKey);
		}
		set
		{
			ConfigSettings.SetValue<string>(WLanMacAddressKey, value);
		}
	}

	/// <summary>
	/// The first access opens the file, so even reading a setting can create the config file on
	/// disk.
	/// </summary>
	private static Configuration Current
	{
		get
		{
			if (ConfigSettings.configuration == null)
			{
				ConfigSettings.configuration = ConfigSettings.OpenConfiguration();
			}
			return ConfigSettings.configuration;
		}
		set
		{
			ConfigSettings.configuration = value;
		}
	}

	private static string ConfigFilePath
	{
		get
		{
			return ConfigSettings.configFilePath;
		}
	}

	public static void Save()
	{
		ConfigSettings.EnsureFileBeforeSave();
		ConfigSettings.Current.Save();
	}

	public static void Reload()
	{
		ConfigSettings.Current = ConfigSettings.OpenConfiguration();
	}

	private static Configuration OpenConfiguration()
	{
		ConfigSettings.EnsureConfigFile();
		ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap
		{
			ExeConfigFilename = ConfigSettings.ConfigFilePath
		};
		return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
	}

	/// <summary>
	/// If the file was deleted after the cached Configuration was opened, OpenConfiguration
	/// recreates it. The current settings are then carried over and Current is switched to the new
	/// object, so Save writes to an existing file.
	/// </summary>
	private static void EnsureFileBeforeSave()
	{
		if (!File.Exists(ConfigSettings.ConfigFilePath))
		{
			Configuration newConfiguration = ConfigSettings.OpenConfiguration();
			foreach (KeyValueConfigurationElement keyValueConfigurationElement in ConfigSettings.Current.AppSettings.Settings)
			{
				newConfiguration.AppSettings.Settings.Add(keyValueConfigurationElement);
			}
			ConfigSettings.Current = newConfiguration;
		}
	}

	private static void EnsureConfigFile()
	{
		if (!File.Exists(ConfigSettings.ConfigFilePath))
		{
			ConfigSettings.CreateEmptyConfig(ConfigSettings.ConfigFilePath);
		}
	}

	private static void CreateEmptyConfig(string path)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
		stringBuilder.AppendLine("<configuration>");
		stringBuilder.AppendLine("</configuration>");
		File.WriteAllText(path, stringBuilder.ToString());
	}

	/// <summary>
	/// Returns null when the key is absent, which matches SetValue treating null as "remove the
	/// key".
	/// </summary>
	private static string GetValue(string key)
	{
		if (!Enumerable.Contains<string>(ConfigSettings.Current.AppSettings.Settings.AllKeys, key))
		{
			return null;
		}
		return ConfigSettings.Current.AppSettings.Settings[key].Value;
	}

	/// <summary>
	/// A null value removes the key. Otherwise the value's ToString() is added, or it overwrites
	/// the existing entry.
	/// </summary>
	private static void SetValue<T>(string key, T value)
	{
		if (value == null)
		{
			ConfigSettings.RemoveValue(key);
			return;
		}
		if (!Enumerable.Contains<string>(ConfigSettings.Current.AppSettings.Settings.AllKeys, key))
		{
			ConfigSettings.AddValue<T>(key, value);
			return;
		}
		ConfigSettings.UpdateValue<T>(key, value);
	}

	/// <summary>
	/// AddValue and UpdateValue both recheck the key, so each does nothing when called in the other
	/// state.
	/// </summary>
	private static void AddValue<T>(string key, T value)
	{
		if (!Enumerable.Contains<string>(ConfigSettings.Current.AppSettings.Settings.AllKeys, key))
		{
			ConfigSettings.Current.AppSettings.Settings.Add(new KeyValueConfigurationElement(key, value.ToString()));
		}
	}

	private static void UpdateValue<T>(string key, T value)
	{
		if (Enumerable.Contains<string>(ConfigSettings.Current.AppSettings.Settings.AllKeys, key))
		{
			ConfigSettings.Current.AppSettings.Settings[key].Value = value.ToString();
		}
	}

	private static void RemoveValue(string key)
	{
		if (Enumerable.Contains<string>(ConfigSettings.Current.AppSettings.Settings.AllKeys, key))
		{
			ConfigSettings.Current.AppSettings.Settings.Remove(key);
		}
	}
}
