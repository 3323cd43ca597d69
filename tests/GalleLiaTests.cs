/*
 * Tests the event-forwarding service and its helpers. It covers loading the configuration from the
 * folder named in the registry, multipart HTTP streaming and one-off requests, event parsing and
 * formatting, and passing a server event on to a VxSdkNet system. It also covers installing and
 * running the program, and the log's choice of file. Private fields and methods are reached by
 * reflection. Small HttpListener servers on free ports or port 80 answer the requests. The tests
 * share one registry key and fixed ports, so the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using GalleLia;
using Microsoft.Win32;
using Obnodex.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class GalleLiaTests
    {
        /// <summary>
        /// The service reads ConfigPath and LogsPath from this key, and install writes ImagePath to
        /// it. The tests rewrite its values between runs.
        /// </summary>
        const string C_SERVICE_KEY = @"SYSTEM\CurrentControlSet\Services\OBNODEX VideoXpert Service";

        internal static object Field(object aObject, string aName)
        {
            // Only non-public instance fields are found. Any other name makes GetField return
            // null, and the GetValue call then throws.
            return aObject.GetType().GetField(aName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(aObject);
        }

        static void SetField(object aObject, string aName, object aValue)
        {
            aObject.GetType().GetField(aName, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(aObject, aValue);
        }

        static string NewFolder()
        {
            // The trailing slash lets callers append file names directly, and the folder string is
            // stored as ConfigPath or LogsPath.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Points the service's ConfigPath at a new folder holding the shipped configuration.xml,
        /// changed by aEdit, and returns the service's result of LoadConfiguration.
        /// </summary>
        static bool LoadConfiguration(VideoXpertService aService, Func<string, string> aEdit)
        {
            string dir = NewFolder();
            // The shipped configuration.xml in the working folder is the base text, and aEdit
            // changes it before the service reads it.
            File.WriteAllText(dir + "configuration.xml", aEdit(File.ReadAllText("configuration.xml")));
            Registry.LocalMachine.CreateSubKey(C_SERVICE_KEY).SetValue("ConfigPath", dir);
            return (bool)typeof(VideoXpertService).GetMethod("LoadConfiguration", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(aService, null);
        }

        static string WithAction(string aXml, string aEvent, string aUri)
        {
            // Adds one HttpActions element as the first child of Events. Text without the literal
            // "<Events>" tag comes back unchanged.
            return aXml.Replace("<Events>", "<Events><HttpActions event=\"" + aEvent + "\" httpaction=\"" + aUri + "\" />");
        }

        static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read back and released for the
            // caller to bind.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        /// <summary>
        /// An HTTP server on aHost (127.0.0.1 by default) that hands each request to aHandler on its
        /// own thread.
        /// </summary>
        static HttpListener Serve(int aPort, Action<HttpListenerContext> aHandler, string aHost = "127.0.0.1")
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + aHost + ":" + aPort + "/");
            listener.Start();
            // The accept loop runs on a background thread, so it doesn't keep the test process
            // alive. Stop makes GetContext throw, and the outer catch ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // A thread per request keeps a stream that never closes from blocking
                        // later requests. Exceptions from the handler are dropped.
                        new Thread(() => { try { aHandler(context); } catch (Exception) { } }).Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Reply(HttpListenerContext aContext, string aText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(aText);
            aContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the response ends the body, so the client sees a complete reply.
            aContext.Response.Close();
        }

        /// <summary>
        /// Answers with a multipart stream of boundary "frontier" that starts with aParts and stays open.
        /// </summary>
        static void Stream(HttpListenerContext aContext, string aParts)
        {
            aContext.Response.ContentType = "multipart/x-mixed-replace; boundary=frontier";
            // Chunked transfer needs no Content-Length. Flush sends the parts now, while the
            // unclosed response keeps the client waiting for more.
            aContext.Response.SendChunked = true;
            byte[] bytes = Encoding.UTF8.GetBytes(aParts);
            aContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
            aContext.Response.OutputStream.Flush();
        }

        static string Take(BlockingCollection<string> aItems)
        {
            string item;
            // TryTake waits up to ten seconds, and the assertion turns a missing item into a test
            // failure rather than a hang.
            Assert.True(aItems.TryTake(out item, 10000), "nothing came");
            return item;
        }

        [Fact]
        public void LoadsShippedConfigurationAndRefusesHttps()
        {
            var service = new VideoXpertService();
            // The unchanged shipped file loads. Its server host and the parsed address list both
            // come out as loopback, and bookmark creation is off.
            Assert.True(LoadConfiguration(service, xml => xml));
            Assert.Equal("127.0.0.1", Field(service, "m_videoXpertServer"));
            Assert.Equal(IPAddress.Loopback, ((List<IPAddress>)Field(service, "m_servers")).Single());
            Assert.False((bool)Field(service, "m_bookmarkAutoCreation"));

            // An https action URI makes LoadConfiguration return false.
            Assert.False(LoadConfiguration(service, xml => WithAction(xml, "alarm", "https://127.0.0.1/alarm")));
        }

        [Fact]
        public void StreamDeliversPartsAndReconnects()
        {
            int port = FreePort();
            // The first part has a Content-Length and the second ends at the next boundary. The
            // trailing boundary leaves the stream open for more parts.
            Action<HttpListenerContext> stream = context => Stream(context, "--frontier\r\nContent-Type: text/plain\r\nContent-Length: 3\r\n\r\none\r\n"
                + "--frontier\r\nContent-Type: application/xml\r\n\r\n<event/>\r\n--frontier\r\n");
            HttpListener listener = Serve(port, stream);
            var parts = new BlockingCollection<string>();
            var states = new BlockingCollection<string>();
            var acquisition = new ObnodexMultipartMetadataAcquisition();
            acquisition.Init();
            // The data callback throws after recording each part. The second part still arrives,
            // so the acquisition keeps reading past a failing callback.
            acquisition.AddRequest("evt", new List<Uri> { new Uri("http://127.0.0.1:" + port + "/cgi-bin/streaming.cgi?data=evt") }, null, null,
                (state, type, content) => { parts.Add(state + " " + type + " " + content); throw new Exception("callback fails"); },
                state => states.Add("lost"), (state, uri) => states.Add("found " + uri.Port));

            // The found callback receives the connected URI, whose port is the server's port.
            Assert.Equal("found " + port, Take(states));
            Assert.Equal("evt text/plain one", Take(parts));
            Assert.Equal("evt application/xml <event/>", Take(parts));

            // When the server stops, the stream drops and the lost callback runs. Once a server
            // listens on the same port again, the acquisition reconnects and the parts start over
            // from the first.
            listener.Stop();
            Assert.Equal("lost", Take(states));
            listener = Serve(port, stream);
            Assert.Equal("found " + port, Take(states));
            Assert.Equal("evt text/plain one", Take(parts));

            acquisition.RemoveRequest("evt");
            acquisition.Close();
            listener.Stop();
        }

        [Fact]
        public void TransactionEndsInOneOfTheEvents()
        {
            int port = FreePort();
            HttpListener listener = Serve(port, context => Reply(context, "done"));
            var ends = new BlockingCollection<string>();
            var acquisition = new ObnodexMultipartMetadataAcquisition();
            acquisition.TransactionTerminatedEvent += (sender, e) => ends.Add("terminated " + e.State);
            acquisition.TransactionErrorEvent += (sender, e) => ends.Add("error " + e.State);
            acquisition.Init();

            // The final true argument makes this a transaction. The reply body goes to the data
            // callback, and then TransactionTerminatedEvent fires with the same state.
            acquisition.AddRequest("first", new List<Uri> { new Uri("http://127.0.0.1:" + port + "/action") }, null, null,
                (state, type, content) => ends.Add(state + " " + content), true);
            Assert.Equal("first done", Take(ends));
            Assert.Equal("terminated first", Take(ends));

            listener.Stop();
            // A fresh port with no listener makes the request fail, and the first thing recorded
            // is the error event for "second".
            acquisition.AddRequest("second", new List<Uri> { new Uri("http://127.0.0.1:" + FreePort() + "/action") }, null, null,
                (state, type, content) => ends.Add(state + " " + content), true);
            Assert.Equal("error second", Take(ends));
            acquisition.Close();
        }

        [Fact]
        public void ServerEventGoesToTheVms()
        {
            var service = new VideoXpertService();
            // Replacing every "false" with "true" turns on each boolean setting in the shipped
            // file, bookmark creation among them.
            Assert.True(LoadConfiguration(service, xml => xml.Replace("false", "true")));
            // A VxSdkNet system is seeded with one device and its data source through its private
            // list. It is then put into the service with log-on marked as not needed, so events go
            // to it without a login.
            var vms = new VxSdkNet.VXSystem("127.0.0.1", 443, true, "");
            var device = new VxSdkNet.Device { Id = "cam1" };
            device.DataSources.Add(new VxSdkNet.DataSource { Id = "ds1" });
            ((List<VxSdkNet.Device>)Field(vms, "m_devices")).Add(device);
            SetField(service, "m_vxsystem", vms);
            SetField(service, "m_logOnNeeded", false);
            ((ObnodexMultipartMetadataAcquisition)Field(service, "m_multipart")).Init();

            // Three events come for one source: a first event carrying externalEventName, then
            // UPDATE, then CLOSE. The single injected event asserted below shows that the later
            // two add no event.
            service.ProcessServerEvent(IPAddress.Loopback, "application/xml",
                "<event src=\"cam1\"><name>motion</name><time>t</time><parameters><externalEventName>Intrusion</externalEventName></parameters></event>");
            service.ProcessServerEvent(IPAddress.Loopback, "application/xml",
                "<event src=\"cam1\"><name>motion</name><time>t</time><state>UPDATE</state></event>");
            service.ProcessServerEvent(IPAddress.Loopback, "application/xml",
                "<event src=\"cam1\"><name>motion</name><time>t</time><state>CLOSE</state></event>");

            var injected = ((List<VxSdkNet.NewEvent>)Field(vms, "m_events")).Single();
            // The situation type is the externalEventName value under a fixed prefix, and a
            // situation of that name exists. The bookmark goes to the device's only data source.
            Assert.Equal("external/obnodex/Intrusion", injected.SituationType);
            Assert.Equal("cam1", injected.SourceDeviceId);
            Assert.Equal("external/obnodex/Intrusion", vms.GetSituations(null).Single().Name);
            Assert.Equal("ds1", ((List<VxSdkNet.NewBookmark>)Field(vms, "m_bookmarks")).Single().DataSourceId);
        }

        [Fact]
        public void EventParsersAndFormat()
        {
            // The protocol text is split into lines: name, time, state, then key=value parameters.
            // Each parameter is split at its first '=' only, and a line without '=' is dropped.
            MvTEvent line = MvTEvent.createFromAEMProtocol("door\n10:00\nOPEN\nzone=a=b\nnoequal");
            Assert.Equal("OPEN", line.State);
            Assert.Equal(new KeyValuePair<string, string>("zone", "a=b"), line.Parameters.Single());
            // A name and a time alone give null.
            Assert.Null(MvTEvent.createFromAEMProtocol("door\n10:00"));
            // %name%, %state% and %parameters.key% are replaced, %% becomes one %, and an unclosed
            // %open stays as text.
            Assert.Equal("door: OPEN a=b % %open", line.Format("%name%: %state% %parameters.zone% %% %open"));
            Assert.Equal("door ", line.Format("%name% %parameters.none%"));

            // Attributes come from the root element and parameters from the children of
            // <parameters>. A missing state element gives a null State.
            MvTEvent xml = MvTEvent.createFromXML("<event src=\"cam\"><name>door</name><time>t</time><parameters><zone>a</zone></parameters></event>");
            Assert.Equal("cam", xml.Attributes["src"]);
            Assert.Equal("a", xml.Parameters.Single(p => p.Key == "zone").Value);
            Assert.Null(xml.State);
            MvTEvent bare = MvTEvent.createFromXML("<event><name>door</name><time>t</time></event>");
            // With no attributes or parameters, both collections are null rather than empty, and
            // Format still formats the missing parameter as empty text.
            Assert.Null(bare.Attributes);
            Assert.Null(bare.Parameters);
            Assert.Equal("door ", bare.Format("%name% %parameters.zone%"));
            // Null is returned for a root other than event, for a missing time, and for XML that
            // doesn't parse.
            Assert.Null(MvTEvent.createFromXML("<alarm><name>door</name><time>t</time></alarm>"));
            Assert.Null(MvTEvent.createFromXML("<event><name>door</name></event>"));
            Assert.Null(MvTEvent.createFromXML("<event"));
        }

        [Fact]
        public void ExternalIdComesFromTheSrcAttribute()
        {
            var service = new VideoXpertService();
            // The external id is the src attribute, or an empty string when the event has none.
            Assert.Equal("cam", service.GetExternalId(MvTEvent.createFromXML("<event src=\"cam\"><name>n</name><time>t</time></event>")));
            Assert.Equal("", service.GetExternalId(MvTEvent.createFromXML("<event><name>n</name><time>t</time><parameters><a>1</a></parameters></event>")));
        }

        static void RunGalleLia(string aArgument)
        {
            // The program runs as a separate mono process, which must exit with code 0 within 30
            // seconds.
            var process = Process.Start(new ProcessStartInfo("mono", "GalleLia.exe " + aArgument) { UseShellExecute = false });
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void InstallThenUninstallWritesAndRemovesTheServiceKey()
        {
            // The key is deleted first, without throwing if it is absent, so ImagePath can only
            // come from this install.
            Registry.LocalMachine.DeleteSubKeyTree(C_SERVICE_KEY, false);
            RunGalleLia("-install");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(C_SERVICE_KEY))
            {
                Assert.Equal(Path.GetFullPath("GalleLia.exe"), key.GetValue("ImagePath"));
            }
            RunGalleLia("-uninstall");
            Assert.Null(Registry.LocalMachine.OpenSubKey(C_SERVICE_KEY));
        }

        [Fact]
        public void RunStartsFromTheRegistryAndFiresTheActionOfAStreamedEvent()
        {
            using (RegistryKey ndp = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                ndp.SetValue("Version", "4.8.04084");
                ndp.SetValue("Release", 528040);
                ndp.SetValue("Install", 1);
            }
            string dir = NewFolder();
            // The server host moves to a second loopback address, and the Intrusion action points
            // to that address. One listener there then serves both the event stream and the
            // action.
            File.WriteAllText(dir + "configuration.xml", WithAction(File.ReadAllText("configuration.xml"), "Intrusion", "http://127.0.0.5/alarm")
                .Replace("<server host=\"127.0.0.1\"", "<server host=\"127.0.0.5\""));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(C_SERVICE_KEY))
            {
                key.SetValue("ConfigPath", dir);
                key.SetValue("LogsPath", dir);
            }
            var gets = new BlockingCollection<string>();
            // The action URI has no port, so it goes to 80. The streaming path gets a one-event
            // stream, and any other request is recorded and answered with an empty body.
            HttpListener listener = Serve(80, context =>
            {
                if (context.Request.Url.AbsolutePath != "/cgi-bin/streaming.cgi")
                {
                    gets.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                    Reply(context, "");
                    return;
                }
                Stream(context, "--frontier\r\nContent-Type: application/xml\r\n\r\n<event src=\"cam1\"><name>Intrusion</name><time>t</time></event>\r\n--frontier\r\n");
            }, "127.0.0.5");

            Process process = Process.Start(new ProcessStartInfo("mono", "GalleLia.exe -run") { UseShellExecute = false });
            try
            {
                // The GET arrives only after the program has read its settings from the registry,
                // received the streamed Intrusion event and matched it to the configured action.
                Assert.Equal("GET /alarm", Take(gets));
            }
            finally
            {
                // The -run process doesn't exit on its own, so it is killed whatever the outcome.
                process.Kill();
                listener.Stop();
            }
        }

        [Fact]
        public void LogGoesOnInTheNewestFileOfLogsPathAndLetsGoOfAnUnusableOne()
        {
            string dir = NewFolder();
            // With two logs already in LogsPath, the line is expected in the later-named file and
            // no third file is created.
            File.WriteAllText(dir + "VideoXpertService-20240101T120000000000Z.log", "older\n");
            File.WriteAllText(dir + "VideoXpertService-20240102T120000000000Z.log", "newest\n");
            Registry.LocalMachine.CreateSubKey(C_SERVICE_KEY).SetValue("LogsPath", dir);
            ObnodexLog.Start();
            ObnodexLog.Log("Test", "written");
            ObnodexLog.Stop();
            Assert.Equal(2, Directory.GetFiles(dir).Length);
            Assert.EndsWith("Test written", File.ReadAllText(dir + "VideoXpertService-20240102T120000000000Z.log").Trim());

            // A folder that can't be listed, and one where no file can be written: after the failed
            // line, the logger waits for the next one.
            foreach (string unusable in new[] { dir + "missing/", "/proc/" })
            {
                Registry.LocalMachine.CreateSubKey(C_SERVICE_KEY).SetValue("LogsPath", unusable);
                ObnodexLog.Start();
                ObnodexLog.Log("Test", "lost");
                Thread.Sleep(500);
                // m_thread is the logger's private static worker thread.
                var worker = (Thread)typeof(ObnodexLog).GetField("m_thread", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                // All twenty samples, taken 10 ms apart, must find the worker blocked, which rules
                // out a busy retry loop after the failure.
                bool waiting = Enumerable.Range(0, 20).All(i => { Thread.Sleep(10); return worker.ThreadState == System.Threading.ThreadState.WaitSleepJoin; });
                ObnodexLog.Stop();
                Assert.True(waiting, unusable);
            }
        }
    }
}
