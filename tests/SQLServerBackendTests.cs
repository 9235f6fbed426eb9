using NUnit.Framework;

namespace BackupAgent.Plugins.SQLServer.Tests
{
	[TestFixture]
	public class SQLServerBackendTests
	{
		[Test]
		public void GetSqlNameNamesEachVersion()
		{
			Assert.AreEqual("MS SQL Server 2000", SQLServerBackend.GetSqlName("8.00.2039"));
			Assert.AreEqual("MS SQL Server 2008 R2", SQLServerBackend.GetSqlName("10.50.1600"));
			Assert.AreEqual("MS SQL Server 2012", SQLServerBackend.GetSqlName("11.00.2100"));
			Assert.AreEqual("MS SQL Server 13", SQLServerBackend.GetSqlName("13.0.1"));
			Assert.AreEqual("Unknown SQL", SQLServerBackend.GetSqlName("garbage"));
		}

		[Test]
		public void GetOriginalDataBaseNameDropsTheCopySuffix()
		{
			Assert.AreEqual("sales", SQLServerBackend.GetOriginalDataBaseName("sales_copy(2)"));
			Assert.AreEqual("sales", SQLServerBackend.GetOriginalDataBaseName("sales"));
		}
	}
}
