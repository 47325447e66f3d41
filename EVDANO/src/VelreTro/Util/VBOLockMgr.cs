/*
 * Checks the registry for a COM in-process server: VBOLockActiveXInstalled opens the
 * InprocServer32 key of a fixed CLSID under HKEY_CLASSES_ROOT and returns true only if its default
 * value names vbolock.ocx.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using Microsoft.CSharp;
using System.Management;


namespace  VelreTro.Util
{
    /// <summary>
    /// Prüft, ob die Kopierschutz-Komponente installiert ist.
    /// </summary>
    internal class VBOLockMgr
    {
        public static bool VBOLockActiveXInstalled()
        {
            Trace.WriteLine("Checking copy protection installed...");

            Microsoft.Win32.RegistryKey oRegKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID\\{25C91092-1613-11D3-AA3C-00E0291E4D4F}\\InprocServer32");

            if (oRegKey != null)
            {
                object oValue = oRegKey.GetValue("");
                string sPath = Convert.ToString(oValue);
                // Lower-casing makes the file-name match case-insensitive. Only the registered
                // path is checked, not whether the file exists, and a missing key gives false.
                sPath = sPath.ToLower();
                if (sPath.Contains("vbolock.ocx"))
                    return true;
            }
            return false;

        }
    }
}
