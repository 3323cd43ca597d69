/*
 * Wraps a ServiceController for one named service and adds file locations read from the service's
 * registry entry. The constructor builds the ServiceInfos first, then the controller. getState
 * maps the controller's status into ServiceState. startService, stopService and restartService
 * block until the target status or a timeout, 10000 ms by default, and report the outcome as a
 * bool rather than throwing. Only getState records a failure in lastException for the caller to
 * read.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;

namespace SoldaRa
{

    class ServiceInterface
    {
        ServiceController mService;
        ServiceInfos mServiceInfos;
        SoldaRaException mLastException;


        /// <summary>
        /// In milliseconds; used whenever a caller passes a negative timeout.
        /// </summary>
        int mTimeOut = 10000;

        public int DefaultTimeOut
        {
            get { return mTimeOut; }
        }

        public ServiceInfos ServiceInfos
        {
            get
            {
                return mServiceInfos;
            }
        }

        /// <summary>
        /// Written only by getState's error path and never cleared, so it may describe an older
        /// failure after later calls succeed.
        /// </summary>
        public SoldaRaException lastException
        {
            get
            {
                return mLastException;
            }
        }

        public ServiceInterface(string aServiceName)
        {

            // Exceptions from getInfos propagate out of the constructor; for example, if ImagePath
            // names a file that is not there, FileVersionInfo.GetVersionInfo throws and no object
            // is built.
            mServiceInfos = getInfos(aServiceName);
            try
            {
                mService = new ServiceController(aServiceName);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Reads HKLM\SYSTEM\CurrentControlSet\services\&lt;name&gt;; a missing key or a missing
        /// ImagePath value yields a ServiceInfos holding only the name.
        /// </summary>
        private ServiceInfos getInfos(string aServiceName)
        {

            RegistryKey key = Registry.LocalMachine;
            key = key.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + aServiceName);
            if(key == null)
            {
                return new ServiceInfos(aServiceName);
            }
            
            string aExeFileName;
            string aExeDir;
            string aExeVersion;
            string aConfigDir;
            string aConfigFileName;
            string aHelpDir;
            string aLogDir;


            object value = key.GetValue(@"ImagePath");
            if(value == null)
            {
                key.Close();
                return new ServiceInfos(aServiceName);
            }

            string binPath = value.ToString();

            // A quoted path is the text inside the first pair of quotes, so "C:\Svc\a.exe" -x
            // becomes C:\Svc\a.exe.
            if (binPath.StartsWith("\""))
            {
                binPath = Regex.Match(binPath, "\"([^\"]+)\"").Groups[1].Value;
            }
            else
            {
                // An unquoted ImagePath ends with the program, so arguments after ".exe" are
                // dropped.
                binPath = Regex.Replace(binPath, @"(?<=\.exe)\s.*$", "", RegexOptions.IgnoreCase);
            }
            // A \SystemRoot\ prefix, as built-in services write it, is %SystemRoot%.
            binPath = Regex.Replace(binPath, @"^\\SystemRoot\\", @"%SystemRoot%\", RegexOptions.IgnoreCase);
            // After the prefix rewrite, \SystemRoot\System32\svc.exe becomes
            // %SystemRoot%\System32\svc.exe, which expands to the Windows folder, such as
            // C:\Windows\System32\svc.exe.
            binPath = System.Environment.ExpandEnvironmentVariables(binPath);
            string[] strsPath = binPath.Split('\\');
            // The file name is the text after the last backslash, such as svc.exe from
            // C:\Windows\System32\svc.exe.
            aExeFileName = strsPath[strsPath.Count() - 1];
            // Removing the file name leaves the folder with its trailing backslash, such as
            // C:\Windows\System32\.
            aExeDir = binPath.Replace(aExeFileName, "");

            // Exe Version
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(binPath);
            // ProductVersion is null when the executable carries no version resource.
            aExeVersion = version.ProductVersion;

            // ConfigPath, HelpPath and LogsPath are optional values; each one that is absent
            // leaves its field null.
            value = key.GetValue(@"ConfigPath");
            if(value == null)
                aConfigDir = null;
            else
                aConfigDir = value.ToString();

            // The configuration file name is fixed rather than read from the registry.
            aConfigFileName = "configuration";

            value = key.GetValue(@"HelpPath");
            if(value == null)
                aHelpDir = null;
            else
                aHelpDir = value.ToString();

            value = key.GetValue(@"LogsPath");
            if(value == null)
                aLogDir = null;
            else
                aLogDir = value.ToString();
            key.Close();

            ServiceInfos infos = new ServiceInfos(aServiceName, aExeFileName, aExeDir, aExeVersion,
                               aConfigDir, aConfigFileName, aHelpDir, aLogDir);
            Console.WriteLine(infos.ToString());

            return infos;
        }
        
        public ServiceState getState()
        {
            ServiceState state = ServiceState.UNKNOW;
            // ServiceController caches Status, so without Refresh every call would return the
            // status from the first read.
            mService.Refresh();
            try
            {
                switch (mService.Status)
                {
                    // Pending states count as their target state: StopPending as STOPPED and
                    // StartPending as RUNNING, while PausePending and ContinuePending fall to
                    // UNKNOW.
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StopPending:
                        state = ServiceState.STOPPED;
                        break;

                    case ServiceControllerStatus.Paused:
                        state = ServiceState.WAITING;
                        break;

                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.Running:
                        state = ServiceState.RUNNING;
                        break;

                    default:
                        state = ServiceState.UNKNOW;
                        break;
                }
            }
            catch (Exception e)
            {
                state = ServiceState.ERROR;
                
                // A service that is not installed (error 1060) is reported as UNINSTALLED without
                // recording an exception; any other failure is returned as ERROR and stored in
                // lastException.
                if((e.InnerException as Win32Exception)?.NativeErrorCode == 1060)
                    return  ServiceState.UNINSTALLED;
                
                string caption = "Getting status failed";
                string message = "An error occured when tried to get status.\n" + e.Message;
                mLastException = new SoldaRaException(message, caption);
            }
            return state;
        }

        /// <summary>
        /// A negative timeout, the default, uses DefaultTimeOut. Any failure, including the wait
        /// timing out, returns false, and after a timeout the service may still be starting.
        /// </summary>
        public bool startService(int timeOut = -1)
        {
            if(timeOut < 0)
            {
                timeOut = mTimeOut ;
            }
            try
            {
                TimeSpan time = TimeSpan.FromMilliseconds(timeOut);
                mService.Start();
                mService.WaitForStatus(ServiceControllerStatus.Running, time);
                
                Console.WriteLine("startService : Status service : " + mService.Status);
                return true;
            }
            catch
            {
                Console.WriteLine("startService : Status service after exception: " + mService.Status);
                return false;
            }
        }

        /// <summary>
        /// Works like startService, but shows the exception in a message box before returning
        /// false.
        /// </summary>
        public bool stopService(int timeOut = -1)
        {
            if(timeOut < 0)
            {
                timeOut = mTimeOut;
            }
            try
            {
                TimeSpan time = TimeSpan.FromMilliseconds(timeOut);
                mService.Stop();
                mService.WaitForStatus(ServiceControllerStatus.Stopped, time);

                Console.WriteLine("stopService : Status service : " + mService.Status);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("exception: " + e.ToString());
                Console.WriteLine("stopService : Status service after exception: " + mService.Status);
                return false;
            }
        }

        /// <summary>
        /// Stops the service only when getState reports RUNNING, which includes StartPending; from
        /// any other state it goes straight to starting. Each step gets the full timeout, so the
        /// total wait can reach twice timeOut.
        /// </summary>
        public bool restartService(int timeOut = -1)
        {
            if (getState() == ServiceState.RUNNING && !stopService(timeOut))
            {
                    MessageBox.Show("Could not stop service");
                    return false;
            }
            if(!startService(timeOut))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes a custom control code to the service; any exception gives false, and no detail is
        /// kept.
        /// </summary>
        public bool sendCommand(int idCommand)
        {
            try
            {
                mService.ExecuteCommand(idCommand);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
