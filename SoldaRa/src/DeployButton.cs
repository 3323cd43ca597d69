/*
 * A PictureBox that works as a two-state toggle. Each click flips the deployed flag, and update()
 * swaps the shown bitmap and the tooltip text to match. Assigning the deployed property refreshes
 * the control the same way. The button starts deployed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

namespace SoldaRa
{
    class DeployButton : PictureBox
    {
        /// <summary>
        /// Images for the two states; a null constructor argument falls back to the bundled arrow
        /// resource.
        /// </summary>
        Bitmap mPictureDeployed;
        Bitmap mPictureReduced;

        ToolTip mToolTip;
        string mTextDeployed;
        string mTextReduced;

        bool mDeployed;
        /// <summary>
        /// Changing either text does not refresh the tooltip; the new text shows only at the next
        /// update, after a click or a deployed assignment.
        /// </summary>
        public string textDeployed { get { return mTextDeployed; } set { mTextDeployed = value; } }
        public string textReduced { get { return mTextReduced; } set { mTextReduced = value; } }
        public bool deployed { get { return mDeployed; } set { mDeployed = value; update();} }

        public DeployButton(string textDeployed = "Deployed", string textReduced = "Closed"
            , Bitmap pictureDeployed = null, Bitmap pictureReduced = null)
        {

            if ( pictureDeployed == null)
            { mPictureDeployed = Resource1.arrowBottom1; }
            else
            { mPictureDeployed = pictureDeployed; }
            if ( pictureReduced == null)
            { mPictureReduced = Resource1.arrowRight1; }
            else
            { mPictureReduced = pictureReduced; }

            this.SizeMode = PictureBoxSizeMode.AutoSize;
            mTextDeployed = textDeployed;
            mTextReduced = textReduced;
            mDeployed = true;

            mToolTip = new ToolTip();

            // Subscribed in the constructor, so this handler runs before any Click handler a
            // container adds later, and those handlers see the already-flipped state.
            this.Click += new EventHandler(mPicture_onClick);

            update();
        }

        private void update()
        {
            string tipText;

            if (mDeployed)
            { this.Image = mPictureDeployed; tipText = mTextDeployed; }
            else
            { this.Image = mPictureReduced; tipText = mTextReduced; }

            // A single ToolTip instance is reused, and each call replaces the text shown for this
            // control.
            mToolTip.SetToolTip(this, tipText);
        }

        private void mPicture_onClick(Object o, EventArgs e)
        {
            if (mDeployed)
            { mDeployed = false; }
            else
            { mDeployed = true; }

            update();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }
    }
}
