/*
 * Holds the server, login and temp-folder settings a plug-in is initialized with; because it is
 * serializable, the copy that GetConfig returns can initialize another plug-in.
 */
using System;
using BackupAgent.Plugins.Common;

namespace BackupAgent.Plugins.SQLServer
{
	[Serializable]
	public class SQLServerConfig : PluginConfig
	{
		#region "Properties"
		public string HostName { get; set; }
		public string ServerName { get; set; }
		public string UserName { get; set; }
		public string UserPass { get; set; }
		public string TempDir { get; set; }
		public bool Active { get; set; }
		public bool UseIntegratedSecurity { get; set; }
		#endregion
	}
}
