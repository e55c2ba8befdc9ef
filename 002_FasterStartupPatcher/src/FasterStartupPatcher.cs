/*
 * Records a startup timeline of timestamped log events and named milestones, measured in
 * milliseconds since process start. The patcher targets no assemblies and its Patch does nothing;
 * Initialize starts the clock and registers a listener so every log event is copied into the
 * timeline, and Finish adds a closing milestone. Entries go to a shared list under a lock until
 * Stop hands the list to the caller and nulls the field, after which new entries are dropped.
 * Start must run before anything is recorded, since Add ignores calls while the stopwatch is idle.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mono.Cecil;

namespace FasterStartup.Patcher
{
    public static class FasterStartupPatcher
    {
        public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

        public static void Initialize()
        {
            StartupTimeline.Start();
            Logger.Listeners.Add(new TimelineLogListener());
            StartupTimeline.Mark("Preloader patchers initializing");
        }

        public static void Patch(AssemblyDefinition assembly)
        {
        }

        public static void Finish()
        {
            StartupTimeline.Mark("Preloader patching finished");
        }
    }

    public static class StartupTimeline
    {
        private static readonly System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        private static readonly object entriesLock = new object();
        /// <summary>
        /// Null after Stop; that null is what Add checks to discard late entries.
        /// </summary>
        private static List<TimelineEntry> entries = new List<TimelineEntry>(8192);
        /// <summary>
        /// Time already elapsed between process start and Start, so timestamps count from process
        /// start rather than from Start.
        /// </summary>
        private static double offsetMs;

        public static bool IsRunning
        {
            get
            {
                return stopwatch.IsRunning;
            }
        }

        public static double NowMs
        {
            get
            {
                return offsetMs + stopwatch.Elapsed.TotalMilliseconds;
            }
        }

        public static void Start()
        {
            // Makes repeated Start calls no-ops, keeping the first offset.
            if (stopwatch.IsRunning)
            {
                return;
            }

            try
            {
                // Example: process started 2.5 s earlier gives offsetMs 2500, so the first NowMs
                // is about 2500.
                offsetMs = (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds;
                // Negative or over ten minutes is treated as unusable and replaced by 0.
                if (offsetMs < 0d || offsetMs > 600000d)
                {
                    offsetMs = 0d;
                }
            }
            catch
            {
                offsetMs = 0d;
            }

            stopwatch.Start();
        }

        public static void Mark(string message)
        {
            Add("FasterStartup", LogLevel.Message, "== " + message);
        }

        internal static void Add(string source, LogLevel level, string message)
        {
            if (!stopwatch.IsRunning)
            {
                return;
            }

            var entry = new TimelineEntry
            {
                timeMs = NowMs,
                source = source,
                level = level,
                message = message
            };

            lock (entriesLock)
            {
                if (entries == null)
                {
                    return;
                }

                entries.Add(entry);
            }
        }

        /// <summary>
        /// Transfers ownership of the list to the caller; the stopwatch keeps running. A second
        /// call returns a new empty list.
        /// </summary>
        public static List<TimelineEntry> Stop()
        {
            lock (entriesLock)
            {
                var collectedEntries = entries;
                if (collectedEntries == null)
                {
                    collectedEntries = new List<TimelineEntry>();
                }

                entries = null;
                return collectedEntries;
            }
        }
    }

    internal sealed class TimelineLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // A missing source is recorded as "?", and missing data as an empty string.
            StartupTimeline.Add(eventArgs.Source?.SourceName ?? "?", eventArgs.Level, eventArgs.Data?.ToString() ?? "");
        }

        public void Dispose()
        {
        }
    }

    public struct TimelineEntry
    {
        public double timeMs;
        public string source;
        public LogLevel level;
        public string message;
    }
}
