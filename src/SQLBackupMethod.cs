/*
 * Names the two backup kinds SQL Server is asked for: full and differential.
 */
namespace BackupAgent.Plugins.SQLServer
{
	public enum SQLBackupMethod
	{
		FULL,
		DIFFERENTIAL
	}
}
