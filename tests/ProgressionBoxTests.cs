/*
 * Checks that the timed progress box fills its bar to the given value of 500. Shown modelessly it
 * then hides itself, and shown as a dialog it closes itself.
 */
using System.Threading;
using System.Windows.Forms;
using SoldaRa;
using Xunit;

namespace Tests
{
    public class ProgressionBoxTests
    {
        [Fact]
        public void ShowFillsThenHides()
        {
            var box = new ProgressionBox("Wait", 500);
            box.Show();
            // DoEvents pumps the form's timer messages, which a modeless box needs here because no
            // message loop runs. The loop makes up to 100 passes of 20 ms.
            for (int i = 0; i < 100 && !box.IsTimeExpired; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(box.IsTimeExpired);
            Assert.Equal(500, ((ProgressBar)box.Controls["mProgressBar"]).Value);
            Assert.False(box.Visible);
            box.Dispose();
        }

        [Fact]
        public void ShowDialogFillsThenCloses()
        {
            var box = new ProgressionBox("Wait", 500);
            var guard = new System.Windows.Forms.Timer { Interval = 5000 };
            guard.Tick += (s, e) => { guard.Stop(); box.Close(); };
            guard.Start();
            box.ShowDialog();
            // The guard timer still being enabled shows the box closed itself before the
            // five-second fallback fired.
            Assert.True(guard.Enabled);
            guard.Dispose();
            Assert.True(box.IsTimeExpired);
            box.Dispose();
        }
    }
}
