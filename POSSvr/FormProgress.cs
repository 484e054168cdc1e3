/*
 * A fixed dialog built in code whose label, bar and cancel flag are public. The task that shows it
 * sets the text and bar values itself and polls cancel to stop. Pressing Cancel neither closes the
 * form nor stops anything by itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using POSLib;

namespace POSSvrInterface
{
    /// <summary>
    /// Shows the progress of a long task; the task reads cancel, which the Cancel button sets.
    /// </summary>
    public class FormProgress : Form
    {
        public Label labelTotal;
        public ProgressBar progressBar;
        /// <summary>
        /// Nothing here sets it back to false, so once pressed it stays set for this form.
        /// </summary>
        public bool cancel = false;

        public FormProgress()
        {
            labelTotal = new Label { Location = new Point(12, 12), Size = new Size(360, 20) };
            progressBar = new ProgressBar { Location = new Point(12, 38), Size = new Size(360, 23) };
            Button buttonCancel = new Button { Text = Translator.Translate("Cancel"), Location = new Point(297, 72), Size = new Size(75, 25) };
            buttonCancel.Click += new EventHandler(buttonCancel_Click);
            Controls.AddRange(new Control[] { labelTotal, progressBar, buttonCancel });
            ClientSize = new Size(384, 109);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Translator.Translate("POS Server");
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            cancel = true;
        }
    }
}
