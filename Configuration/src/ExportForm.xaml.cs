/*
 * Exports the shared LoginSettings to a file that the user picks or types. The file name drives
 * the encryption checkbox. OK then writes the settings either encrypted with a password or
 * unencrypted, and it sets DialogResult to true only when the write did not throw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Configuration
{
    /// <summary>
    /// Writes the settings to a file, plain or encrypted.
    /// </summary>
    public partial class ExportForm
    {
        public ExportForm()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Settings files (*.xml;*.enc)|*.xml;*.enc|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                txtFilename.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// The console importer's rule: a name ending in ".enc" is an encrypted file.
        /// </summary>
        private void txtFilename_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This runs on every edit, so the checkbox follows the name: "Settings.ENC"
            // lower-cases to "settings.enc" and ticks it, while "settings.xml" clears it. A tick
            // set by hand is reset by the next keystroke in the name box.
            cbEncrypted.IsChecked = txtFilename.Text.ToLower().EndsWith(".enc");
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string filename = txtFilename.Text;
            if (string.IsNullOrEmpty(filename))
            {
                MessageBox.Show("Please choose the file to export to.", Title);
                return;
            }
            EvlaBex.LoginSettings settings = EvlaBex.LoginSettings.Instance;
            try
            {
                // IsChecked is a nullable bool, so only an explicit true selects the encrypted
                // path.
                if (cbEncrypted.IsChecked == true)
                {
                    // A blank password stands for the default export password.
                    string password = string.IsNullOrEmpty(txtPassword.Password) ? EvlaBex.LoginSettings.DEFAULT_EXPORT_PASSWORD : txtPassword.Password;
                    settings.SaveToFileEncrypted(filename, password, false, true);
                }
                else
                {
                    settings.SaveToFile(filename, false, true);
                }
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with DialogResult unset, so the user can
                // correct the name or password and press OK again.
                MessageBox.Show("The settings could not be exported.\n" + ex.Message, Title);
                return;
            }
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
