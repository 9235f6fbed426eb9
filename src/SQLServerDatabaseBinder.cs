/*
 * Restricts binary deserialization of a config file to four types: the database item, the two host
 * enums it holds, and Hashtable. Any other type throws SerializationException, which stops the
 * load.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using BackupAgent.Known.Objects;
using BackupAgent.Plugins.Device;

namespace BackupAgent.Plugins.SQLServer
{
	// lets a config file bring back only the types that SQLServerBackend.Serialize writes into it
	internal class SQLServerDatabaseBinder : SerializationBinder
	{
		private static readonly Type[] allowedTypes = new Type[] { typeof(SQLServerDatabase), typeof(PluginBackupItemType), typeof(PluginBackupMethod), typeof(Hashtable) };

		public override Type BindToType(string assemblyName, string typeName)
		{
			foreach (Type type in allowedTypes)
			{
				// Only the simple assembly name is compared, so version, culture and key may
				// differ.
				if (type.FullName == typeName && type.Assembly.GetName().Name == new AssemblyName(assemblyName).Name)
					return type;
			}
			throw new SerializationException("A config file may not hold " + typeName);
		}
	}
}
