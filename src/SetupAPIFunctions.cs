/*
 * Wraps the native UpdateDriverForPlugAndPlayDevicesA export of newdev.dll: the library and export
 * are resolved at run time on each call, turned into a delegate, and invoked. A zero result is
 * converted into an exception whose message is a short error name that callers compare by exact
 * text, with an explanation as the inner exception.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace WUDriverInstallWrapper
{
    class SetupAPIFunctions
    {
        /// <summary>
        /// Values are passed through unchanged to the native call, so a configured integer such as
        /// 5 combines FORCE and NONINTERACTIVE.
        /// </summary>
        public enum INSTALLFLAG : uint
        {
            NONE = 0x00000000,
            FORCE = 0x00000001,  // Windows XP and later.
            READONLY = 0x00000002,  // Windows XP and later.
            NONINTERACTIVE = 0x00000004,  // Windows XP and later. Do not ask the user for input.
        };

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi)]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Throws on every failure, including when the library or export cannot be found; returns
        /// normally only when the native call reports success.
        /// </summary>
        public static void UpdateDriverForPlugAndPlayDevices(string HardwareID, string FullInfPath,
                            INSTALLFLAG InstallFlags)
        {
            //Call Setup API
            IntPtr libraryHandle;
            IntPtr functionAddress;
            int result;

            //Load Library
            libraryHandle = LoadLibrary("newdev.dll");
            if (libraryHandle == IntPtr.Zero)
                throw new Exception("Error: Unable to load library 'newdev.dll'");

            //Retrieve function address
            functionAddress = GetProcAddress(libraryHandle, "UpdateDriverForPlugAndPlayDevicesA");
            // The ANSI export name matches the delegate below, whose hardware ID and INF path
            // strings are marshaled as ANSI by default.
            if (functionAddress == IntPtr.Zero)
                throw new Exception("Error: Unable to resolve 'UpdateDriverForPlugAndPlayDevicesA' " +
                                    "in 'newdev.dll'");


            //Create the function pointer and call the function
            UpdateDriverForPlugAndPlayDevicesDelegate UpdateDriverForPlugAndPlayDevices =
                (UpdateDriverForPlugAndPlayDevicesDelegate)Marshal.GetDelegateForFunctionPointer(functionAddress,
                                typeof(UpdateDriverForPlugAndPlayDevicesDelegate));


            //Call SetupAPI to perform update
            result = UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HardwareID, FullInfPath, InstallFlags, IntPtr.Zero);

            // Zero signals failure; the last Win32 error can be read only because the delegate is
            // declared with SetLastError.
            if (result == 0)
            {
                int errCode = Marshal.GetLastWin32Error();

                switch (errCode)
                {
                    // The value exceeds int.MaxValue, so it needs an unchecked cast to compare
                    // against the signed error code.
                    case unchecked((int)0xE000020B):  //ERROR_NO_SUCH_DEVINST
                        // The outer message must stay exactly as written because Program branches
                        // on it.
                        throw new Exception("ERROR_NO_SUCH_DEVINST",
                            new Exception("This is due to SetupAPI not finding an instance of '" + HardwareID + "' on the system."));

                    case 259:
                        throw new Exception("ERROR_NO_MORE_ITEMS",
                            new Exception("The INF file did not contain a better match to the hardwareID (no devices were updated)"));

                    case 2:
                        throw new Exception("ERROR_FILE_NOT_FOUND",
                            new Exception("This is often caused by passing a folder to the path of the INF:  FullInfPath must be a path to a single INF File"));

                    default:
                        // Unlisted codes are formatted as eight hex digits, for example 5 becomes
                        // ERROR 00000005, which Program treats as an unknown failure.
                        throw new Exception("ERROR " + errCode.ToString("x8"),
                            new Exception("Consult DDK for translation of error code"));
                }
            }
        }
        //Setup API Delegate
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate int UpdateDriverForPlugAndPlayDevicesDelegate
                                                (IntPtr parentWindow,
                                                string hardwareId,
                                                string fullInfPath,
                                                INSTALLFLAG installFlags,
                                                IntPtr bRebootRequired);
    }
}
