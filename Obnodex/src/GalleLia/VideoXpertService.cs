/*
 * Runs as a Windows service that turns event streams from configured servers into VxSdkNet events
 * and outgoing HTTP calls. Start reads a registry path and an XML configuration, then starts a
 * background logon loop that holds the VXSystem connection. It also opens one streaming request
 * per server through the shared m_multipart acquisition object. Each parsed stream event is
 * injected into the VX system by SendEvent, which can also create a missing situation and a
 * bookmark, and then goes to OnEvent, which queues the HTTP actions configured for that event
 * name. The logon thread sets m_vxsystem and m_logOnNeeded, and the stream callbacks read them.
 * Stop sets m_mustStop, disposes the connection, closes the streams and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using Obnodex.Core;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using Microsoft;
using Microsoft.Win32;

namespace GalleLia
{
    class VideoXpertService
    {
        /// <summary>
        /// Passed to the VXSystem constructor on every logon attempt.
        /// </summary>
        const string m_licenseKey = "YOUR_VXSDK_LICENSE_KEY";

        /// <summary>
        /// LoadConfiguration overwrites the server, login and password; it never sets the port, so
        /// every connection uses this port.
        /// </summary>
        string m_videoXpertServer = "192.168.20.201";
        int m_videoXpertPort = 443;
        string m_videoXpertLogin = "admin";
        string m_videoXpertPassword = "YOUR_PASSWORD";
        /// <summary>
        /// Filled from the host attribute of each server element. Each address is also the state
        /// object of that server's streaming request and its key in m_serverStates.
        /// </summary>
        List<IPAddress> m_servers = new List<IPAddress>();
        /// <summary>
        /// Set only through Boolean.TryParse in LoadConfiguration and handed to SendEvent as its
        /// bookmark flag for every event.
        /// </summary>
        bool m_bookmarkAutoCreation;

        /// <summary>
        /// One configured mapping from an event name to an http URI. Several rules may share a
        /// name, and OnEvent fires every one of them.
        /// </summary>
        class HttpActionRule
        {
            public string Event { get; set; }
            public Uri Uri { get; set; }
        }

        List<HttpActionRule> m_httpActions = new List<HttpActionRule>();

        /// <summary>
        /// State object of one queued HTTP action. The transaction handlers find it by reference to
        /// drop it from m_pendingRequests.
        /// </summary>
        class PendingRequest
        {
            public string Event { get; set; }
            public Uri Uri { get; set; }
            public DateTime TransactionStartTime { get; set; }
        }

        /// <summary>
        /// Locked on itself, because OnEvent adds to it from stream callbacks while the transaction
        /// handlers remove from it.
        /// </summary>
        List<PendingRequest> m_pendingRequests = new List<PendingRequest>();

        /// <summary>
        /// Stays true until a Login returns SUCCESS or GRACE_LICENSE_ACTIVE. While it is true,
        /// RunLogon keeps retrying and SendEvent refuses to inject.
        /// </summary>
        bool m_logOnNeeded = true;

        /// <summary>
        /// Volatile because Stop writes it on the service thread while RunLogon and SendEvent read
        /// it on other threads.
        /// </summary>
        volatile bool m_mustStop = false;

        /// <summary>
        /// Created and replaced by RunLogon, and disposed and set to null by Stop.
        /// </summary>
        VxSdkNet.VXSystem m_vxsystem = null;

        System.Threading.Thread m_logonThread = null;

        /// <summary>
        /// If the configuration fails to load, Start returns before the logon thread exists. Stop
        /// then skips all teardown, because it checks m_logonThread.
        /// </summary>
        internal void Start()
        {
            ObnodexLog.LogForDebug("Entering start");

            ObnodexLog.Start();

            ObnodexLog.LogForDebug("After log start");

            // If the OS version query throws, osInfo stays empty and start-up goes on.
            string osInfo = "";
            try
            {
                osInfo = System.Environment.OSVersion.ToString();
            }
            catch (Exception)
            {

            }
            Log("");
            Log("*******************************");
            Log("* Starting VideoXpert Service *");
            Log("*******************************");
            Log("");

            ObnodexLog.LogForDebug("After header");


            Log("Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Log(".NET: " + System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion);
            Log("OS: " + osInfo);
            Log("");


            WindowsUtils.GetInstalledDotNetVersions();
            Log("");


            // A configuration error leaves the service running but idle: there is no logon thread,
            // no stream and no HTTP action.
            if (!LoadConfiguration())
            {
                Log("VideoXpert Service paused due to error in its configuration");
                return;
            }

            foreach (HttpActionRule rule in m_httpActions)
            {
                Log("Subscribing to event " + rule.Event);
            }

            // Reset here so that a Start after an earlier Stop lets the new logon loop run.
            m_mustStop = false;

            // Login runs on its own thread, so Start returns without waiting for it. Events that
            // arrive before login are refused in SendEvent.
            m_logonThread = new System.Threading.Thread(RunLogon);
            m_logonThread.Start();

            // Every server starts in the None state, before any stream has connected.
            m_serverStates.Clear();
            foreach (IPAddress server in m_servers)
            {
                m_serverStates.Add(server, new ServerState { ConnectionStatus = ConnectionStatusEnum.None, Timestamp = DateTime.Now });
            }

            // Both handlers are attached before any request is queued, and Stop detaches them
            // again.
            m_multipart.TransactionTerminatedEvent += m_multipart_TransactionTerminatedEvent;
            m_multipart.TransactionErrorEvent += m_multipart_TransactionErrorEvent;

            m_multipart.Init();

            m_serverStates.Clear();

            foreach (IPAddress server in m_servers)
            {
                // The IPAddress is passed as the request state. The three server callbacks get it
                // back as their first argument, which is why they cast address to IPAddress.
                m_multipart.AddRequest(server, new List<Uri> { new Uri("http://" + server.ToString() + "/cgi-bin/streaming.cgi?data=evt") }, null, null, ProcessServerEvent, ProcessServerLost, ProcessServerEstablished);
            }

            Log("Service started");


            ObnodexLog.LogForDebug("End of start");

        }

        /// <summary>
        /// Matches rule names with ordinal, case-sensitive equality. Each match is recorded as a
        /// PendingRequest and queued as a request whose state is that same object. An event with no
        /// matching rule is only logged.
        /// </summary>
        private void OnEvent(String evt)
        {
            Log("Received event: " + evt);

            foreach (var rule in from r in m_httpActions where r.Event == evt select r)
            {
                Log(evt + " -> " + rule.Uri);

                PendingRequest pr = new PendingRequest { Event = evt, Uri = rule.Uri, TransactionStartTime = DateTime.Now.ToUniversalTime() };

                lock (m_pendingRequests)
                {
                    m_pendingRequests.Add(pr);
                }

                // The PendingRequest itself is the state, so the transaction handlers can tell an
                // HTTP action from a server stream and remove exactly this entry.
                m_multipart.AddRequest(pr, new List<Uri> { pr.Uri }, null, null, RequestResponseHandler, true);
            }
        }

        private void RequestResponseHandler(object request, string contentType, string content)
        {
        }


        /// <summary>
        /// Server streams carry an IPAddress as state, so the cast fails and they are ignored. Only
        /// HTTP-action transactions are cleaned up here. RemoveRequest is still called when the
        /// entry was already gone from the list.
        /// </summary>
        void m_multipart_TransactionTerminatedEvent(object sender, TransactionTerminatedEventArgs e)
        {
            PendingRequest pr = e.State as PendingRequest;
            if (pr == null)
                return;

            lock (m_pendingRequests)
            {
                if (m_pendingRequests.Contains(e.State))
                {
                    Log("Request completed successflully for " + pr.Uri.ToString());
                    m_pendingRequests.Remove(pr);
                }
            }

            m_multipart.RemoveRequest(pr);
        }

        /// <summary>
        /// Mirrors the termination handler: a failed HTTP action is logged and dropped, and it is
        /// not retried.
        /// </summary>
        void m_multipart_TransactionErrorEvent(object sender, TransactionErrorEventArgs e)
        {
            PendingRequest pr = e.State as PendingRequest;
            if (pr == null)
                return;

            lock (m_pendingRequests)
            {
                if (m_pendingRequests.Contains(e.State))
                {
                    Log("Request error for " + pr.Uri.ToString());
                    m_pendingRequests.Remove(pr);
                }
            }
            m_multipart.RemoveRequest(pr);
        }

        /***************************************************************************/
        bool LoadConfiguration()
        {
            // Clearing both lists first keeps a second load from adding duplicates. Any invalid
            // entry makes the method return false at once, leaving the lists partly filled.
            m_servers.Clear();
            m_httpActions.Clear();

            string configurationPath;

            try
            {
                RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine;
                // The service's own Services key is expected to hold a ConfigPath value naming the
                // configuration folder.
                rkey = rkey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OBNODEX VideoXpert Service");
                if (rkey == null)
                {
                    Log("Unable to open registry key for OBNODEX VideoXpert Service");
                    return false;
                }

                var value = rkey.GetValue("ConfigPath");
                rkey.Close();

                if (value == null)
                {
                    Log("Could not find Configuration file path for VideoXpert Service");
                    return false;
                }

                // Plain concatenation, so ConfigPath must end with a separator. For example
                // "D:\conf\" gives "D:\conf\configuration.xml", while "D:\conf" gives
                // "D:\confconfiguration.xml".
                configurationPath = value.ToString() + @"configuration.xml";
            }

            catch (Exception)
            {
                Log("An error occured while reading registry");
                return false;
            }

            try
            {
                XmlDocument xmlConfigFile = new XmlDocument();
                xmlConfigFile.Load(configurationPath);

                // text() selects the element's text node, so an empty or missing server element
                // yields null and the load fails.
                XmlNode configNode = xmlConfigFile.SelectSingleNode("//VideoXpertServiceConfig/VideoXpertServer/server/text()");

                if (configNode == null || configNode.Value == null || configNode.Value == "")
                {
                    Log("Could not read VideoXpert server IP from configuration");
                    return false;
                }

                m_videoXpertServer = configNode.Value;

                configNode = xmlConfigFile.SelectSingleNode("//VideoXpertServiceConfig/VideoXpertServer/login/text()");
                // Login and pwd are optional and fall back to empty strings.
                m_videoXpertLogin = configNode == null || configNode.Value == null ? String.Empty : configNode.Value;

                configNode = xmlConfigFile.SelectSingleNode("//VideoXpertServiceConfig/VideoXpertServer/pwd/text()");
                m_videoXpertPassword = configNode == null || configNode.Value == null ? String.Empty : configNode.Value;

                // Each host attribute must parse as an IP address literal; a host name fails the
                // whole load. A configuration with no server elements is accepted.
                XmlNodeList serverList = xmlConfigFile.SelectNodes("//VideoXpertServiceConfig/server");

                foreach (XmlNode serverNode in serverList)
                {
                    configNode = serverNode.SelectSingleNode("@host");

                    IPAddress serverAddress;
                    if (configNode == null || configNode.Value == null || !IPAddress.TryParse(configNode.Value, out serverAddress))
                    {
                        Log("Could not load server host");
                        return false;
                    }

                    m_servers.Add(serverAddress);
                }

                // Each HttpActions element needs a non-empty event attribute and an absolute http
                // URI in its httpaction attribute.
                XmlNodeList httpActionsList = xmlConfigFile.SelectNodes("//VideoXpertServiceConfig/Events/HttpActions");

                foreach (XmlNode httpActionNode in httpActionsList)
                {
                    Uri httpActionUri = null;

                    configNode = httpActionNode.SelectSingleNode("@event");
                    if (configNode == null || configNode.Value == null || configNode.Value == "")
                    {
                        Log("Could not load event name");
                        return false;
                    }

                    String eventName = configNode.Value;

                    configNode = httpActionNode.SelectSingleNode("@httpaction");
                    if (configNode == null || configNode.Value == null)
                    {
                        Log("Could not load uri");
                        return false;
                    }

                    try
                    {
                        // The Uri constructor throws on a relative or malformed string, and that
                        // case is reported as a load failure.
                        httpActionUri = new Uri(configNode.Value);
                    }
                    catch (Exception)
                    {
                        Log("Could not load uri");
                        return false;
                    }

                    if (httpActionUri.Scheme != Uri.UriSchemeHttp)
                    {
                        Log("Could not load http uri");
                        return false;
                    }

                    m_httpActions.Add(new HttpActionRule { Event = eventName, Uri = httpActionUri });
                }

                // This value is required. Boolean.TryParse accepts "true" or "false" in any letter
                // case, so a value such as "1" fails the load.
                configNode = xmlConfigFile.SelectSingleNode("//VideoXpertServiceConfig/Events/Bookmarks/auto/text()");
                if (configNode == null || configNode.Value == null || !Boolean.TryParse(configNode.Value, out m_bookmarkAutoCreation))
                {
                    Log("Could not load configuration for Bookmarks auto creation");
                    return false;
                }
            }
            catch (Exception)
            {
                Log("Could not load configuration file " + configurationPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Static, so it can be called from any thread; it logs with an empty first argument to
        /// ObnodexLog.
        /// </summary>
        internal static void Log(string msg)
        {
            ObnodexLog.Log("", msg);
        }

        /// <summary>
        /// Runs teardown only if Start got as far as creating the logon thread. The VX system is
        /// disposed first, so SendEvent sees null and refuses to inject. The streams are then
        /// removed, the handlers detached and m_multipart closed, and only then is the logon thread
        /// joined for up to one second.
        /// </summary>
        internal void Stop()
        {
            Log("Service stop");

            try
            {
                if (m_logonThread != null)
                {
                    m_mustStop = true;
                    // Null-conditional, because the logon thread may not have created a system
                    // yet.
                    m_vxsystem?.Dispose();
                    m_vxsystem = null;

                    foreach (IPAddress server in m_servers)
                    {
                        m_multipart.RemoveRequest(server);
                    }

                    m_multipart.TransactionTerminatedEvent -= m_multipart_TransactionTerminatedEvent;
                    m_multipart.TransactionErrorEvent -= m_multipart_TransactionErrorEvent;

                    m_multipart.Close();

                    if (m_logonThread != null)
                    {
                        if (!m_logonThread.Join(1000))
                        {
                            Log("Log on thread stop timeout");
                        }
                        m_logonThread = null;
                    }
                }
            }
            catch (Exception e)
            {
                Log("Exception in Stop(): " + e.Message + " " + e.StackTrace);
            }

            Log("Service stopped");
            // Waits two seconds before the log itself is stopped.
            System.Threading.Thread.Sleep(2000);
            ObnodexLog.Stop();
        }

        /// <summary>
        /// Passes once per second until m_mustStop is set. A pass does work only while
        /// m_logOnNeeded is true: it disposes any previous system and logs in again on a fresh SSL
        /// VXSystem.
        /// </summary>
        void RunLogon()
        {
            Log("Start of logon thread");

            do
            {
                try
                {
                    if (m_logOnNeeded)
                    {
                        if (m_vxsystem != null)
                            m_vxsystem.Dispose();

                        m_vxsystem = new VxSdkNet.VXSystem(m_videoXpertServer, m_videoXpertPort, true, m_licenseKey);

                        Log("Connecting to " + m_videoXpertServer + ":" + m_videoXpertPort + " with SSL");
                        VxSdkNet.Results.Value result = m_vxsystem.Login(m_videoXpertLogin, m_videoXpertPassword);

                        switch (result)
                        {
                            
                            // A grace license counts as logged in. The expiry time is converted to
                            // local time for the warning.
                            case VxSdkNet.Results.Value.GRACE_LICENSE_ACTIVE:
                            {
                                DateTime closeTime = m_vxsystem.GraceLicenseExpirationTime;
                                string sMessage = "This system has not been licensed to run this integration.  The grace period for this license is active but will expire on " + closeTime.ToLocalTime().ToShortDateString() + " at " + closeTime.ToLocalTime().ToShortTimeString() + ".  This integration will cease to function if the system remains unlicensed when the grace period expires.";
                                Log("Warning: " + sMessage);
                                
                                m_logOnNeeded = false;
                            }
                            break;

                            case VxSdkNet.Results.Value.SUCCESS:
                            {
                                m_logOnNeeded = false;
                            }
                            break;

                            // An expired license, like the default failures, leaves m_logOnNeeded
                            // true, so the next pass a second later retries with a new VXSystem.
                            case VxSdkNet.Results.Value.SYSTEM_LICENSE_EXPIRED:
                            {
                                Log("Error logging in: This system has not been licensed to run this integration and the grace period expired.  This integration must be licensed to proceed.");
                            }
                            break;

                            default:
                            {
                                Log("Error logging in: " + result);
                            };
                            break;
                        }

                        // After a successful login, every device and each of its data sources is
                        // listed once into the log.
                        if (m_logOnNeeded == false)
                        {
                            var devices = ListDevices();

                            Log("Found " + devices.Count + " device(s)");
                            foreach (VxSdkNet.Device device in devices)
                            {
                                Log("\t" + device.Type + " " + device.Id + " " + device.Name + " " + device.Ip + " " + device.Vendor + " " + device.Model + " " + device.DriverDeviceId + " " + device.DriverTypeId + " " + device.IsCommissioned + " " + device.IsLicenseRequired + " " + device.Port + " " + device.Serial + " " + device.State + " " + device.Username);

                                foreach (VxSdkNet.DataSource datasource in device.DataSources)
                                {
                                    Log("\t\t" + datasource.Id + " " + datasource.Encoding + " " + datasource.HasLiveStream + " " + datasource.HasRecordedVideo + " " + datasource.Index + " " + datasource.Ip + " " + datasource.IsCapturing + " " + datasource.IsEnabled + " " + datasource.IsManuallyRecording + " " + datasource.IsPTZ + " " + datasource.IsRecording + " " + datasource.Name + " " + datasource.Number + "  " + datasource.RetentionLimit + " " + datasource.RtspEndpoint + " " + datasource.SnapshotUri + " " + datasource.State + " " + datasource.Type);
                                }
                            }

                        }

                    }
                }

                catch (Exception e)
                {
                    // A failed logon or device listing is tried again on the next pass.
                    Log("Got exception in logon thread: " + e.Message + " " + e.StackTrace);
                }
                // The sleep also runs after a success or an exception, so m_mustStop is checked
                // about once a second.
                System.Threading.Thread.Sleep(1000);
            } while (!m_mustStop);

            Log("End of logon thread");
        }

        /// <summary>
        /// The indexer assignment adds the server or overwrites its previous state with Up and the
        /// current time.
        /// </summary>
        public void ProcessServerEstablished(object address, Uri uri)
        {
            IPAddress server = address as IPAddress;

            if (server == null)
                return;

            Log("Server " + server.ToString() + " found");

            lock (m_serverStates)
            {
                m_serverStates[server] = new ServerState { ConnectionStatus = ConnectionStatusEnum.Up, Timestamp = DateTime.Now };
            }
        }

        /// <summary>
        /// Only application/xml content is parsed; any other content type is dropped. Events in the
        /// UPDATE or CLOSE state are skipped, while any other state, including null, is forwarded.
        /// </summary>
        public void ProcessServerEvent(object address, string contentType, string content)
        {
            IPAddress server = address as IPAddress;

            if (server == null)
                return;

            MvTEvent pEvent = null;
            if (contentType == "application/xml")
            {
                pEvent = MvTEvent.createFromXML(content);
            }

            // ignore empty names
            if (pEvent != null && pEvent.Name != null)
            {
                // do not signal update messages and close messages
                if (pEvent.State != null && (pEvent.State == "UPDATE" || pEvent.State == "CLOSE"))
                {
                    // ignore
                }

                // signal events create situations if needed
                else if(pEvent.Name != null)
                {
                    string exId = string.Empty;
                    if (pEvent.Parameters != null)
                    {
                        foreach (var pair in pEvent.Parameters)
                        {
                            if (pair.Key == "externalEventName")
                            {
                                exId = pair.Value;
                            }
                        }
                    }

                    // A non-empty externalEventName parameter renames the event. If it appears
                    // more than once, the last pair wins. For example, Name "Motion" with
                    // externalEventName "DoorOpen" becomes situation type
                    // "external/obnodex/DoorOpen" and fires the rules for "DoorOpen".
                    if (exId != string.Empty)
                    {
                        pEvent.Name = exId;
                    }

                    // SendEvent's result is ignored, so the HTTP actions fire even when the VX
                    // injection fails.
                    SendEvent(pEvent, m_bookmarkAutoCreation);
                    OnEvent(pEvent.Name);
                }
            }
        }

        public void ProcessServerLost(object address)
        {
            IPAddress server = address as IPAddress;

            if (server == null)
                return;

            Log("Server " + server.ToString() + " lost");

            lock (m_serverStates)
            {
                // Marks the server Down with the time it was lost, adding the entry if needed.
                m_serverStates[server] = new ServerState { ConnectionStatus = ConnectionStatusEnum.Down, Timestamp = DateTime.Now };
            }
        }

        /// <summary>
        /// Locked by the established and lost callbacks, which may run on m_multipart's threads.
        /// </summary>
        Dictionary<IPAddress, ServerState> m_serverStates = new Dictionary<IPAddress, ServerState>();

        enum ConnectionStatusEnum
        {
            None,
            Up,
            Down
        }

        class ServerState
        {
            public ConnectionStatusEnum ConnectionStatus { get; set; }
            public DateTime Timestamp { get; set; }
        }

        /// <summary>
        /// Shared by the long-lived server streams and the one-off HTTP actions; the type of the
        /// state object tells them apart.
        /// </summary>
        private ObnodexMultipartMetadataAcquisition m_multipart = new ObnodexMultipartMetadataAcquisition();

        private List<VxSdkNet.Device> ListDevices()
        {
            // An empty filter asks GetDevices for every device.
            Dictionary<VxSdkNet.Filters.Value, string> filter = new Dictionary<VxSdkNet.Filters.Value, string>();

            return m_vxsystem.GetDevices(filter);
        }


        /// <summary>
        /// Fetches the full device list on each call and returns the first device whose Id equals
        /// aGuid, or null.
        /// </summary>
        private VxSdkNet.Device GetDeviceFromGuid(string aGuid)
        {
            List<VxSdkNet.Device> devices = ListDevices();
            if (devices != null)
            {
                foreach (VxSdkNet.Device d in devices)
                {
                    if (d.Id.Equals(aGuid))
                    {
                        return d;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// The "src" attribute serves as both the generator and the source device id. Injection is
        /// attempted only when a system exists, login has succeeded and no stop is under way. A
        /// missing situation is created first, and AddSituation's result does not stop the inject.
        /// The method returns true on a successful inject whatever happens to the bookmark, and
        /// false on any failure or exception.
        /// </summary>
        private bool SendEvent(MvTEvent aEvent, bool bBookmark = false)
        {
            string sExternalId = GetExternalId(aEvent);

            VxSdkNet.NewEvent mvtEvent = new VxSdkNet.NewEvent();

            mvtEvent.GeneratorDeviceId = sExternalId;
            // For example, name "DoorOpen" gives "external/obnodex/DoorOpen". This must match the
            // Name that AddSituation builds, or every event would try to create its situation
            // again.
            mvtEvent.SituationType = "external/obnodex/" + aEvent.Name;
            mvtEvent.SourceDeviceId = sExternalId;
            mvtEvent.Time = System.DateTime.Now.ToUniversalTime();

            Log("Signaling event " + mvtEvent.SituationType);

            try
            {
                if (m_vxsystem != null && m_logOnNeeded == false && m_mustStop == false)
                {
                    if (GetSituationByName(mvtEvent.SituationType) == null)
                    {
                        // add an entry if it doesn't exist
                        AddSituation(aEvent.Name);
                    }

                    VxSdkNet.Results.Value result = m_vxsystem.InjectEvent(mvtEvent);

                    if (result == VxSdkNet.Results.Value.SUCCESS)
                    {
                        Log("Signaled event " + mvtEvent.SituationType);

                        if (bBookmark)
                        {
                            // The bookmark goes on the first data source of the device whose Id
                            // equals the "src" value. No device, or a device without data sources,
                            // means no bookmark.
                            var externalDevice = GetDeviceFromGuid(sExternalId);

                            if (externalDevice != null && externalDevice.DataSources.Any())
                            {
                                BookmarkVideo(externalDevice.DataSources.ElementAt(0).Id.ToString(), aEvent.Name);
                                Log("Bookmark created " + mvtEvent.SituationType);
                            }
                        }

                        return true;
                    }
                    else
                    {
                        Log("Failed to send event " + mvtEvent.SituationType + " : " + result.ToString());
                    }
                }
                else
                {
                    Log("Failed to send event " + mvtEvent.SituationType + " : Not connected to VideoXpert");
                }
            }

            catch (System.Exception e)
            {
                Log("Exception caught: " + e.StackTrace);
            }

            return false;
        }


        /// <summary>
        /// A null description becomes empty, and the bookmark is timestamped with the current UTC
        /// time. AddBookmark's result is not checked and exceptions are only logged, so a caller
        /// cannot tell whether the bookmark was created.
        /// </summary>
        public void BookmarkVideo(string aDataSourceGuid, string aBookmarkName, string aDescription = null)
        {
            VxSdkNet.NewBookmark bookmark = new VxSdkNet.NewBookmark();
            bookmark.Name = aBookmarkName;
            bookmark.Description = (aDescription == null ? string.Empty : aDescription);
            bookmark.Time = System.DateTime.Now.ToUniversalTime();
            bookmark.DataSourceId = aDataSourceGuid;

            try
            {
                m_vxsystem.AddBookmark(bookmark);
            }
            catch (System.Exception e)
            {
                Log("Error creating bookmark: " + e.Message);
            }

        }

        public List<VxSdkNet.Situation> GetSituations()
        {
            // An empty filter asks for every situation.
            Dictionary<VxSdkNet.Filters.Value, string> filter = new Dictionary<VxSdkNet.Filters.Value, string>();
            return m_vxsystem.GetSituations(filter);
        }

        /// <summary>
        /// Returns the first situation whose Name equals aName under ordinal, case-sensitive
        /// comparison, or null when none does.
        /// </summary>
        public VxSdkNet.Situation GetSituationByName(string aName)
        {
            List<VxSdkNet.Situation> situations = GetSituations();
            foreach (VxSdkNet.Situation s in situations)
            {
                if (s.Name.Equals(aName))
                { return s; }
            }
            return null;
        }

        /// <summary>
        /// Name and Type both get the "external/obnodex/" prefix, so GetSituationByName finds the
        /// situation on the next event. The situation requires acknowledgement, pops up a banner,
        /// logs and notifies, and carries three snooze intervals.
        /// </summary>
        public bool AddSituation(string aName)
        {
            VxSdkNet.NewSituation newSituation = new VxSdkNet.NewSituation();

            newSituation.IsAckNeeded = true;
            newSituation.AutoAcknowledge = -1;
            newSituation.ShouldPopupBanner = true;
            newSituation.ShouldLog = true;
            newSituation.ShouldNotify = true;
            newSituation.Severity = 6;
            newSituation.SourceDeviceId = string.Empty;
            newSituation.Name = "external/obnodex/" + aName;
            newSituation.Type = "external/obnodex/" + aName;
            List<int> snoozeList = new List<int>();
            snoozeList.Add(60);
            snoozeList.Add(300);
            snoozeList.Add(600);
            newSituation.SnoozeIntervals = snoozeList;

            VxSdkNet.Results.Value result = m_vxsystem.AddSituation(newSituation);
            if (result == VxSdkNet.Results.Value.SUCCESS)
            {
                Log("Situation " + newSituation.Type + " created");
                return true;
            }
            else
            {
                Log("Failed to create situation " + newSituation.Type + " : " + result.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns the value of the first attribute whose key is exactly "src". It returns an empty
        /// string when Attributes is null or has no such key.
        /// </summary>
        public string GetExternalId(MvTEvent aEvent)
        {
            if (aEvent.Attributes != null)
            {
                foreach (var entry in aEvent.Attributes)
                {
                    if (entry.Key.Equals("src"))
                    { return entry.Value; }
                }
            }
            return string.Empty;
        }
    }
}
