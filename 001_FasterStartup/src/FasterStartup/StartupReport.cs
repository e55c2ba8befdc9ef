using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using FasterStartup.Patcher;

namespace FasterStartup
{
	/// <summary>
	/// Writes BepInEx/FasterStartup_Report.txt: where the time from the process starting to
	/// the main menu went. Only built from the timeline, so it's only written when the
	/// timeline is running.
	/// </summary>
	internal static class StartupReport
	{
		internal const string StagePrefix = "Stage: ";

		internal static string ReportPath => Path.Combine(Paths.BepInExRootPath, "FasterStartup_Report.txt");

		internal static bool TimelineAvailable
		{
			// Any failure reaching the timeline, such as its assembly not being loaded, counts as
			// not running.
			get { try { return IsTimelineRunning(); } catch (Exception) { return false; } }
		}

		/// <summary>
		/// Kept out of line so the patcher assembly is only touched inside the try in
		/// TimelineAvailable.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool IsTimelineRunning()
		{
			return StartupTimeline.IsRunning;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static double NowMs()
		{
			return StartupTimeline.NowMs;
		}

		/// <summary>
		/// Stops the timeline, writes the report file and logs a short summary.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Write(int loadingFrames, string settingsSummary)
		{
			List<TimelineEntry> entries = StartupTimeline.Stop();
			// Nothing was recorded, so no file and no summary are written.
			if (entries.Count == 0) return;

			// The last entry is taken as the first frame of the main menu; every total ends there.
			double mainMenuMs = entries[entries.Count - 1].timeMs;
			double first = entries[0].timeMs;
			// Missing chainloader markers fall back so that spans come out as zero, never
			// negative: with no start, the preloader span is 0; with no end, the plugins span is
			// 0.
			double chainloader = FindTime(entries, "BepInEx", "Chainloader started") ?? first;
			double chainloaderEnd = FindTime(entries, "BepInEx", "Chainloader startup complete") ?? chainloader;

			List<Span> plugins = PluginSpans(entries, chainloaderEnd);
			List<Span> stages = StageSpans(entries, chainloaderEnd, mainMenuMs);

			StringBuilder sb = new StringBuilder();
			sb.AppendLine($"FasterStartup startup report ({DateTime.Now:yyyy-MM-dd HH:mm:ss})");
			sb.AppendLine(settingsSummary);
			sb.AppendLine();
			sb.AppendLine("Game start -> main menu:     " + Seconds(mainMenuMs));
			sb.AppendLine("  Engine start:              " + Seconds(first));
			sb.AppendLine("  Preloader (patchers):      " + Seconds(chainloader - first));
			sb.AppendLine("  Plugins (chainloader):     " + Seconds(chainloaderEnd - chainloader));
			sb.AppendLine("  Game loading:              " + Seconds(mainMenuMs - chainloaderEnd));
			// Example: 12 000 ms of game loading over 600 frames gives "avg 20.0 ms".
			if (loadingFrames > 0) sb.AppendLine($"  Frames during game loading: {loadingFrames} (avg {(mainMenuMs - chainloaderEnd) / loadingFrames:0.0} ms)");
			sb.AppendLine();

			sb.AppendLine("Game loading stages:");
			foreach (Span s in stages) sb.AppendLine($"  {Seconds(s.startMs),9} {Seconds(s.durationMs),9}  {s.name}");
			sb.AppendLine();

			// Per pack, when each step finished and its own main-thread time. Slowest first,
			// so that the ones to look at are at the top.
			if (ContentPackTimer.timings.Count > 0)
			{
				sb.AppendLine("Content packs (when each step finished, counted from the start of content loading; and the main-thread");
				sb.AppendLine("time spent in the pack's own code, not counting the assets it waits for). Slowest load first:");
				sb.AppendLine($"  {"loaded",9} {"generated",9} {"finalized",9} {"own time",9}  content pack");
				// Ordered by when loading finished, so the latest-finishing pack comes first.
				foreach (ContentPackTimer.Timing t in ContentPackTimer.timings.OrderByDescending(t => t.loadDoneMs))
				{
					sb.AppendLine($"  {Seconds(t.loadDoneMs),9} {Seconds(t.generateDoneMs),9} {Seconds(t.finalizeDoneMs),9} {Seconds(t.mainThreadMs),9}  {t.identifier}");
				}
				sb.AppendLine();
			}

			sb.AppendLine("Plugin load times (Awake), slowest first:");
			foreach (Span p in plugins.OrderByDescending(p => p.durationMs)) sb.AppendLine($"  {Seconds(p.durationMs),9}  {p.name}");
			sb.AppendLine();

			sb.AppendLine("Timeline (time since game start, time since previous line):");
			double last = 0;
			foreach (TimelineEntry e in entries)
			{
				// Later lines of a multi-line message are indented so they line up under the
				// message column.
				string message = e.message.Replace("\r", "").Replace("\n", "\n                         ");
				// The first delta is counted from 0, so it equals the first entry's time.
				sb.AppendLine($"{e.timeMs / 1000.0,9:0.000}s {e.timeMs - last,8:+0.0}ms [{e.level,-7}:{e.source,15}] {message}");
				last = e.timeMs;
			}

			File.WriteAllText(ReportPath, sb.ToString());

			IEnumerable<string> top3 = plugins.OrderByDescending(p => p.durationMs).Take(3).Select(p => p.name + " " + Seconds(p.durationMs));
			FasterStartupPlugin.Log.LogMessage("Startup took " + Seconds(mainMenuMs)
				+ ": engine " + Seconds(first) + ", preloader " + Seconds(chainloader - first)
				+ ", plugins " + Seconds(chainloaderEnd - chainloader) + ", game loading " + Seconds(mainMenuMs - chainloaderEnd)
				+ ". Slowest plugins: " + string.Join(", ", top3) + ". Full report: " + ReportPath);
		}

		private static string Seconds(double ms) => $"{ms / 1000.0:0.00}s";

		/// <summary>
		/// Returns the first match only; a repeated message keeps its earliest time.
		/// </summary>
		private static double? FindTime(List<TimelineEntry> entries, string source, string messageStart)
		{
			foreach (TimelineEntry e in entries)
			{
				if (e.source == source && e.message.StartsWith(messageStart, StringComparison.Ordinal)) return e.timeMs;
			}
			return null;
		}

		/// <summary>
		/// Where the chainloader spent its time on each plugin, taken from the chainloader's
		/// own messages: a plugin's span runs from its "Loading [X]" message to the next
		/// "Loading [", "TS Manifest" or "Chainloader startup complete" message.
		/// </summary>
		private static List<Span> PluginSpans(List<TimelineEntry> entries, double chainloaderEnd)
		{
			List<Span> result = new List<Span>();
			Span current = new Span();
			bool spanOpen = false;
			foreach (TimelineEntry e in entries)
			{
				// Entries after the chainloader finished can't belong to a plugin.
				if (e.timeMs > chainloaderEnd) break;
				if (e.source != "BepInEx") continue;
				bool loading = e.message.StartsWith("Loading [", StringComparison.Ordinal);
				// The TS Manifest and completion messages end a plugin's span without starting a
				// new one.
				if (spanOpen && (loading || e.message.StartsWith("TS Manifest", StringComparison.Ordinal) || e.message.StartsWith("Chainloader startup complete", StringComparison.Ordinal)))
				{
					current.durationMs = e.timeMs - current.startMs;
					result.Add(current);
					spanOpen = false;
				}
				if (loading)
				{
					// "Loading [Foo 1.0]" gives the name "Foo 1.0".
					string name = e.message.Substring("Loading [".Length).TrimEnd(']');
					current = new Span { name = name, startMs = e.timeMs };
					spanOpen = true;
				}
			}
			if (spanOpen)
			{
				// A plugin still open when the entries run out is closed at the chainloader's end.
				current.durationMs = chainloaderEnd - current.startMs;
				result.Add(current);
			}
			return result;
		}

		/// <summary>
		/// The stages of game loading, worked out of the stages' timeline markers: each span
		/// runs from the previous marker (or the end of the chainloader) to the next one.
		/// </summary>
		private static List<Span> StageSpans(List<TimelineEntry> entries, double chainloaderEnd, double endMs)
		{
			List<Span> result = new List<Span>();
			double start = chainloaderEnd;
			foreach (TimelineEntry e in entries)
			{
				if (e.source == "FasterStartup" && e.message.StartsWith(StagePrefix, StringComparison.Ordinal))
				{
					// Each span is named after the marker that ends it; time after the last marker
					// runs up to endMs, the first frame of the main menu.
					result.Add(new Span { name = "until " + e.message.Substring(StagePrefix.Length), startMs = start, durationMs = e.timeMs - start });
					start = e.timeMs;
				}
			}
			if (endMs > start) result.Add(new Span { name = "until the first frame of the main menu", startMs = start, durationMs = endMs - start });
			return result;
		}

		private struct Span { public string name; public double startMs; public double durationMs; }
	}
}
