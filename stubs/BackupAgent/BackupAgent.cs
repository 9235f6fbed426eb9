// Stand-in for the plug-in API of the host backup program that loads SQLServerBackend.
// The host program can't be had here: this holds only the types and members the plug-in calls,
// and its diagnostics and log calls write to System.Diagnostics.Trace.
using System;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;
using BackupAgent.Known.Objects;
using BackupAgent.Plugins.Device;

namespace BackupAgent.Known.Objects
{
	public enum PluginBackupItemType
	{
		SQLServer,
		SQLDatabase
	}
}

namespace BackupAgent.Plugins.Device
{
	public enum PluginBackupMethod
	{
		FULL,
		DIFFERENTIAL
	}
}

namespace BackupAgent.Plugins.Common
{
	[Serializable]
	public class PluginConfig
	{
	}

	[Serializable]
	public class PluginBackupItem
	{
		public string Text { get; set; }
		public string FullPath { get; set; }
		public PluginBackupItemType Type { get; set; }
		public long Length { get; set; }
		public PluginBackupMethod BackupMethod { get; set; }

		public virtual bool IsBackupable
		{
			get { return true; }
		}
	}

	// what the host calls on a plug-in
	public interface IBackupAgentPlugin
	{
		bool LoadConfig(PluginConfig cfg);
		PluginConfig GetConfig();
		bool Initialize(PluginConfig config);
		bool Initialize();
		TreeNode GetBackupItems();
		TreeNode GetRestoreItems();
		ArrayList GetValidPaths(string fullpath);
		object GetItemFromPath(string fullpath);
		ArrayList Backup(string fullpath);
		ArrayList Backup(object item);
		bool LoadRestoreConfig(string serializedfile);
		bool LoadRestoreConfig(string serializedfile, bool reset);
		bool LoadRestoreConfig(string serializedfile, bool reset, bool useTempDirFromSerializedFile);
		bool DoRestore();
	}
}

namespace BackupAgent.Diagnostics.Interfaces
{
	public enum DiagnosticLevel
	{
		Debug,
		Error
	}

	public class DiagnosticsService
	{
		public static readonly DiagnosticsService Instance = new DiagnosticsService();

		public static DiagnosticsService GetDiagnosticsService()
		{
			return Instance;
		}

		public void ReportDiaganostigInformation(DiagnosticLevel level, object[] args, string message)
		{
			Trace.WriteLine(message, level.ToString());
		}

		public void ReportDiaganostigInformation(DiagnosticLevel level, object[] args, string message, string exception, string stackTrace)
		{
			Trace.WriteLine(message + " " + exception, level.ToString());
		}
	}
}

namespace BackupAgent.Logging
{
	public enum LogAction
	{
		Backup
	}

	public enum LogType
	{
		SQLServer
	}

	public class EventLogWriter
	{
		public static void WriteWarning(string message, Exception exception, LogAction action, LogType type)
		{
			Trace.TraceWarning("{0} {1}: {2} {3}", type, action, message, exception);
		}
	}

	public class LoggerService
	{
		public static void LogError(string message, Exception exception)
		{
			Trace.TraceError("{0} {1}", message, exception);
		}
	}
}

namespace BackupAgent.Utils.Common
{
	public class Tracing
	{
		public static readonly Tracing Instance = new Tracing();

		public void TraceStack()
		{
			Trace.WriteLine(new StackTrace(1).ToString(), "Stack");
		}
	}
}

namespace BackupAgent.Utils.System
{
	public class Win32
	{
		// joins a folder and a name with one backslash, as Windows paths are written
		public static string MapPath(string path, string name)
		{
			return path.TrimEnd('\\') + "\\" + name.TrimStart('\\');
		}
	}
}
