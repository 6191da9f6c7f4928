/*
 * Builds the consent window entirely in code from resource strings: a message label above an
 * Install and a Cancel button, whose DialogResult values close the form and report the choice.
 */
using System.Drawing;
using System.Windows.Forms;
using daltador.Properties;

namespace IXVEVO.SmartHealthLib.Consent
{
    /// <summary>
    /// Asks the user, when the program is started interactively, for consent to install: Install
    /// closes it with DialogResult.OK, Cancel or closing the window with DialogResult.Cancel.
    /// </summary>
    class ConsentDialog : Form
    {
        public ConsentDialog()
        {
            Text = ResourceStrings.RunInteractiveDialogHeader;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // Client area 440 by 170: the label spans 15 to 425 across, and the buttons share one
            // row at 250 to 335 and 340 to 425, leaving the same 15-pixel right margin.
            ClientSize = new Size(440, 170);

            var message = new Label
            {
                Text = ResourceStrings.RunInteractiveConsentMessage,
                Location = new Point(15, 15),
                Size = new Size(410, 100)
            };
            var install = new Button
            {
                Text = ResourceStrings.RunInteractiveInstallInstallBtn,
                DialogResult = DialogResult.OK,
                Location = new Point(250, 130),
                Size = new Size(85, 27)
            };
            var cancel = new Button
            {
                Text = ResourceStrings.RunInteractiveInstallCancelBtn,
                DialogResult = DialogResult.Cancel,
                Location = new Point(340, 130),
                Size = new Size(85, 27)
            };
            Controls.AddRange(new Control[] { message, install, cancel });
            // Enter presses Install and Escape presses Cancel, so the keyboard gives the same
            // results as the buttons.
            AcceptButton = install;
            CancelButton = cancel;
        }
    }
}
