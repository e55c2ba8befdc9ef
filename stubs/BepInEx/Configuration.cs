// Stand-in for BepInEx's configuration: a plugin's cfg file, read when it is opened and written in BepInEx's plain
// form ([Section], ## description, Key = value) whenever a setting is bound or changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private readonly string path;
		// What the file held when it was opened, by section and key.
		private readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
		private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

		public ConfigFile(string configPath)
		{
			path = configPath;
			if (!File.Exists(path)) return;

			string section = "";
			foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
			{
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
				else if (!line.StartsWith("#") && equals > 0) fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			return Bind(section, key, defaultValue, new ConfigDescription(description));
		}

		/// <summary>
		/// Binding the same section and key twice adds a second entry here and writes both, where
		/// BepInEx returns the entry already bound.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			T value = defaultValue;
			// Only a FormatException keeps the default in this stub, where BepInEx keeps it for
			// any value it fails to parse.
			if (fileValues.TryGetValue((section, key), out string text))
			{
				// A value that can't be read as T keeps the default, as BepInEx does.
				try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
				catch (FormatException) { }
			}

			ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value, configDescription);
			entries.Add(entry);
			Save();
			return entry;
		}

		/// <summary>
		/// Keys read from the file but never bound are lost on save, and no type, default or range
		/// lines are written, while BepInEx keeps such orphaned keys and writes those lines.
		/// </summary>
		internal void Save()
		{
			StringBuilder sb = new StringBuilder();
			foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
			{
				sb.AppendLine($"[{section.Key}]").AppendLine();
				foreach (ConfigEntryBase entry in section)
				{
					string value = entry.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
					sb.AppendLine("## " + entry.Description.Description);
					sb.AppendLine($"{entry.Key} = {value}").AppendLine();
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, sb.ToString());
		}
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
		{
			ConfigFile = configFile;
			Section = section;
			Key = key;
			Description = description;
		}

		public ConfigFile ConfigFile { get; }

		public string Section { get; }

		public string Key { get; }

		public ConfigDescription Description { get; }

		public abstract object BoxedValue { get; }
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		internal ConfigEntry(ConfigFile configFile, string section, string key, T value, ConfigDescription description)
			: base(configFile, section, key, description)
		{
			this.value = Clamp(value);
		}

		/// <summary>
		/// Setting it keeps it in the acceptable range and saves the file.
		/// </summary>
		public T Value
		{
			get => value;
			set
			{
				this.value = Clamp(value);
				ConfigFile.Save();
			}
		}

		public override object BoxedValue => value;

		private T Clamp(T newValue) => Description.AcceptableValues == null ? newValue : (T)Description.AcceptableValues.Clamp(newValue);
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			Description = description;
			AcceptableValues = acceptableValues;
		}

		public string Description { get; }

		public AcceptableValueBase AcceptableValues { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }

		public T MaxValue { get; }

		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0) return MinValue;
			if (MaxValue.CompareTo(value) < 0) return MaxValue;
			return value;
		}
	}
}
