// The start: does what BepInEx and the Unity player would do for one start of the game, and no more.
// Usage: dotnet run --project example -- <game folder> [--no-patcher] [--no-riskofoptions]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Preloader;
using FasterStartup;
using FasterStartup.Patcher;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;

if (args.Length == 0)
{
	System.Console.Error.WriteLine("usage: example <game folder> [--no-patcher] [--no-riskofoptions]");
	return 2;
}

Paths.GameRootPath = Path.GetFullPath(args[0]);
BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());

if (!args.Contains("--no-patcher"))
{
	AssemblyPatcher.Run(typeof(FasterStartupPatcher));
}

Chainloader.Start(args.Contains("--no-riskofoptions")
	? new[] { typeof(FasterStartupPlugin) }
	: new[] { typeof(RiskOfOptionsPlugin), typeof(FasterStartupPlugin) });

new GameObject("RoR2Application").AddComponent(typeof(RoR2.RoR2Application));
while (!RoR2.RoR2Application.IsMainMenuInitialized)
{
	PlayerLoop.RunFrame();
}

foreach (var (guid, mod) in ModSettingsManager.Mods)
{
	string icon = mod.Icon ? $"icon {mod.Icon.texture.width}x{mod.Icon.texture.height}" : "no icon";
	System.Console.WriteLine($"Risk of Options: {mod.Name} ({guid}), {icon}: {mod.Description}");
	foreach (BaseOption option in mod.Options)
	{
		System.Console.WriteLine("  " + option);
	}
}

foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
{
	UnityEngine.Object.Destroy(plugin.Instance);
}
return 0;
