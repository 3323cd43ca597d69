// Stand-in for the Windows service control manager behind System.ServiceProcess.ServiceController,
// whose members Mono leaves unimplemented. Compiled into SoldaRa and GalleLia when not building on
// Windows, it takes the place of the framework's type. A service exists while its key
// HKLM\SYSTEM\CurrentControlSet\Services\NAME does; its state is kept in that key, so that every
// process sees it. No process is started or stopped, and a command is only recorded in the key.
using System.ComponentModel;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    internal class ServiceController : IDisposable
    {
        private const string C_STATUS_VALUE = "Status";
        private const string C_COMMAND_VALUE = "Command";

        private string mServiceName;

        public ServiceController(string name)
        {
            mServiceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenKey(false))
                {
                    return (ServiceControllerStatus)Convert.ToInt32(key.GetValue(C_STATUS_VALUE, (int)ServiceControllerStatus.Stopped));
                }
            }
        }

        /// <summary>
        /// Status is read anew each time, so there is nothing to refresh.
        /// </summary>
        public void Refresh()
        {
        }

        public void Start()
        {
            SetValue(C_STATUS_VALUE, (int)ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetValue(C_STATUS_VALUE, (int)ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void ExecuteCommand(int command)
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Cannot control " + mServiceName + " service on computer '.'.");
            }
            SetValue(C_COMMAND_VALUE, command);
        }

        public void Dispose()
        {
        }

        private void SetValue(string name, int value)
        {
            using (RegistryKey key = OpenKey(true))
            {
                key.SetValue(name, value);
            }
        }

        private RegistryKey OpenKey(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + mServiceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException("Cannot open " + mServiceName + " service on computer '.'.",
                    new Win32Exception(1060, "The specified service does not exist as an installed service"));
            }
            return key;
        }
    }
}
