#!/usr/bin/env bash
# Stand-in for the product's setup on this machine: after `mono GalleLia.exe -install` has written
# the service's key, it writes what the setup leaves there and in the file system. ConfigPath,
# LogsPath and HelpPath go on the service's key, the service's configuration pair and the help
# guides into their folders under CommonApplicationData (where Program.cs writes
# ServiceControl.log), and the service's name under HKLM\Software\Obnodex\SoldaRa, where SoldaRa
# lists the services it configures. It also writes what Windows holds of the installed .NET Framework
# 4.8 under HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP, which GalleLia lists at its start and
# Mono's registry lacks. Run it as root (Mono's HKLM is /etc/mono/registry).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
common=$(csharp -e 'print(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))')
export SERVICE_DIR="$common/Obnodex/VideoXpert Service/"

mkdir -p "${SERVICE_DIR}Config" "${SERVICE_DIR}Logs" "${SERVICE_DIR}Help"
cp "$top/Obnodex/src/GalleLia/configuration.xsd" "$top/Obnodex/src/GalleLia/configuration.xml" "${SERVICE_DIR}Config/"
cp "$top"/SoldaRa/src/Help/*.pdf "${SERVICE_DIR}Help/"

csharp -e '
string dir = Environment.GetEnvironmentVariable("SERVICE_DIR");
var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OBNODEX VideoXpert Service", true);
if (key == null) { Console.Error.WriteLine("The service is not installed: run mono GalleLia.exe -install first."); Environment.Exit(1); }
key.SetValue("ConfigPath", dir + "Config/");
key.SetValue("LogsPath", dir + "Logs/");
key.SetValue("HelpPath", dir + "Help/");
key.Close();
var ndp = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
ndp.SetValue("Version", "4.8.04084");
ndp.SetValue("Release", 528040);
ndp.SetValue("Install", 1);
ndp.Close();
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Obnodex\SoldaRa").SetValue("OBNODEX VideoXpert Service", "");
'
echo "Set up OBNODEX VideoXpert Service in $SERVICE_DIR"
