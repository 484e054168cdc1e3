/*
 * Builds the licence dialog in code. The buttons carry DialogResult values, so a click ends the
 * modal dialog with OK or Cancel without any handler. Enter and Esc press them through
 * AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;
using POSLib;

namespace POSSvr
{
    /// <summary>
    /// Asks for the licence text; the caller checks it when the dialog ends with OK.
    /// </summary>
    public class FormRegister : Form
    {
        public TextBox textBoxLicense;

        public FormRegister()
        {
            Label label = new Label { Text = Translator.Translate("License") + ":", Location = new Point(12, 12), AutoSize = true };
            // AcceptsReturn stays false, so Enter in this multiline box presses OK instead of
            // starting a new line.
            textBoxLicense = new TextBox { Location = new Point(12, 34), Size = new Size(440, 80), Multiline = true };
            Button buttonOk = new Button { Text = Translator.Translate("OK"), DialogResult = DialogResult.OK, Location = new Point(296, 124), Size = new Size(75, 25) };
            Button buttonCancel = new Button { Text = Translator.Translate("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(377, 124), Size = new Size(75, 25) };
            Controls.AddRange(new Control[] { label, textBoxLicense, buttonOk, buttonCancel });
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            ClientSize = new Size(464, 161);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Translator.Translate("Register License");
        }
    }
}
