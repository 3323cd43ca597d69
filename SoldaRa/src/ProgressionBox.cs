/*
 * A small form whose progress bar fills over a given number of milliseconds, after which it hides
 * itself and reports expiry. A System.Timers.Timer fires every hundredth of the duration and adds
 * its interval to the bar, marshalled onto the UI thread. When the next step would pass the
 * maximum, the timer stops, the form is hidden and IsTimeExpired turns true for callers to poll.
 */
using System;
using System.Windows.Forms;
using System.Threading;


namespace SoldaRa
{
    public partial class ProgressionBox : Form
    {
        private bool mIsTimeExpired;
        /// <summary>
        /// Its Elapsed event runs on a thread-pool thread, which is why every update goes through
        /// increaseProgressBarValue.
        /// </summary>
        private System.Timers.Timer mTimer;

        public bool IsTimeExpired { get { return mIsTimeExpired; } }

        public ProgressionBox(string title, int aDuration)
        {
            InitializeComponent();
            this.Text = title;
            mProgressBar.Minimum = 0;
            mProgressBar.Maximum = aDuration;
            mProgressBar.Value = 0;

            // Integer division sets the step: 5000 ms gives 50 ms ticks. A duration under 100
            // gives an interval of 0, which the Timer constructor rejects with ArgumentException.
            mTimer = new System.Timers.Timer(aDuration / 100);
            mTimer.AutoReset = true;
            mTimer.Elapsed += new System.Timers.ElapsedEventHandler(mTimer_elapsed);           

            System.Console.WriteLine("ProgressionBox : end constructor");
        }

        private delegate void increaseProgressBarValueCallBack(int valToIncrease);

        private void increaseProgressBarValue(int valToIncrease)
        {
            if (mProgressBar.InvokeRequired)
            {
                increaseProgressBarValueCallBack d = new increaseProgressBarValueCallBack(increaseProgressBarValue);
                // Invoke runs the same method again on the form's thread, where the else branch
                // does the work.
                this.Invoke(d, new object[] { valToIncrease });
            }
            else
            {
                // Example: 5000 ms with 50 ms steps reaches 5000 after 100 ticks; the next tick
                // would give 5050, so the form stops instead.
                if (mProgressBar.Value + valToIncrease <= mProgressBar.Maximum)
                {
                    mProgressBar.Value += valToIncrease;
                }
                else
                {
                    System.Console.WriteLine("ProgressionBox : increaseProgressBar stop");
                    mIsTimeExpired = true;
                    this.Visible = false;
                    mTimer.Stop();                   
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // On l'affiche quand le form a été dessiné (Shown) afin d'éviter des effets de lag graphique...
            mTimer.Start();
            System.Console.WriteLine("ProgressionBox : mTimer.Start();");
        }

        public void Show()
        {
            base.Show();
            mTimer.Start();
            System.Console.WriteLine("ProgressionBox : mTimer.Start();");
        }

        private void mTimer_elapsed(object o, System.Timers.ElapsedEventArgs e)
        {
            // Adding the interval makes the bar's value track the elapsed milliseconds.
            increaseProgressBarValue((int)mTimer.Interval);
        }
    }
}
