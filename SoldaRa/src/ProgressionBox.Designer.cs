namespace SoldaRa
{
    partial class ProgressionBox
    {
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Privé
        /// </summary>
        private System.Windows.Forms.ProgressBar mProgressBar;
        private System.Windows.Forms.Label mLabel;

        #region Code généré par le Concepteur Windows Form
        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                mTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.mProgressBar = new System.Windows.Forms.ProgressBar();
            this.mLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // mProgressBar
            // 
            this.mProgressBar.Location = new System.Drawing.Point(25, 30);
            this.mProgressBar.Name = "mProgressBar";
            this.mProgressBar.Size = new System.Drawing.Size(219, 37);
            this.mProgressBar.TabIndex = 0;
            // 
            // mLabel
            // 
            this.mLabel.AutoSize = true;
            this.mLabel.Location = new System.Drawing.Point(27, 14);
            this.mLabel.Name = "mLabel";
            this.mLabel.Size = new System.Drawing.Size(217, 13);
            this.mLabel.TabIndex = 1;
            this.mLabel.Text = "Please be patient while processing request...";
            // 
            // ProgressionBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(273, 79);
            this.Controls.Add(this.mLabel);
            this.Controls.Add(this.mProgressBar);
            this.Name = "ProgressionBox";
            this.Text = "ProgressionBox";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
