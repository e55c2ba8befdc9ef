// Stand-in for BepInEx's logging: log sources, the listeners every source reports to, and the console listener.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
	/// <summary>
	/// These levels are plain counted values without None or Fatal, unlike BepInEx, where they are
	/// bit flags that include those two.
	/// </summary>
	public enum LogLevel
	{
		Error,
		Warning,
		Message,
		Info,
		Debug
	}

	public interface ILogSource
	{
		string SourceName { get; }
	}

	public interface ILogListener : IDisposable
	{
		void LogEvent(object sender, LogEventArgs eventArgs);
	}

	public class LogEventArgs : EventArgs
	{
		public LogEventArgs(object data, LogLevel level, ILogSource source)
		{
			Data = data;
			Level = level;
			Source = source;
		}

		public object Data { get; }

		public LogLevel Level { get; }

		public ILogSource Source { get; }

		public override string ToString() => $"[{Level,-7}:{Source.SourceName,16}] {Data}";
	}

	public static class Logger
	{
		public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
	}

	public class ManualLogSource : ILogSource
	{
		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		public string SourceName { get; }

		public void Log(LogLevel level, object data)
		{
			LogEventArgs eventArgs = new LogEventArgs(data, level, this);
			foreach (ILogListener listener in new List<ILogListener>(Logger.Listeners))
			{
				listener.LogEvent(this, eventArgs);
			}
		}

		public void LogError(object data) => Log(LogLevel.Error, data);

		public void LogWarning(object data) => Log(LogLevel.Warning, data);

		public void LogMessage(object data) => Log(LogLevel.Message, data);

		public void LogInfo(object data) => Log(LogLevel.Info, data);

		public void LogDebug(object data) => Log(LogLevel.Debug, data);
	}

	/// <summary>
	/// Prints every log event of every level to the console.
	/// </summary>
	public class ConsoleLogListener : ILogListener
	{
		public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);

		public void Dispose()
		{
		}
	}
}
