/*
 * Wraps the Windows QueryDosDeviceW call to resolve a DOS device name to the device path it points
 * to.
 */
using System;
using System.Runtime.InteropServices;

using Agent.Log;

namespace Agent.Native
{
    public static class NativeHandler
    {

        private const string Kernel32Dll = "Kernel32.dll";
        // max path? lets assume max of 512
        private const int MaxPath = 512;
        
        [DllImport( Kernel32Dll, EntryPoint = "QueryDosDeviceW", CallingConvention = CallingConvention.StdCall )]
        static extern int QueryDosDeviceW( [In, MarshalAs( UnmanagedType.LPWStr )] string lpDeviceName, [Out, MarshalAs( UnmanagedType.LPWStr )] System.Text.StringBuilder lpTargetPath, [In] int ucchMax );

        /// <summary>
        /// Returns the target path QueryDosDeviceW writes into the buffer, for example "C:" to a
        /// string such as "\Device\HarddiskVolume2". Failures are only logged: a zero result or an
        /// exception still returns whatever the buffer holds.
        /// </summary>
        public static string getDosName(string lpDeviceName)
        {
            // Capacity and maximum capacity are both MaxPath, the same count passed as ucchMax, so
            // the native call is never told the buffer is larger than it is.
            System.Text.StringBuilder targetPath = new System.Text.StringBuilder(MaxPath, MaxPath);
            Logger.Default.InfoFormat("Drive {0}", lpDeviceName);
            try
            {
                int result = QueryDosDeviceW(lpDeviceName, targetPath, MaxPath);
                if (result == 0)
                {
                    Logger.Default.ErrorFormat("EXCEPTION :: NativeHandler.getDosName :: QueryDosDeviceW Failed!!");
                }
                Logger.Default.InfoFormat(" Device Name : " + targetPath.ToString());
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION :: NativeHandler.getDosName\n{0}", e);
            }
            return targetPath.ToString();
        }
    }
}
