/*
 * Finds the VxSdk.NET.dll file next to the running executable, records its file version, and
 * registers an AssemblyResolve handler. From then on, assemblies the runtime cannot find are
 * loaded from that folder. Start fills CurrentVersion and SdkLocation, and the handler reads
 * SdkLocation on every failed load, so Start must run before SDK code is used. Stop detaches the
 * handler. GetSdkPathsFromRegistry reads install paths from version-numbered registry subkeys and
 * logs each failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Obnodex.Core;

namespace MediaSdkSample
{
    internal static class SdkAssemblyLoader
    {
        // Registry keys where the SDK location is saved by the installer.
        const string InstallationRegistryKey = @"SOFTWARE\Genetec\Security Center\";
        /// <summary>
        /// The same key as seen in the 32-bit registry view on 64-bit Windows.
        /// </summary>
        const string InstallationRegistryKeyX64 = @"SOFTWARE\Wow6432Node\Genetec\Security Center\";

        // Registry value that contains the currently installed version
        const string SdkInstallPathName = "Installation Path";
        const string SdkEnvironmentalVariable = "GSC_SDK";
        const string SdkEnvironmentalVariablePrefix = "GSC_SDK_";

        /// <summary>
        /// Both stay at their initial values when no SDK file with a readable version is found.
        /// </summary>
        static Version CurrentVersion = null;
        static string SdkLocation = string.Empty;

        static void Log(string msg)
        {
            ObnodexLog.Log("", msg);
        }

        public static void Start()
        {
            Log("");
            Log("*******************************");
            Log("* Checking VideoXpert SDK     *");
            Log("*******************************");
            Log("");

            // Only one candidate folder is added, so the version map below holds at most one
            // entry.
            var paths = new List<string>();

			// All relevant assemblies should be located in the same location
			// as this executable file, so just look there.
            paths.Add(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));

            var versionPathMappings = new SortedDictionary<Version, string>();

            const string assemblyName = "VxSdk.NET.dll";

            foreach (var path in paths)
            {
                try
                {
                    var finalPath = Path.Combine(path, assemblyName);
                    // A missing file makes GetVersionInfo throw FileNotFoundException, which lands
                    // in the catch below and is logged.
                    var versionInfo = FileVersionInfo.GetVersionInfo(finalPath);

                    Version fullVersion = null;
                    // A file with no version resource or an unparsable version leaves fullVersion
                    // null, and the folder is skipped without a log entry.
                    Version.TryParse(versionInfo.FileVersion, out fullVersion);

                    // When two folders hold the same version, the first one seen is kept.
                    if (fullVersion != null && !versionPathMappings.ContainsKey(fullVersion))
                    {
                        versionPathMappings.Add(fullVersion, path);
                    }
                }
                catch (Exception)
                {
                    Log("Unable to retrieve SDK version from " + path);
                }
            }

            Log("");

            // The resolver is still registered below even when nothing was found; it then looks
            // for each file with no SDK folder in front of its name.
            if (versionPathMappings.Count == 0)
            {
                Log("ERROR: Could not find VideoXpert SDK");
                Log("       This service cannot connect to VideoXpert");
            }
            else
            {
                // Configure the resolver to use the latest version SDK, which is the last item
                var versionPathPair = versionPathMappings.Last();
                CurrentVersion = versionPathPair.Key;
                SdkLocation = versionPathPair.Value;
                Log("Using SDK " + CurrentVersion.ToString());

            }
            Log("");

            //setup the assembly resolver
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public static void Stop()
        {
            // Removing the handler is what Main does at shutdown, as the counterpart to the += in
            // Start.
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }

        /// <summary>
        /// Reads each subkey of registryKeyName whose name parses as a version, such as "5.8", and
        /// collects the string stored under registryValueName; errors at any level are logged and
        /// the paths found so far are still returned.
        /// </summary>
        private static List<string> GetSdkPathsFromRegistry(string registryKeyName, string registryValueName)
        {
            List<string> paths = new List<string>();

            try
            {
                // Open the registry sub key containing full list of sub keys with version numbers
                using (var localKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeyName))
                {
                    // A missing key means nothing is installed there, and an empty list is
                    // returned.
                    if (localKey == null)
                    {
                        return paths;
                    }

                    try
                    {
                        string[] installedVersionList = localKey.GetSubKeyNames();

                        foreach(string s in installedVersionList)
                        {
                            Version sdkVersion = null;
                            // Subkeys whose names are not versions are ignored.
                            if (Version.TryParse(s, out sdkVersion))
                            {
                                string privatePath = string.Empty;

                                // Open the registry key containing info
                                try
                                {
                                    // registryKeyName has to end with a backslash for this
                                    // concatenation to form a child key path.
                                    using (var installedVersionKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeyName + s))
                                    {
                                        if (installedVersionKey != null)
                                        {
                                            try
                                            {
                                                var val = installedVersionKey.GetValue(registryValueName);

                                                // Values that are not strings, such as DWORDs, are
                                                // ignored.
                                                if (val is string)
                                                {
                                                    privatePath = val as string;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log("Got exception while getting " + (registryKeyName + s) + " " + registryValueName + " registry value: " + e.Message);
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log("Got exception while opening " + (registryKeyName + s) + ": " + e.Message);
                                }

                                // Empty or missing values are not added, so every returned entry
                                // is a non-empty string.
                                if (privatePath != string.Empty)
                                {
                                    paths.Add(privatePath);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log("Got exception while enumerating " + registryKeyName + " subkey names: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log("Got exception while opening " + registryKeyName + ": " + e.Message);
            }

            return paths;
        }

        static bool IsWin64Process()
        {
            // Pointers are eight bytes only in a 64-bit process.
            return IntPtr.Size == 8;
        }

        /// <summary>
        /// Called by the runtime whenever a load fails. It maps the simple assembly name to
        /// "&lt;name&gt;.dll" in SdkLocation and loads that file if it exists; returning null tells
        /// the runtime this handler could not supply the assembly.
        /// </summary>
        static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly LoadedAssembly = null;
            AssemblyName FullAsmName = new AssemblyName(args.Name);

            // The lowercase comparison also matches names such as "Foo.Resources".
            if (FullAsmName.Name.ToLower().EndsWith(".resources") ||
                FullAsmName.Name.ToLower().EndsWith(".xmlserializers"))
            {
                // For some reason, the various pieces of the SDK request resource assemblies that don't exist
                // so don't bother writing errors in this case. Instead, tell the system that there was no error
                // even though it didn't load anything.
                return null;
            }

            // Only the simple name is used, so version, culture and public key in the request are
            // ignored when the file is chosen.
            var assemblyFile = Path.Combine(SdkLocation, FullAsmName.Name + ".dll");

            try
            {
                if (!String.IsNullOrEmpty(assemblyFile))
                {
                    // LoadFrom is skipped for missing files, so a missing assembly is logged, not
                    // thrown.
                    LoadedAssembly = File.Exists(assemblyFile) ? Assembly.LoadFrom(assemblyFile) : null;

                    if (LoadedAssembly == null)
                    {
                        Log(string.Format("The assembly resolver was unable to locate the specified assembly: {0}", assemblyFile));
                    }
                    else
                    {
                        var versionInfo = FileVersionInfo.GetVersionInfo(assemblyFile);
                        Log("Loaded " + FullAsmName.ToString() + " from " + assemblyFile + " (" + versionInfo.FileVersion + ")");
                    }
                }
            }
            catch (Exception e)
            {
                Log(string.Format("An exception was caught trying to locate a specified assembly: {0}. Description {1}", args.Name, e.Message));
                // Load errors, such as a corrupt or incompatible file, are logged and reported to
                // the runtime as not found.
                LoadedAssembly = null;
            }

            return LoadedAssembly;
        }
    }
}
