/*
 * Reads and writes single registry values by full key path, logging each result and catching every
 * exception so that a failure becomes null or false.
 */
using System;

using Microsoft.Win32;

using Agent.Log;

namespace Agent.Common
{
	public static class RegistryAPI
	{
		public const String SERVER_INFO_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP";
		
		public static object Read(String keyName, String valueName)
		{
			object value = null;

			try
			{
				// keyName must begin with a hive name such as HKEY_LOCAL_MACHINE. A missing key
				// and a missing value both yield null here, and both are logged as not found.
				value = Registry.GetValue (keyName, valueName, null);

				if(value != null)
				{
					Logger.Default.Info("Registry Key: "			   + 
												keyName + @"\" + valueName + 
												" = "			   + value);
				}
				else
				{
					Logger.Default.Info("Registry Key Not Found : "			    + 
												keyName + @"\" + valueName);  
				}
			}

			catch(Exception e)
			{
				Logger.Default.ErrorFormat("Exception while reading Registry : {0}", e);
			}

			return value;
		}

		public static bool Write(String keyName, String valueName, object value)
		{
			bool writeDone = true;
			
			try
			{
				// SetValue creates the key if it does not exist, and it infers the registry value
				// type from the .NET type of value.
				Registry.SetValue (keyName, valueName, value);

				Logger.Default.Info("Set Registry Key: "	+ 
											keyName + @"\" + valueName +
											" = "			   + value);
			}

			catch(Exception e)
			{
				Logger.Default.ErrorFormat("Exception while writing Registry : {0}", e);
				writeDone = false;
			}

			return writeDone;
		}
	}
}
