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
    }
}
