/*
 * Writes the installed .NET Framework versions to the shared log, read from the NDP setup keys in
 * the local-machine registry. The first pass walks every key whose name starts with "v" and, when
 * a key has no Version of its own, that key's subkeys. The second pass reads the Release value
 * under v4\Full in the 32-bit view and maps it to a 4.5-family label. Start calls it once at
 * start-up.
 */
using Microsoft.Win32;
using System;

namespace Obnodex.Core
{
	class WindowsUtils
	{
        private static void Log(string msg)
        {
            ObnodexLog.Log("", msg);
        }

		public static void GetInstalledDotNetVersions()
		{
            Log("Installed .NET versions:");
            
            GetVersionFromRegistry();
            Get45or451FromRegistry();
		}

        private static void GetVersionFromRegistry()
		{
            // Uses the registry view that matches the running process.
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    // Only subkey names starting with "v" are treated as version keys.
                    if (versionKeyName.StartsWith("v"))
                    {

                        RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        string name = (string)versionKey.GetValue("Version", "");
                        string sp = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        // With no Install value, the key is logged with its version alone. With
                        // Install "1" and a service pack, the SP number is added. When Install is
                        // set but SP is empty, nothing is logged at this level.
                        if (install == "")
                            Log(versionKeyName + "  " + name);
                        else
                        {
                            if (sp != "" && install == "1")
                            {
                                Log(versionKeyName + "  " + name + "  SP" + sp);
                            }
                        }
                        // A key with its own Version is done. A key without one is described
                        // through its subkeys instead.
                        if (name != "")
                        {
                            continue;
                        }
                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                        {
                            RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                            name = (string)subKey.GetValue("Version", "");
                            // SP is re-read only when the subkey has a Version, so a subkey
                            // without one reuses the SP of the previous key or subkey.
                            if (name != "")
                                sp = subKey.GetValue("SP", "").ToString();
                            install = subKey.GetValue("Install", "").ToString();
                            // A subkey with no Install value is logged under the parent key's
                            // name.
                            if (install == "")
                            { Log(versionKeyName + "  " + name); }
                            else
                            {
                                if (sp != "" && install == "1")
                                {
                                    Log("  " + subKeyName + "  " + name + "  SP" + sp);
                                }
                                else if (install == "1")
                                {
                                    Log("  " + subKeyName + "  " + name);
                                }
                            }
                        }
                    }
                }
            }
            
		}

        private static void Get45or451FromRegistry()
        {
            // The null-conditional read makes a missing key give Convert.ToInt32(null), which is
            // 0, so the log shows "No 4.5 or later version detected".
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                int releaseKey = Convert.ToInt32(ndpKey?.GetValue("Release"));
                Log("Version: " + CheckFor45DotVersion(releaseKey));
            }
        }

        // Checking the version using >= will enable forward compatibility. 
        private static string CheckFor45DotVersion(int releaseKey)
        {
            // The thresholds are tested from the highest down, so the first match gives the newest
            // label. For example, 378700 fails 379893 but passes 378675, giving "4.5.1 or later".
            if (releaseKey >= 379893)
            {
                return "4.5.2 or later";
            }
            if (releaseKey >= 378675)
            {
                return "4.5.1 or later";
            }
            if (releaseKey >= 378389)
            {
                return "4.5 or later";
            }
            return "No 4.5 or later version detected";
        }
	}
}
