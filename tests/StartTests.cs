/*
 * Runs the example program as a separate dotnet process on temporary game folders, then checks its
 * console output, the startup report and the config file. FirstStart is a class fixture built
 * once: it does one start without a config file and keeps the three texts for the tests that only
 * read them. Tests that need other settings or flags create their own folder, which may be seeded
 * with config text, and start the program again. Start fails the test with the captured output
 * when the exit code is not zero.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// Tests patch the game's methods and share its statics, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FasterStartup.Tests
{
	/// <summary>
	/// Whole starts of the game, each in its own process on a fresh game folder, as the README's start command runs them.
	/// </summary>
	public class StartTests : IClassFixture<StartTests.FirstStart>
	{
		/// <summary>
		/// xUnit passes the same FirstStart to every test in this class.
		/// </summary>
		private readonly FirstStart first;

		public StartTests(FirstStart first)
		{
			this.first = first;
		}

		/// <summary>
		/// One default start on a new folder, shared by the tests that read it.
		/// </summary>
		public sealed class FirstStart
		{
			public readonly string Output;
			public readonly string Report;
			public readonly string Config;

			public FirstStart()
			{
				// No config is given, so the plugin writes its defaults, which Config captures.
				string folder = NewGameFolder(null);
				Output = Start(folder);
				// Both files are read after the process has exited.
				Report = File.ReadAllText(ReportPath(folder));
				Config = File.ReadAllText(ConfigPath(folder));
			}
		}

		[Fact]
		public void Report_holds_the_timeline_from_the_patcher_to_the_main_menu()
		{
			// BepInEx log lines, with padded level and source, from patcher start to chainloader
			// completion.
			Assert.Contains("== Preloader patchers initializing", first.Report);
			Assert.Contains("[Message:        BepInEx] Chainloader started", first.Report);
			Assert.Contains("[Info   :        BepInEx] Loading [FasterStartup 1.0.1]", first.Report);
			Assert.Contains("[Message:        BepInEx] Chainloader startup complete", first.Report);
			// After the heading come only "1.23s  name" rows until the FasterStartup row.
			Assert.Matches(@"Plugin load times \(Awake\), slowest first:\r?\n(\s+\d+\.\d\ds  .+\r?\n)*\s+\d+\.\d\ds  FasterStartup 1\.0\.1", first.Report);
			// Each of the last three timeline rows has two times, and a blank line after the main
			// menu frame row ends the timeline.
			Assert.Matches(@"until scene 'title' active\r?\n\s+\d+\.\d\ds\s+\d+\.\d\ds  until main menu ready\r?\n\s+\d+\.\d\ds\s+\d+\.\d\ds  until the first frame of the main menu\r?\n\r?\n", first.Report);
			// The summary line appears exactly once.
			Assert.Single(Regex.Matches(first.Output, @"Startup took \d+\.\d\ds: .*Full report: .*FasterStartup_Report\.txt"));
		}

		[Fact]
		public void Report_lists_each_content_pack_and_the_marked_loading_steps()
		{
			foreach (string pack in new[] { "RoR2.BaseContent", "RoR2.DLC1", "RoR2.Junk" })
			{
				// Four times come before each pack name. {{4}} is the regex count, escaped inside
				// the interpolated string.
				Assert.Matches($@"\n(\s+\d+\.\d\ds){{4}}  {Regex.Escape(pack)}\r?\n", first.Report);
			}
			string[] steps = { "starting Wwise (audio)", "starting platform systems (Addressables ready)", "starting Rewired (input), after Steamworks",
				"starting console (config, convars)", "starting music, shaders, splash (language loaded)", "starting content packs",
				"content packs loaded (3 packs)", "system initializers (catalogs) finished", "starting startup behaviours" };
			// The steps are joined by line breaks, so they must appear on consecutive lines in
			// this order.
			Assert.Matches(string.Join(@"\r?\n", steps.Select(s => @"\s+\d+\.\d\ds\s+\d+\.\d\ds  until " + Regex.Escape(s))), first.Report);
		}

		[Fact]
		public void Players_frame_settings_are_restored_at_the_main_menu()
		{
			Assert.Matches(@"Stage: main menu ready\r?\n.*Restored frame rate limit \(fps_max 144, vsync 1\)\.", first.Output);
			// A single digit before the point means the average is below 10 ms.
			Assert.Matches(@"Frames during game loading: \d+ \(avg [0-9]\.\d ms\)", first.Report);
		}

		[Fact]
		public void Risk_of_options_lists_the_six_settings_under_this_mods_guid()
		{
			Assert.Contains("Risk of Options: Faster Startup (com.elevated.FasterStartup), icon 256x256: Makes the game", first.Output);
			string[] options =
			{
				"Loading / UnlockFrameRate = True: checkbox, restart required",
				"Loading / LoadingFrameRateCap = 500: slider 30 to 500, restart required",
				"Loading / ChangeLoadBudget = True: checkbox, restart required",
				"Loading / LoadBudgetMs = 2: slider 1 to 50 in steps of 1, shown as \"2 ms\", restart required",
				"Mod loading / FastPostProcessingScan = True: checkbox, restart required",
				"Diagnostics / WriteStartupReport = True: checkbox, restart required",
			};
			// The six options must be consecutive, each indented by two spaces. Removing \r lets
			// either line ending match.
			Assert.Contains(string.Join("\n", options.Select(o => "  " + o)), first.Output.Replace("\r", ""));
		}

		[Fact]
		public void Without_the_patcher_or_risk_of_options_startup_goes_on_without_report()
		{
			string folder = NewGameFolder(null);
			string output = Start(folder, "--no-patcher", "--no-riskofoptions");

			// The missing-patcher warning must appear exactly once.
			Assert.Single(Regex.Matches(output, Regex.Escape("[Warning:   FasterStartup] The FasterStartup patcher isn't loaded, so no startup report will be written.")));
			Assert.Contains("Stage: main menu ready", output);
			Assert.DoesNotContain("Startup took", output);
			Assert.DoesNotContain("Risk of Options:", output);
			Assert.False(File.Exists(ReportPath(folder)));
		}

		[Fact]
		public void Settings_edited_in_the_cfg_file_are_used_at_the_next_start()
		{
			foreach (string setting in new[] { "UnlockFrameRate = true", "LoadingFrameRateCap = 500", "ChangeLoadBudget = true", "LoadBudgetMs = 2", "FastPostProcessingScan = true", "WriteStartupReport = true" })
			{
				// In the written defaults, each setting sits on the line after its "## "
				// description.
				Assert.Matches(@"\n## .+\r?\n" + setting + @"\r?\n", first.Config);
			}

			// Turns pacing and the report off and sets the cap to 9999, above the slider's maximum
			// of 500.
			string folder = NewGameFolder(first.Config
				.Replace("UnlockFrameRate = true", "UnlockFrameRate = false")
				.Replace("LoadingFrameRateCap = 500", "LoadingFrameRateCap = 9999")
				.Replace("WriteStartupReport = true", "WriteStartupReport = false"));
			string output = Start(folder);

			// The out-of-range 9999 is shown as a limit of 500.
			Assert.Contains("Settings: UnlockFrameRate=False (limit 500), ChangeLoadBudget=True (2 ms)", output);
			Assert.DoesNotContain("Restored frame rate limit", output);
			// The cap option is marked disabled because UnlockFrameRate is off.
			Assert.Contains("Loading / LoadingFrameRateCap = 500: slider 30 to 500, restart required, disabled", output);
			// With the patcher loaded, turning the report off does not bring the missing-patcher
			// warning.
			Assert.DoesNotContain("patcher isn't loaded", output);
			Assert.False(File.Exists(ReportPath(folder)));
			// The config file is saved again with 500 in place of 9999.
			Assert.Contains("LoadingFrameRateCap = 500", File.ReadAllText(ConfigPath(folder)));
		}

		[Fact]
		public void A_smaller_load_budget_spreads_loading_over_more_frames()
		{
			// Starts with only LoadBudgetMs set, checks that the budget was applied, and returns
			// the frame count from the report.
			int Frames(int budgetMs)
			{
				string folder = NewGameFolder($"[Loading]\nLoadBudgetMs = {budgetMs}\n");
				string output = Start(folder);
				Assert.DoesNotContain("budget unchanged", output);
				Assert.Contains($"Set system initializers frame budget to {budgetMs} ms", output);
				return int.Parse(Regex.Match(File.ReadAllText(ReportPath(folder)), @"Frames during game loading: (\d+)").Groups[1].Value);
			}

			int small = Frames(1), large = Frames(50);
			// With 1 ms loading must take more than four times the frames it takes with 50 ms; on
			// failure the message shows both counts.
			Assert.True(small > 4 * large, $"{small} frames with 1 ms against {large} with 50 ms");
		}

		private static string NewGameFolder(string config)
		{
			// Each call makes a new, unique folder, so starts share no files.
			string folder = Directory.CreateTempSubdirectory("FasterStartup.Tests").FullName;
			if (config != null)
			{
				// The config folder has to exist before the file is written into a folder the game
				// has not yet used.
				Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
				File.WriteAllText(ConfigPath(folder), config);
			}
			return folder;
		}

		private static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "com.elevated.FasterStartup.cfg");

		private static string ReportPath(string folder) => Path.Combine(folder, "BepInEx", "FasterStartup_Report.txt");

		private static string Start(string folder, params string[] flags)
		{
			ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			// Passes example.dll next to the test assembly, then the game folder, then the flags.
			// ArgumentList keeps each one whole even if it contains spaces.
			foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), folder }.Concat(flags))
			{
				info.ArgumentList.Add(arg);
			}
			using Process process = Process.Start(info);
			// Reading starts before waiting, so a full output pipe cannot stall the child process.
			Task<string> output = process.StandardOutput.ReadToEndAsync();
			// Waits 120 000 ms, two minutes; Kill(true) also ends the child's own processes.
			if (!process.WaitForExit(120_000)) process.Kill(true);
			// Waits for the killed process to end so that ExitCode can be read.
			process.WaitForExit();
			Assert.True(process.ExitCode == 0, output.Result);
			return output.Result;
		}
	}
}
