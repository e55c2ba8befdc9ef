/*
 * Runs the plugin's frame pacing, content-budget patch, post-processing scan and unload path
 * inside this test process, then checks the results through the engine's statics and the log. The
 * constructor gives the plugin a new log source and adds a Recorder, so each test can assert on
 * the messages it caused. The tests set shared statics such as Application.targetFrameRate,
 * Time.unscaledTime and RoR2Application.loadFinished, so they rely on the assembly-wide setting
 * that turns off parallel runs.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FasterStartup.Patcher;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Xunit;

namespace FasterStartup.Tests
{
	/// <summary>
	/// The rules the jobs rest on, through the plugin's own classes in this process.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Recorder adds the text of each log event here; xUnit creates a new instance for each
		/// test, so each test starts with an empty list.
		/// </summary>
		private readonly List<string> log = new List<string>();

		public RuleTests()
		{
			FasterStartupPlugin.Log = new ManualLogSource("FasterStartup");
			BepInEx.Logging.Logger.Listeners.Add(new Recorder(log));
		}

		[Fact]
		public void While_loading_the_limit_holds_and_the_players_last_change_is_restored()
		{
			// Begin(300) sets a 300 fps limit and turns vsync off.
			FramePacing.Begin(300);
			Assert.Equal((300, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));

			// Changes made through the console variables during loading do not reach the frame
			// settings yet.
			SettingsConVars.FpsMaxConVar.instance.SetString("144");
			SettingsConVars.VSyncCountConVar.instance.SetString("2");
			Assert.Equal((300, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
			// Tick undoes a direct write. Restore then brings back 90, the player's last change,
			// instead of the earlier 144.
			Application.targetFrameRate = 90;
			FramePacing.Tick();
			Assert.Equal(300, Application.targetFrameRate);

			FramePacing.Restore();
			Assert.Equal((90, 2), (Application.targetFrameRate, QualitySettings.vSyncCount));
			Assert.Contains("Restored frame rate limit (fps_max 90, vsync 2).", log);
		}

		[Fact]
		public void Without_a_main_menu_settings_come_back_20_s_after_loading_or_in_the_lobby()
		{
			// Only a finished load lets Tick end pacing. The flag is shared, so it is reset in
			// finally.
			RoR2Application.loadFinished = true;
			try
			{
				FramePacing.Begin(300);
				SceneManager.LoadScene("title");
				// 1019 s is 19 s after the Tick at 1000 s, so pacing holds; at 1021 s, 21 s later,
				// it ends.
				foreach (float seconds in new[] { 1000f, 1019f })
				{
					Time.unscaledTime = seconds;
					FramePacing.Tick();
					Assert.True(FramePacing.IsActive);
				}
				Time.unscaledTime = 1021f;
				FramePacing.Tick();
				Assert.False(FramePacing.IsActive);

				// Entering the lobby ends pacing at the very next Tick, with no waiting.
				FramePacing.Begin(300);
				SceneManager.LoadScene("lobby");
				FramePacing.Tick();
				Assert.False(FramePacing.IsActive);
			}
			finally
			{
				RoR2Application.loadFinished = false;
			}
		}

		[Fact]
		public void A_loop_without_its_frame_budget_check_is_left_alone_with_a_warning()
		{
			// PatchContentBudget is private, so it is read through reflection. It then hooks
			// NoBudget, whose IL has no frame budget check.
			MethodInfo patch = typeof(LoadPacer).GetMethod("PatchContentBudget", BindingFlags.NonPublic | BindingFlags.Static);
			using (new ILHook(typeof(RuleTests).GetMethod(nameof(NoBudget)), (ILContext.Manipulator)patch.CreateDelegate(typeof(ILContext.Manipulator))))
			{
				// The hooked method still returns its input, so the body was left unchanged.
				Assert.Equal(3, NoBudget(3));
			}
			Assert.Contains(log, l => l.StartsWith("Could not find the frame budget check in System.Int32 FasterStartup.Tests.RuleTests::NoBudget(System.Int32); content loading budget unchanged."));
		}

		/// <summary>
		/// Public static, so GetMethod(nameof) finds it without binding flags.
		/// </summary>
		public static int NoBudget(int value) => value;

		[Fact]
		public void The_post_processing_scan_finds_the_same_effects_while_skipping_assemblies()
		{
			// The instance getter builds the list only once per process, so this must be the first
			// use of PostProcessManager.instance.
			PostProcessScan.Install();
			List<Type> found = PostProcessManager.instance.settingsTypes;
			PostProcessScan.Uninstall();

			// Sorted by full name, because only the set of types is compared, not their order.
			Assert.Equal(RuntimeUtilities.GetAllTypesDerivedFrom<PostProcessEffectSettings>().OrderBy(t => t.FullName), found.OrderBy(t => t.FullName));
			// A private nested effect in this test assembly must be found too.
			Assert.Contains(typeof(TestEffect), found);
			// Both counters are above zero, so the matching list did not come from scanning every
			// assembly.
			Assert.True(PostProcessScan.AssembliesScanned > 0 && PostProcessScan.AssembliesSkipped > 0);
		}

		private sealed class TestEffect : PostProcessEffectSettings
		{
		}

		[Fact]
		public void Unloading_removes_the_hooks_and_gives_the_frame_settings_back()
		{
			Paths.GameRootPath = Directory.CreateTempSubdirectory("FasterStartup.Tests").FullName;
			FasterStartupPatcher.Initialize();
			Chainloader.Start(typeof(FasterStartupPlugin));
			SettingsConVars.FpsMaxConVar.instance.SetString("144");
			// While the plugin is loaded, fps_max 144 leaves the loading limit of 500 in force.
			Assert.Equal(500, Application.targetFrameRate);

			// Destroying the plugin gives the player's 144 back, and later fps_max changes apply
			// at once.
			UnityEngine.Object.Destroy(Chainloader.PluginInfos[FasterStartupPlugin.PluginGUID].Instance);
			Assert.Equal(144, Application.targetFrameRate);
			SettingsConVars.FpsMaxConVar.instance.SetString("75");
			Assert.Equal(75, Application.targetFrameRate);
			log.Clear();
			WwiseIntegrationManager.Init();
			// An empty log shows that no plugin hook on Wwise start still logs.
			Assert.Empty(log);
		}

		private sealed class Recorder(List<string> log) : ILogListener
		{
			/// <summary>
			/// Stores only the text of the event's data.
			/// </summary>
			public void LogEvent(object sender, LogEventArgs eventArgs) => log.Add(eventArgs.Data.ToString());

			public void Dispose()
			{
			}
		}
	}
}
