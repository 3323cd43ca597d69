/*
 * A GroupBox that folds down to a thin strip holding only its toggle button. A click flips the
 * button's state; the panel copies that state, resizes and shows or hides its other children in
 * update(), then raises DeployStateChanged. The Size, Width and Height setters add padding to the
 * content size, and the panel returns to that padded total each time it expands.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SoldaRa
{
    class DeployPanel : GroupBox
    {
        const int C_MIN_HEIGHT = 16;
        public const int C_PADDING_TOP = 21;
        public const int C_PADDING_BOTTOM = 0;
        public const int C_PADDING_LEFT = 5;
        public const int C_PADDING_RIGHT = 5;

        DeployButton mDeployButton;
        bool mInteractive;
        bool mDeployed;
        Size mTotalSize;

        public bool Interactive { get { return mInteractive; } set { mInteractive = value; update(); } }
        /// <summary>
        /// Assigning this syncs the button and the layout but does not raise DeployStateChanged;
        /// only a click does.
        /// </summary>
        public bool deployed { get { return mDeployed; } set { mDeployed = value; mDeployButton.deployed = value; update(); } }

        public new Size Size {
            get { return mTotalSize; }
            set {
                // The getter returns this padded total, not the value set: setting (100, 50)
                // stores and later returns (110, 71).
                mTotalSize = new Size(value.Width + C_PADDING_LEFT + C_PADDING_RIGHT
                    , value.Height + C_PADDING_TOP);
                update();
            }
        }
        public new int Width {
            get { return mTotalSize.Width; }
            set { mTotalSize = new Size(value + C_PADDING_LEFT + C_PADDING_RIGHT, mTotalSize.Height); update(); }
        }
        public new int Height {
            get { return mTotalSize.Height; }
            set { mTotalSize = new Size(mTotalSize.Width, value + C_PADDING_TOP); update(); }
        }
        public new string Text { get { return base.Text; } set { base.Text = " " + value; } }
        public Size SizeCurrent { get { return base.Size; } }

        public event BoolEventHandler DeployStateChanged;

        
        public DeployPanel()
        {
            // Assigned before Controls.Add so that OnControlAdded recognises the button and leaves
            // it unshifted at the origin.
            mDeployButton = new DeployButton();
            mDeployButton.Click += new EventHandler(mDeployButton_click);
            mDeployButton.Location = new Point(0, 0);
            this.Controls.Add(mDeployButton);
            mTotalSize = base.Size;
            mInteractive = true;
            mDeployed = mDeployButton.deployed;
            update();
        }

        private void update() {
            // A non-interactive panel always shows at full size; only an interactive, folded panel
            // collapses.
            if((!mInteractive) || mDeployed)
            {
                base.Size = mTotalSize;
                foreach(Control c in this.Controls)
                { c.Visible = true; }
            }
            else
            {
                // this.Width is the new property, so the collapsed strip keeps the full padded
                // width and only the height drops to C_MIN_HEIGHT.
                base.Size = new Size(this.Width, C_MIN_HEIGHT);
                foreach(Control c in this.Controls)
                { c.Visible = false; }
                mDeployButton.Visible = true;
            }
            // Applied after both branches, so a non-interactive panel hides and disables its
            // button even though the loop above made it visible.
            mDeployButton.Visible = mInteractive;
            mDeployButton.Enabled = mInteractive;
        }

        private void mDeployButton_click(object o, EventArgs e)
        {
            mDeployed = mDeployButton.deployed;
            update();
            
            BoolEventArgs b= new BoolEventArgs(mDeployed);
            this.DeployStateChanged?.Invoke(this, b);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control == mDeployButton) { return; }

            int newX, newY;

            newX = e.Control.Location.X + C_PADDING_LEFT;
            newY = e.Control.Location.Y + C_PADDING_TOP;
            // The padding is added first and the result is then clamped: a child at (3, 0) moves
            // to (8, 21), and one at (-10, -30) ends at (5, 21).
            if(newX < C_PADDING_LEFT) { newX = C_PADDING_LEFT; }
            if(newY < C_PADDING_TOP) { newY = C_PADDING_TOP; }
            e.Control.Location = new Point(newX, newY);
        }


        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }
    }
}
