/*
 * Adds this plugin's six config entries to the Risk of Options settings menu, together with a
 * description and an optional icon. Init receives the plugin directory and the entries. It sets
 * the description, turns icon.png into a sprite through LoadIcon, then adds checkbox and slider
 * options. Every option is flagged restart-required, and each of the two sliders is disabled while
 * its checkbox is off.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace FasterStartup
{
	/// <summary>
	/// Registers the settings in the settings menu, if Risk of Options is installed.
	///
	/// The mod icon is loaded from icon.png next to the plugin
	/// (ModSettingsManager.SetModIcon takes a sprite, not a path).
	/// </summary>
	internal static class RiskOfOptionsCompat
	{
		/// <summary>
		/// GUID of Risk of Options itself; the options below are registered under
		/// FasterStartupPlugin.PluginGUID instead.
		/// </summary>
		internal const string PluginGUID = "com.rune580.riskofoptions";

		/// <summary>
		/// Without inlining, the RiskOfOptions types referenced here are only resolved when Init
		/// actually runs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		internal static void Init(string pluginDirectory,
			ConfigEntry<bool> unlockFrameRate, ConfigEntry<int> loadingFrameRateLimit,
			ConfigEntry<bool> changeLoadBudget, ConfigEntry<float> loadBudgetMs,
			ConfigEntry<bool> fastPostProcessingScan, ConfigEntry<bool> writeStartupReport)
		{
			ModSettingsManager.SetModDescription(
				"Makes the game (and your mods) load faster at startup. All settings only "
				+ "affect startup, so changes take effect the next time the game starts.", FasterStartupPlugin.PluginGUID, "Faster Startup");

			Sprite icon = LoadIcon(Path.Combine(pluginDirectory, "icon.png"));
			// Unity's bool conversion is false for null, so a missing or unreadable icon skips
			// SetModIcon.
			if (icon) ModSettingsManager.SetModIcon(icon, FasterStartupPlugin.PluginGUID, "Faster Startup");

			ModSettingsManager.AddOption(new CheckBoxOption(unlockFrameRate,
				new CheckBoxConfig { restartRequired = true }), FasterStartupPlugin.PluginGUID, "Faster Startup");

			// The lambda reads unlockFrameRate.Value each time it is checked, so the slider
			// follows the checkbox.
			ModSettingsManager.AddOption(new IntSliderOption(loadingFrameRateLimit, new IntSliderConfig
			{
				min = 30, max = FramePacing.MaxLoadingFrameRate,
				restartRequired = true,
				checkIfDisabled = () => !unlockFrameRate.Value,
			}), FasterStartupPlugin.PluginGUID, "Faster Startup");

			ModSettingsManager.AddOption(new CheckBoxOption(changeLoadBudget,
				new CheckBoxConfig { restartRequired = true }), FasterStartupPlugin.PluginGUID, "Faster Startup");
			// With the format {0:0}, a value of 16 shows as "16 ms".
			ModSettingsManager.AddOption(new StepSliderOption(loadBudgetMs, new StepSliderConfig
			{
				min = 1, max = 50, increment = 1, FormatString = "{0:0} ms",
				restartRequired = true,
				checkIfDisabled = () => !changeLoadBudget.Value,
			}), FasterStartupPlugin.PluginGUID, "Faster Startup");

			ModSettingsManager.AddOption(new CheckBoxOption(fastPostProcessingScan,
				new CheckBoxConfig { restartRequired = true }), FasterStartupPlugin.PluginGUID, "Faster Startup");

			ModSettingsManager.AddOption(new CheckBoxOption(writeStartupReport,
				new CheckBoxConfig { restartRequired = true }), FasterStartupPlugin.PluginGUID, "Faster Startup");
		}

		private static Sprite LoadIcon(string path)
		{
			if (!File.Exists(path)) return null;
			// The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
			Texture2D tex = new Texture2D(2, 2);
			// LoadImage returns false if the bytes are not a PNG or JPG.
			if (!tex.LoadImage(File.ReadAllBytes(path))) return null;
			// The rect covers the whole texture, so a 256x256 image gives a 256x256 sprite.
			return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		}
	}
}
