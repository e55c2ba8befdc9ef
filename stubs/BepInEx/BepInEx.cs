// Stand-in for BepInEx, the mod loader: the plugin attributes and base class, its paths, the preloader step that runs
// a patcher class, and the chainloader that creates the plugins. Only what FasterStartup and the example use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version)
		{
			this.GUID = GUID;
			this.Name = Name;
			this.Version = Version;
		}

		public string GUID { get; }

		public string Name { get; }

		public string Version { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public enum DependencyFlags
		{
			SoftDependency = 2
		}

		public BepInDependency(string DependencyGUID, DependencyFlags Flags)
		{
		}
	}

	public class PluginInfo
	{
		public string Location { get; internal set; }

		public BaseUnityPlugin Instance { get; internal set; }
	}

	public static class Paths
	{
		/// <summary>
		/// The game's folder; the host sets it before anything is loaded.
		/// </summary>
		public static string GameRootPath { get; set; }

		public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

		public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
			Info = Chainloader.PluginInfos[metadata.GUID];
			Info.Instance = this;
			Logger = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
		}

		public PluginInfo Info { get; }

		protected ManualLogSource Logger { get; }

		public ConfigFile Config { get; }
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

		public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

		/// <summary>
		/// Creates the plugins in the order given, as the loader does with the plugins folder once it has sorted it.
		/// </summary>
		public static void Start(params Type[] pluginTypes)
		{
			Log.LogMessage("Chainloader started");
			foreach (Type type in pluginTypes)
			{
				BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
				PluginInfos[metadata.GUID] = new PluginInfo { Location = type.Assembly.Location };
				Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
				new GameObject(metadata.Name).AddComponent(type);
			}
			Log.LogMessage("Chainloader startup complete");
		}
	}
}

namespace BepInEx.Preloader
{
	public static class AssemblyPatcher
	{
		/// <summary>
		/// Runs one preloader patcher class: Initialize, Patch for each of its TargetDLLs (read from the game's
		/// managed folder, here the folder of the game's stand-in), then Finish.
		/// </summary>
		public static void Run(Type patcher)
		{
			patcher.GetMethod("Initialize")?.Invoke(null, null);
			string managedPath = Path.GetDirectoryName(typeof(AssemblyPatcher).Assembly.Location);
			foreach (string dll in (IEnumerable<string>)patcher.GetProperty("TargetDLLs").GetValue(null))
			{
				using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(Path.Combine(managedPath, dll)))
				{
					patcher.GetMethod("Patch").Invoke(null, new object[] { assembly });
				}
			}
			patcher.GetMethod("Finish")?.Invoke(null, null);
		}
	}
}
