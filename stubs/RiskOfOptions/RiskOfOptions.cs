// Replacement for the Risk of Options mod (a settings menu for other mods' config entries): its plugin, and the
// manager that keeps what each mod registered — description, icon and options — as its menu would list it.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
	[BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
	public class RiskOfOptionsPlugin : BaseUnityPlugin
	{
	}

	public class ModSettings
	{
		public string Name;
		public string Description;
		public Sprite Icon;
		public readonly List<BaseOption> Options = new List<BaseOption>();
	}

	public static class ModSettingsManager
	{
		/// <summary>
		/// What each mod registered, by the mod's GUID.
		/// </summary>
		public static Dictionary<string, ModSettings> Mods { get; } = new Dictionary<string, ModSettings>();

		public static void SetModDescription(string description, string modGuid, string modName) => Mod(modGuid, modName).Description = description;

		public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) => Mod(modGuid, modName).Icon = iconSprite;

		public static void AddOption(BaseOption option, string modGuid, string modName) => Mod(modGuid, modName).Options.Add(option);

		private static ModSettings Mod(string modGuid, string modName)
		{
			if (!Mods.TryGetValue(modGuid, out ModSettings mod))
			{
				Mods[modGuid] = mod = new ModSettings { Name = modName };
			}
			return mod;
		}
	}
}

namespace RiskOfOptions.OptionConfigs
{
	public class BaseOptionConfig
	{
		public bool restartRequired;
		// Greys the option out while it returns true.
		public Func<bool> checkIfDisabled;
	}

	public class CheckBoxConfig : BaseOptionConfig
	{
	}

	public class IntSliderConfig : BaseOptionConfig
	{
		public int min;
		public int max;
	}

	public class StepSliderConfig : BaseOptionConfig
	{
		public float min;
		public float max;
		public float increment;
		public string FormatString;
	}
}

namespace RiskOfOptions.Options
{
	public abstract class BaseOption
	{
		private readonly ConfigEntryBase entry;
		private readonly BaseOptionConfig config;

		protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
		{
			this.entry = entry;
			this.config = config;
		}

		/// <summary>
		/// The option as the menu shows it, e.g. "Loading / UnlockFrameRate = True: checkbox, restart required".
		/// </summary>
		protected string Describe(string control)
		{
			return $"{entry.Section} / {entry.Key} = {entry.BoxedValue}: {control}"
				+ (config.restartRequired ? ", restart required" : "")
				+ (config.checkIfDisabled?.Invoke() == true ? ", disabled" : "");
		}
	}

	public class CheckBoxOption : BaseOption
	{
		public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
			: base(configEntry, config)
		{
		}

		public override string ToString() => Describe("checkbox");
	}

	public class IntSliderOption : BaseOption
	{
		private readonly IntSliderConfig config;

		public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config)
			: base(configEntry, config)
		{
			this.config = config;
		}

		public override string ToString() => Describe($"slider {config.min} to {config.max}");
	}

	public class StepSliderOption : BaseOption
	{
		private readonly ConfigEntry<float> configEntry;
		private readonly StepSliderConfig config;

		public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config)
			: base(configEntry, config)
		{
			this.configEntry = configEntry;
			this.config = config;
		}

		public override string ToString() => Describe($"slider {config.min} to {config.max} in steps of {config.increment}, shown as \"{string.Format(config.FormatString, configEntry.Value)}\"");
	}
}
