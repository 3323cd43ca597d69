/*
 * Lets the user pick or type a value in a combo box filled from an array, and records which button
 * closed the form. The constructor fills and preselects the list; each button handler sets
 * mAnswer, then leaveForm copies the combo box text into mTextEntered and closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SoldaRa
{
    public partial class SelectBox : Form
    {
        public enum AnswerValues
        {
            OK = 1,
            CANCEL = 2
        }
        private AnswerValues mAnswer;
        public AnswerValues Answer
        {
            get { return mAnswer; }
        }

        /// <summary>
        /// Null until a button is clicked, unlike InputBox, which starts from its default answer.
        /// </summary>
        private string mTextEntered;
        public string TextEntered
        {
            get { return mTextEntered; }
        }

        public SelectBox(string aText, string aCaption, string[] selectValues, int aDefaultAnswerId=0)
        {
            InitializeComponent();

            this.Text = aCaption;
            for (int i=0; i<selectValues.Count(); i++)
            {
                mComboBox.Items.Add(selectValues[i]);
            }
            Console.WriteLine("Size mComboBox : "+mComboBox.Items.Count);
            // An out-of-range id falls back to the first item, so three values with id 5 select
            // index 0. selectValues needs at least one item, since setting index 0 on an empty
            // list throws.
            if (aDefaultAnswerId >= 0 && aDefaultAnswerId < selectValues.Count())
            {
                mComboBox.SelectedIndex = aDefaultAnswerId;
            }
            else 
            {
                mComboBox.SelectedIndex = 0;
            }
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
            // Set on Cancel too, so callers must check Answer first. A typed name that is not in the
            // list is taken as it is.
            mTextEntered = mComboBox.Text;
            this.Close();
        }


    }
}
