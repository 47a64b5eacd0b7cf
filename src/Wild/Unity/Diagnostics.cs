/*
 * Builds a readable report on a native plugin load failure by loading the library again itself
 * with LoadLibraryW from the player's Plugins/x86_64 folder and recording whether that worked,
 * with the Win32 error code if it did not.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Windows = Wild.Windows;
using UnityEngine;

namespace Wild.Unity
{
    public static class Diagnostics
    {
        public static string DiagnoseLibraryLoadFailure(string libName)
        {
            var sb = new StringBuilder();
            try
            {
                var manualPath = Path.Combine(Application.dataPath, "Plugins", "x86_64", libName + ".dll");
                sb.Append($"LoadLibrary(\"{manualPath}\")");
      
                var manualResult = Windows.Api.LoadLibraryW(manualPath);

                if (manualResult == UIntPtr.Zero)
                {
                    // Read straight after the call, before any other interop call can overwrite
                    // the thread's last error.
                    var lastError = Marshal.GetLastWin32Error();
                    sb.AppendLine(" failed.");
                    sb.AppendLine("Error Code: " + lastError);
                }
                else
                {
                    sb.AppendLine(" succeeded.");                  
                }
            }
            catch (Exception ex)
            {
                // An exception, such as one from a bad path, is added to the report rather than
                // thrown, so the caller always gets a string.
                sb.Append("Diagnostics Exception: ");
                sb.Append(ex.ToString());                  
            }
            return sb.ToString();
        }
    }
}
