/*
 * Sets up logging and the SDK assembly resolver, then either runs as a Windows service or handles
 * command-line actions. With no arguments the process hands a GalleLia instance to the service
 * control manager. Otherwise each argument is handled in turn: it may install, uninstall (stopping
 * the service first), start the installed service, or run a VideoXpertService in the console. The
 * install, uninstall, start and stop helpers check IsInstalled first, so repeating an action that
 * is already done does nothing. Results of the start action are appended to a log file of their
 * own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Obnodex.Core;
using MediaSdkSample;

namespace GalleLia
{
    static class Program
    {
        /// <summary>
        /// IsInstalled, StartService and StopService look up the service by this name.
        /// </summary>
        const string m_serviceName = "OBNODEX VideoXpert Service";

        /// <summary>
        /// Log appends here by opening and closing the file on each call, so the Logs folder must
        /// already exist or StreamWriter throws.
        /// </summary>
        static string m_logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Obnodex\VideoXpert Service\Logs\ServiceControl.log";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
             // we need to start log..
             // and register sdk events..

            ObnodexLog.Start();
            // The resolver is hooked up before any SDK-dependent service object is created, so SDK
            // assemblies found next to the executable can be loaded on demand.
            MediaSdkSample.SdkAssemblyLoader.Start();

            // With no arguments the process was launched by the service control manager.
            if (args.Length == 0)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new GalleLia()
                };
                // ServiceBase.Run blocks until the service stops, and only then does Main go on to
                // the shutdown calls below.
                ServiceBase.Run(ServicesToRun);

            }
            else
            {
                // Arguments run in the order given, so "-install -start" installs first and then
                // starts.
                foreach( var arg in args)
                {
                    switch (arg)
                    {
                        case "-install":
                            InstallService();
                            break;
                        case "-uninstall":
                            // The service is stopped first, and StopService waits up to ten
                            // seconds; if it times out, the exception ends processing before the
                            // uninstall.
                            StopService();
                            UninstallService();
                            break;
                        case "-start":
                            StartService();
                            break;
                        case "-run":
                            // Run as stand alone app and print all events to the console
                            // if you want to stop it, just kill it
                            Console.WriteLine("OBNODEX VideoXpert Service starting as a console application");
                            // Runs the service logic in this process without the service control
                            // manager.
                            var runAsConsoleService = new VideoXpertService();
                            runAsConsoleService.Start();
                            // The loop never ends, so any later arguments and the shutdown calls
                            // below are never reached in this mode.
                            while (true)
                            {
                                Thread.Sleep(1000);
                            }
                        default:
                            // Arguments before the unknown one have already been acted on.
                            throw new ArgumentException("Unknown argument: " + arg);
                    }
                }
            }

            MediaSdkSample.SdkAssemblyLoader.Stop();
            ObnodexLog.Stop();
        }

        static void Log(string msg)
        {
            using (StreamWriter writer = new StreamWriter(m_logFilePath, true))
            {
                // The timestamp is local time with milliseconds and the UTC offset.
                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz") + " " + msg);
            }
        }

        static bool IsInstalled()
        {
            using (ServiceController controller =
                new ServiceController(m_serviceName))
            {
                try
                {
                    // Reading Status makes the controller query the service, which throws when no
                    // service of that name exists; the constructor alone does not check this.
                    ServiceControllerStatus status = controller.Status;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        static bool IsRunning()
        {
            using (ServiceController controller =
                new ServiceController(m_serviceName))
            {
                // The installed check runs first, because reading Status on a service that does
                // not exist would throw.
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        static AssemblyInstaller GetInstaller()
        {
            // The installer runs over the assembly that contains ProjectInstaller, with no
            // command-line options.
            return new AssemblyInstaller(typeof(ProjectInstaller).Assembly, null) { UseNewContext = true };
        }

        static void InstallService()
        {
            // A repeated -install is a no-op once the service exists.
            if (IsInstalled()) return;

            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    // Install, Commit and Rollback share this one state dictionary so a rollback
                    // can undo what Install recorded.
                    IDictionary state = new Hashtable();
                    try
                    {
                        installer.Install(state);
                        installer.Commit(state);
                    }
                    catch
                    {
                        try
                        {
                            // Errors from the rollback are swallowed so that the original install
                            // exception is the one rethrown.
                            installer.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        static void UninstallService()
        {
            if (!IsInstalled()) return;
            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        // Uninstall starts from a new, empty state dictionary.
                        installer.Uninstall(state);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        static void StartService()
        {
            if (!IsInstalled())
            {
                // The start action writes to the log instead of throwing when the service is
                // missing.
                Log("Cannot start service: Not installed");
                return;
            }

            try
            {
                using (ServiceController controller =
                    new ServiceController(m_serviceName))
                {
                    try
                    {
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            // Start only issues the request and does not wait for the Running
                            // state.
                            controller.Start();
                            Log("Started service");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged here and rethrown, then logged again by the outer
                        // handler, which swallows it, so the caller never sees a start failure.
                        Log("Cannot start service: " + ex.ToString() + " " + ex.StackTrace);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Cannot start service: " + ex.ToString() + " " + ex.StackTrace);
            }
        }

        static void StopService()
        {
            if (!IsInstalled()) return;
            using (ServiceController controller =
                new ServiceController(m_serviceName))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        // If Stopped is not reached within ten seconds, WaitForStatus throws and
                        // the exception reaches the caller.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
