/*
 * Reads and writes single registry values by full key path, logging each outcome and returning
 * null or false instead of throwing.
 */
using Agent.Log;
using Microsoft.Win32;
using System;

namespace Agent.Common
{
    public static class RegistryAPI
    {
        /// <summary>
        /// Full key path under HKEY_LOCAL_MACHINE, in the form the keyName argument of Read and
        /// Write expects.
        /// </summary>
        public const string SERVER_INFO_ROOT = @"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP";

        public static Object Read(string keyName, string valueName)
        {
            Object value = null;
            try
            {
                // GetValue yields null when the key is absent and, with this null default, also
                // when only the value is absent, so both cases are logged the same way.
                value = Registry.GetValue(keyName, valueName, null /*default value*/);
                if (value != null)
                {
                    Logger.Default.Info("Registry Key: " + keyName + @"\" + valueName + " = " + value);
                }
                else
                {
                    Logger.Default.Info("Registry Key Not Found : " + keyName + @"\" + valueName);
                }
            }
            catch (Exception err)
            {
                Logger.Default.ErrorFormat("Exception while reading Registry : {0}", err);
            }
            return value;
        }

        public static Boolean Write(string keyName, string valueName, Object value)
        {
            Boolean success = true;
            try
            {
                // SetValue creates the key when it is missing and takes the registry value kind
                // from the runtime type of value.
                Registry.SetValue(keyName, valueName, value);

                Logger.Default.Info("Set Registry Key: " + keyName + @"\" + valueName + " = " + value);
            }
            catch (Exception err)
            {
                Logger.Default.ErrorFormat("Exception while writing Registry : {0}", err);
                success = false;
            }
            return success;
        }
    }
}
