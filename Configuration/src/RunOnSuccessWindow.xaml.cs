/*
 * Edits three command settings on the EvlaBex.LoginSettings object passed to the constructor: a
 * general command, and one each for trusted and untrusted users, with the latter two switched on
 * by check boxes. Window_Loaded copies the values into the controls, and the check box handlers
 * enable or disable each group's text box and Browse button. Save writes the controls back into
 * the same object and sets DialogResult to true. No save method is called on the object here, so
 * the caller works with the changed instance.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for RunOnSuccessWindow.xaml
    /// </summary>
    public partial class RunOnSuccessWindow 
    {
        /// <summary>
        /// The caller's object, which Save changes in place.
        /// </summary>
        private readonly EvlaBex.LoginSettings settings;

        public RunOnSuccessWindow(EvlaBex.LoginSettings currentSettings)
        {
            this.InitializeComponent();
            this.settings = currentSettings;
        }

        private void BtnBrowseProgram_Click(object sender, RoutedEventArgs e)
        {
            var dlg = CreateOpenFileDialog();

            var result = dlg.ShowDialog();
            if (result == true)
            {
                // The chosen path gets the fixed suffix " %u %p", e.g. C:\Tools\run.exe becomes
                // "C:\Tools\run.exe %u %p"; the other two Browse handlers do the same for their
                // own boxes.
                txtProgramToRun.Text = dlg.FileName + " %u %p";
            }
        }

        private OpenFileDialog CreateOpenFileDialog()
        {
            // Each Browse button gets a new dialog from here, so no selection carries over between
            // them.
            var dlg = new OpenFileDialog
            {
                Multiselect = false,
                CheckFileExists = true,
                Filter = "Executable files (*.exe;*.pif;*.cmd;*.ps1)|*.exe;*.pif;*.cmd;*.ps1|All files (*.*)|*.*"
            };
            return dlg;
        }

        private void BtnBrowseProgramTrusted_Click(object sender, RoutedEventArgs e)
        {
            var dlg = CreateOpenFileDialog();

            var result = dlg.ShowDialog();
            if (result == true)
            {
                txtProgramToRunTrusted.Text = dlg.FileName + " %u %p";
            }
        }

        private void BtnBrowseProgramUntrusted_Click(object sender, RoutedEventArgs e)
        {
            var dlg = CreateOpenFileDialog();

            var result = dlg.ShowDialog();
            if (result == true)
            {
                txtProgramToRunUntrusted.Text = dlg.FileName + " %u %p";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the caller of ShowDialog that nothing was stored.
            this.DialogResult = false;
            this.Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            this.Save();
            this.Close();
        }

        private void Save()
        {
            // A true DialogResult tells the caller of ShowDialog that the settings object was
            // updated.
            this.DialogResult = true;
            this.settings.RunOnSuccess = this.txtProgramToRun.Text;
            // IsChecked is a nullable bool, and comparing it with true treats an indeterminate box
            // as unchecked.
            bool isTrusted = this.chkTrusted.IsChecked == true;
            this.settings.RunForTrustedUsers = isTrusted;
            // With the box unchecked, the group's command is cleared to null rather than left at
            // its old text.
            this.settings.RunOnSuccessTrusted = isTrusted ? this.txtProgramToRunTrusted.Text : null;
            bool isUntrusted = this.chkUntrusted.IsChecked == true;
            this.settings.RunForUntrustedUsers = isUntrusted;
            this.settings.RunOnSuccessUntrusted = isUntrusted ? this.txtProgramToRunUntrusted.Text : null;
        }

        private void ChkTrusted_Checked(object sender, RoutedEventArgs e)
        {
            this.txtProgramToRunTrusted.IsEnabled = true;
            this.btnBrowseProgramTrusted.IsEnabled = true;
        }

        private void ChkUntrusted_Checked(object sender, RoutedEventArgs e)
        {
            this.txtProgramToRunUntrusted.IsEnabled = true;
            this.btnBrowseProgramUntrusted.IsEnabled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtProgramToRun.Text = this.settings.RunOnSuccess;
            bool trusted = this.settings.RunForTrustedUsers;
            // Setting IsChecked can fire the Checked or Unchecked handlers, and the lines after it
            // set the same enabled states directly, so the controls match either way.
            this.chkTrusted.IsChecked = trusted;
            this.txtProgramToRunTrusted.IsEnabled = trusted;
            this.btnBrowseProgramTrusted.IsEnabled = trusted;
            this.txtProgramToRunTrusted.Text = this.settings.RunOnSuccessTrusted;
            bool untrusted = this.settings.RunForUntrustedUsers;
            this.chkUntrusted.IsChecked = untrusted;
            this.txtProgramToRunUntrusted.IsEnabled = untrusted;
            this.txtProgramToRunUntrusted.Text = this.settings.RunOnSuccessUntrusted;
            this.btnBrowseProgramUntrusted.IsEnabled = untrusted;
        }

        private void ChkTrusted_Unchecked(object sender, RoutedEventArgs e)
        {
            this.txtProgramToRunTrusted.IsEnabled = false;
            this.btnBrowseProgramTrusted.IsEnabled = false;
        }

        private void ChkUntrusted_Unchecked(object sender, RoutedEventArgs e)
        {
            this.txtProgramToRunUntrusted.IsEnabled = false;
            this.btnBrowseProgramUntrusted.IsEnabled = false;
        }

    }
}
