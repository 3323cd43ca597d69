namespace SoldaRa
{
    partial class InputBox
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InputBox));
            this.mLabel = new System.Windows.Forms.Label();
            this.mTbText = new System.Windows.Forms.TextBox();
            this.mBtOk = new System.Windows.Forms.Button();
            this.mBtCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // mLabel
            // 
            this.mLabel.AutoSize = true;
            this.mLabel.Location = new System.Drawing.Point(12, 9);
            this.mLabel.Name = "mLabel";
            this.mLabel.Size = new System.Drawing.Size(91, 13);
            this.mLabel.TabIndex = 0;
            this.mLabel.Text = "This is a InputBox";
            this.mLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // mTbText
            // 
            this.mTbText.Location = new System.Drawing.Point(12, 25);
            this.mTbText.Name = "mTbText";
            this.mTbText.Size = new System.Drawing.Size(243, 20);
            this.mTbText.TabIndex = 1;
            // 
            // mBtOk
            // 
            this.mBtOk.Location = new System.Drawing.Point(55, 51);
            this.mBtOk.Name = "mBtOk";
            this.mBtOk.Size = new System.Drawing.Size(75, 23);
            this.mBtOk.TabIndex = 2;
            this.mBtOk.Text = "Ok";
            this.mBtOk.UseVisualStyleBackColor = true;
            this.mBtOk.Click += new System.EventHandler(this.mBtOk_Click);
            // 
            // mBtCancel
            // 
            this.mBtCancel.Location = new System.Drawing.Point(136, 51);
            this.mBtCancel.Name = "mBtCancel";
            this.mBtCancel.Size = new System.Drawing.Size(75, 23);
            this.mBtCancel.TabIndex = 3;
            this.mBtCancel.Text = "Cancel";
            this.mBtCancel.UseVisualStyleBackColor = true;
            this.mBtCancel.Click += new System.EventHandler(this.mBtCancel_Click);
            // 
            // InputBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(275, 80);
            this.Controls.Add(this.mBtCancel);
            this.Controls.Add(this.mBtOk);
            this.Controls.Add(this.mTbText);
            this.Controls.Add(this.mLabel);
            this.Name = "InputBox";
            this.Text = "InputBox";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label mLabel;
        private System.Windows.Forms.TextBox mTbText;
        private System.Windows.Forms.Button mBtOk;
        private System.Windows.Forms.Button mBtCancel;
    }
}
