/*
 * Tests the configuration window and the service control class. Each test installs a service as a
 * registry key with a random name, holding the ImagePath, ConfigPath and Status values that the
 * code reads and changes. The service's configuration pair sits in a fresh folder. A timer closes
 * any message box shown while an action runs, and the tests compare those captions, the saved file
 * and the registry values afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SoldaRa;
using Xunit;

namespace Tests
{
    public class SoldaRaServiceTests
    {
        /// <summary>
        /// Installs a service of a new name for the service control stand-in, with the given pair
        /// in its ConfigPath, and returns its name.
        /// </summary>
        static string InstallService(string aConfiguration, bool aRunning)
        {
            // A random suffix gives each test its own service key.
            string name = "SoldaRaTest " + Path.GetRandomFileName();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
            {
                key.SetValue("ImagePath", typeof(SoldaRaServiceTests).Assembly.Location);
                // ConfigPath gets the pair's folder with a trailing slash, not the pair's base
                // path.
                key.SetValue("ConfigPath", Path.GetDirectoryName(aConfiguration) + "/");
                // Status 4 is written for a running service and 1 for a stopped one. A save test
                // reads the same value back to see that it is unchanged.
                key.SetValue("Status", aRunning ? 4 : 1);
            }
            return name;
        }

        static void SetServiceValue(string aName, string aValue, object aData)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + aName, true))
            {
                key.SetValue(aValue, aData);
            }
        }

        static object ServiceValue(string aName, string aValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + aName))
            {
                return key.GetValue(aValue);
            }
        }

        /// <summary>
        /// Runs aAction, closing each message box it shows; returns their captions.
        /// </summary>
        static List<string> Answering(Action aAction)
        {
            var captions = new List<string>();
            // A Forms timer ticks on the UI thread, so it runs only while aAction pumps messages,
            // as a modal message box does.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // OpenForms is copied to a list first, because closing a form changes the
                // collection.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Message boxes are picked out by their form's type name, and the caption is
                    // recorded before the box is closed.
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                aAction();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
            return captions;
        }

        static mainDisplay Open(string aService)
        {
            mainDisplay display = null;
            // Opening the window must show no message box at all.
            Assert.Empty(Answering(() => display = new mainDisplay(aService)));
            return display;
        }

        static void Close(mainDisplay aDisplay)
        {
            ((Timer)GalleLiaTests.Field(aDisplay, "m_Timer")).Stop();
            aDisplay.Dispose();
        }

        static T Find<T>(mainDisplay aDisplay, string aName) where T : Control
        {
            // Find searches nested panels too, and Single fails the test if the name is absent or
            // found more than once.
            return (T)aDisplay.Controls.Find(aName, true).Single();
        }

        static void Click(Control aControl)
        {
            // OnClick is protected, so reflection raises Click directly, without the control
            // needing to be shown or focused.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(aControl, new object[] { EventArgs.Empty });
        }

        static string ShippedPair(Func<string, string> aEdit)
        {
            // Pair supplies a fresh folder, whose items files are then overwritten by the shipped
            // schema and the edited shipped configuration.
            string pair = ConfigDatasTests.Pair("items.xml");
            File.Copy("configuration.xsd", pair + ".xsd", true);
            File.WriteAllText(pair + ".xml", aEdit(File.ReadAllText("configuration.xml")));
            return pair;
        }

        [Fact]
        public void ServiceInterfaceReadsAndControlsTheService()
        {
            // Start, restart and stop each return true, and getState then reads back the matching
            // state.
            var service = new ServiceInterface(InstallService(ConfigDatasTests.Pair("items.xml"), false));
            Assert.Equal(ServiceState.STOPPED, service.getState());
            Assert.True(service.startService());
            Assert.Equal(ServiceState.RUNNING, service.getState());
            Assert.True(service.restartService());
            Assert.Equal(ServiceState.RUNNING, service.getState());
            Assert.True(service.stopService());
            Assert.Equal(ServiceState.STOPPED, service.getState());

            // A name with no registry key reads as UNINSTALLED.
            Assert.Equal(ServiceState.UNINSTALLED, new ServiceInterface("SoldaRaTest missing").getState());

            string name = InstallService(ConfigDatasTests.Pair("items.xml"), false);
            // An ImagePath with arguments after the exe still yields the exe's version. A
            // non-numeric Status makes getState return ERROR and sets the caption of
            // lastException.
            SetServiceValue(name, "ImagePath", Path.GetFullPath("GalleLia.exe") + " -k netsvcs");
            SetServiceValue(name, "Status", "unreadable");
            service = new ServiceInterface(name);
            Assert.StartsWith("1.0.0", service.ServiceInfos.ExeVersion);
            Assert.Equal(ServiceState.ERROR, service.getState());
            Assert.Equal("Getting status failed", service.lastException.caption);
        }

        [Fact]
        public void UnreadableStatusIsShownOnce()
        {
            string name = InstallService(ConfigDatasTests.Pair("items.xml"), false);
            SetServiceValue(name, "Status", "unreadable");
            mainDisplay display = null;
            List<string> captions = Answering(() =>
            {
                display = new mainDisplay(name);
                // About three seconds of pumping give the window time to poll the status
                // repeatedly. The single caption shows the failure is reported once, not on every
                // poll.
                for (int i = 0; i < 30; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
            });
            Assert.Equal(new[] { "Getting status failed" }, captions);
            Close(display);
        }

        [Fact]
        public void SelectBoxTakesATypedName()
        {
            var box = new SelectBox("Choose", "Service", new[] { "listed" });
            // Text typed into the combo box that isn't one of its items is what TextEntered
            // returns after OK.
            box.Controls.Find("mComboBox", true).Single().Text = "typed";
            Click(box.Controls.Find("mBtOk", true).Single());
            Assert.Equal(SelectBox.AnswerValues.OK, box.Answer);
            Assert.Equal("typed", box.TextEntered);
            box.Dispose();
        }

        [Theory]
        [InlineData(true, new[] { "Save Success", "Restart success" })]
        [InlineData(false, new[] { "Save Success" })]
        public void SaveAndApplyWritesTheFileAndKeepsTheState(bool aRunning, string[] aCaptions)
        {
            string pair = ShippedPair(xml => xml);
            string name = InstallService(pair, aRunning);
            mainDisplay display = Open(name);
            // The password box masks its text and the login box doesn't.
            Assert.True(Find<TextBox>(display, "VideoXpertServer:pwd:TextBox").UseSystemPasswordChar);
            Assert.False(Find<TextBox>(display, "VideoXpertServer:login:TextBox").UseSystemPasswordChar);
            Find<TextBox>(display, "VideoXpertServer:login:TextBox").Text = "operator";
            // Save shows Save Success, plus Restart success only when the service was running.
            Assert.Equal(aCaptions, Answering(() => Click(Find<Button>(display, "buttonSave"))));
            Close(display);

            Assert.Contains("<login>operator</login>", File.ReadAllText(pair + ".xml"));
            // Saving leaves Status as it was before, running or stopped.
            Assert.Equal(aRunning ? 4 : 1, ServiceValue(name, "Status"));
        }

        [Fact]
        public void SoldaRaEndsWhenItsServiceIsUninstalled()
        {
            string name = InstallService(ShippedPair(xml => xml), true);
            // The program gets the service name as its argument, and its first output line must
            // start with "Service choose".
            var process = Process.Start(new ProcessStartInfo("mono", "SoldaRa.exe \"" + name + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("Service choose", process.StandardOutput.ReadLine());
            // Past the window's start, which reads the service.
            System.Threading.Thread.Sleep(3000);
            // Deleting the key uninstalls the service, and the program must then exit within ten
            // seconds. Otherwise it is killed, so it doesn't outlive the test.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\" + name);
            bool ended = process.WaitForExit(10000);
            if (!ended)
            {
                process.Kill();
            }
            Assert.True(ended);
        }

        [Fact]
        public void SaveAndApplyRefusesWhatTheSchemaRefuses()
        {
            string pair = ShippedPair(xml => xml.Replace("<Events>", "<Events><HttpActions event=\"alarm\" httpaction=\"http://127.0.0.1/alarm\" />"));
            string before = File.ReadAllText(pair + ".xml");
            mainDisplay display = Open(InstallService(pair, true));
            // With an https action URI, Save shows Save Error and the file stays exactly as it was
            // before.
            Find<TextBox>(display, "HttpActions:httpaction:TextBox").Text = "https://127.0.0.1/alarm";
            Assert.Equal(new[] { "Save Error" }, Answering(() => Click(Find<Button>(display, "buttonSave"))));
            Close(display);

            Assert.Equal(before, File.ReadAllText(pair + ".xml"));
        }

        [Fact]
        public void ArrowCollapsesAndOpensItsPanel()
        {
            mainDisplay display = Open(InstallService(ShippedPair(xml => xml), false));
            var panel = Find<DeployPanel>(display, "server:DeployPanel");
            // The panel's single arrow toggles it: the first click collapses it to a smaller
            // height, and the second restores the full height.
            DeployButton arrow = panel.Controls.OfType<DeployButton>().Single();
            int height = panel.SizeCurrent.Height;

            Click(arrow);
            Assert.False(panel.deployed);
            Assert.True(panel.SizeCurrent.Height < height);
            Click(arrow);
            Assert.True(panel.deployed);
            Assert.Equal(height, panel.SizeCurrent.Height);
            Close(display);

            // A panel built outside any window still collapses when its arrow is clicked.
            var alone = new DeployPanel();
            Click(alone.Controls.OfType<DeployButton>().Single());
            Assert.False(alone.deployed);
        }

        [Fact]
        public void EntriesThroughTheFormStayWithinOccurs()
        {
            mainDisplay display = Open(InstallService(ConfigDatasTests.Pair("items.xml"), false));
            var datas = (ConfigDatas)GalleLiaTests.Field(display, "mConfigDatas");
            DataTable items = datas.Data.Tables["item"];
            var combo = Find<ComboBox>(display, "item:ComboBox");

            // Choosing New Entry adds a third row, and with the limit of three reached the item is
            // no longer offered.
            combo.SelectedIndex = combo.Items.IndexOf("New Entry");
            Assert.Equal(3, items.Rows.Count);
            Assert.DoesNotContain("New Entry", combo.Items.Cast<string>());

            var delete = Find<Button>(display, "item:Button:delete");
            // Two deletes bring three rows down to one. A third delete shows Limit Min Reach and
            // removes nothing.
            Click(delete);
            Click(delete);
            Assert.Equal(1, items.Rows.Count);
            Assert.Equal(new[] { "Limit Min Reach" }, Answering(() => Click(delete)));
            Assert.Equal(1, items.Rows.Count);

            var count = Find<TextBox>(display, "item:count:TextBox");
            string stored = count.Text;
            // Text that isn't a valid count is undone in the box, while valid text reaches the
            // data as the int 5.
            count.Text = "many";
            Assert.Equal(stored, count.Text);
            count.Text = "5";
            Assert.Equal(5, datas.getData("item", "count"));
            Close(display);
        }

        [Fact]
        public void SendUpEventSendsItsCommand()
        {
            string name = InstallService(ConfigDatasTests.Pair("events.xml", "events.xsd"), false);
            mainDisplay display = Open(name);
            var menu = ((NotifyIcon)GalleLiaTests.Field(display, "notifyIcon1")).ContextMenu.MenuItems["EventList"];
            // The notify icon's EventList menu holds one Send item for each event in the events
            // pair.
            Assert.Equal(new[] { "Send <up>", "Send <down>" }, menu.MenuItems.Cast<MenuItem>().Select(item => item.Text));

            // While the service is stopped, clicking writes no Command value. After the service is
            // started, the same click writes 128.
            menu.MenuItems[0].PerformClick();
            Assert.Null(ServiceValue(name, "Command"));
            new ServiceInterface(name).startService();
            menu.MenuItems[0].PerformClick();
            Assert.Equal(128, ServiceValue(name, "Command"));
            Close(display);
        }
    }
}
