/*
 * Asks for a line of text and records which button closed the form. Each button handler sets
 * mAnswer, then leaveForm copies the text box into mTextEntered and closes, so callers read Answer
 * and TextEntered afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SoldaRa
{
    public partial class InputBox : Form
    {
        public enum AnswerValues
        {
            OK=1,
            CANCEL=2
        }
        /// <summary>
        /// Closing the form without either button leaves this at 0, which is neither OK nor CANCEL.
        /// </summary>
        private AnswerValues mAnswer;
        public AnswerValues Answer
        {
            get { return mAnswer; }
        }

        private string mTextEntered;
        public string TextEntered
        {
            get { return mTextEntered; }
        }

        public InputBox(string aText, string aCaption="An InputBox", string aDefaultAnswer="")
        {
            InitializeComponent();

            // Not shown in the text box; TextEntered returns it only until a button is clicked.
            mTextEntered = aDefaultAnswer;
            this.Text = aCaption;
            mLabel.Text = aText;
            mLabel.TextAlign = ContentAlignment.MiddleCenter;
        }

        private void mBtOk_Click(object sender, EventArgs e)
        {
            mAnswer = AnswerValues.OK;
            leaveForm();
        }

        private void mBtCancel_Click(object sender, EventArgs e)
        {
            mAnswer = AnswerValues.CANCEL;
            leaveForm();
        }

        private void leaveForm()
        {
            mTextEntered = mTbText.Text;
            this.Close();
        }
    }
}
