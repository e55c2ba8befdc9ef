using System;
using System.Diagnostics;
using RoR2;

namespace FasterStartup
{
	/// <summary>
	/// Timeline markers placed around the big chunks of game loading, so the startup report
	/// shows where that time went.
	/// </summary>
	internal static class StageMarks
	{
		internal static void Install()
		{
			// Each handler is removed again in Uninstall; the two lists must stay in step.
			On.RoR2.RoR2Application.EnableBehaviours += RoR2Application_EnableBehaviours;
			On.RoR2.WwiseIntegrationManager.Init += WwiseIntegrationManager_Init;
			On.RoR2.PlatformSystems.Init += PlatformSystems_Init;
			On.RoR2.RewiredIntegrationManager.Init += RewiredIntegrationManager_Init;
			On.RoR2.Console.Awake += Console_Awake;
			On.RoR2.MusicController.Init += MusicController_Init;
		}

		internal static void Uninstall()
		{
			On.RoR2.RoR2Application.EnableBehaviours -= RoR2Application_EnableBehaviours;
			On.RoR2.WwiseIntegrationManager.Init -= WwiseIntegrationManager_Init;
			On.RoR2.PlatformSystems.Init -= PlatformSystems_Init;
			On.RoR2.RewiredIntegrationManager.Init -= RewiredIntegrationManager_Init;
			On.RoR2.Console.Awake -= Console_Awake;
			On.RoR2.MusicController.Init -= MusicController_Init;
		}

		/// <summary>
		/// The marker is logged before orig runs, so it marks where the step starts and the time up
		/// to it goes to the previous stage.
		/// </summary>
		private static void Mark(string step, Action orig)
		{
			FasterStartupPlugin.Stage("starting " + step);
			orig();
		}

		/// <summary>
		/// Enables the startup behaviours one by one, logging each that takes 20 ms or more.
		/// </summary>
		private static void RoR2Application_EnableBehaviours(On.RoR2.RoR2Application.orig_EnableBehaviours orig, RoR2Application self)
		{
			FasterStartupPlugin.Stage("starting startup behaviours");

			UnityEngine.Behaviour[] behaviours = self.BehavioursToEnableDuringStartup;
			// No list to walk, so let the game's own code handle it.
			if (behaviours == null)
			{
				orig(self);
				return;
			}

			// Does what orig would do, timing each behaviour on its own.
			Stopwatch sw = new Stopwatch();
			// orig is never called on this path, so this loop has to do everything orig does for
			// these behaviours.
			for (int i = 0; i < behaviours.Length; i++)
			{
				sw.Restart();
				behaviours[i].enabled = true;
				double ms = sw.Elapsed.TotalMilliseconds;
				// Behaviours under 20 ms are left out so the log only shows the slow ones.
				if (ms >= 20) FasterStartupPlugin.Log.LogInfo($"Enabling {behaviours[i].GetType().FullName} on '{behaviours[i].name}' took {ms:0} ms");
			}
		}

		private static void WwiseIntegrationManager_Init(On.RoR2.WwiseIntegrationManager.orig_Init orig)
		{
			Mark("Wwise (audio)", () => orig());
		}

		private static void PlatformSystems_Init(On.RoR2.PlatformSystems.orig_Init orig)
		{
			Mark("platform systems (Addressables ready)", () => orig());
		}

		private static void RewiredIntegrationManager_Init(On.RoR2.RewiredIntegrationManager.orig_Init orig)
		{
			Mark("Rewired (input), after Steamworks", () => orig());
		}

		private static void Console_Awake(On.RoR2.Console.orig_Awake orig, RoR2.Console self)
		{
			Mark("console (config, convars)", () => orig(self));
		}

		/// <summary>
		/// Music, shaders, the loading splash; needs the language to be loaded.
		/// </summary>
		private static void MusicController_Init(On.RoR2.MusicController.orig_Init orig)
		{
			Mark("music, shaders, splash (language loaded)", () => orig());
		}
	}
}
