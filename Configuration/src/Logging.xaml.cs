/*
 * Shows the logging level and log folder from EvlaBex.LoginSettings and lets the level be changed.
 * Load fills the controls in the constructor while change tracking is off, then turns tracking on,
 * so later edits go through SettingsChanged, which sets settingsChanged and enables Apply. Save
 * writes the level back as index text, creates the log folder and persists the settings. OK, Apply
 * and a Yes answer in the closing prompt all call Save, and each clears the pending-change flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for Logging.xaml
    /// </summary>
    public partial class Logging : Window
    {
        /// <summary>
        /// While false, SettingsChanged ignores its calls, so control values set by Load do not
        /// count as user edits.
        /// </summary>
        private bool checkSettingsChanged;
        /// <summary>
        /// True after an edit since the last load or save; Window_Closing uses it to decide whether
        /// to ask about saving.
        /// </summary>
        private bool settingsChanged;

        public Logging()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            checkSettingsChanged = false;
            // The stored level is text, and Convert.ToInt32 returns 0 for null and throws on
            // non-numeric text; a number outside 0 to 3, e.g. "7", falls back to index 0 below.
            int newIndex = Convert.ToInt32(EvlaBex.LoginSettings.Instance.LoggingLevel);
            if (newIndex >= 0 && newIndex <= 3)
            {
                cbLoggingLevel.SelectedIndex = newIndex;
            }
            else
            {
                cbLoggingLevel.SelectedIndex = 0;
            }
            txtLoggingLocation.Text = EvlaBex.LoginSettings.LoggingLocation;
            checkSettingsChanged = true;
        }

        private void Save()
        {
            EvlaBex.LoginSettings settings = EvlaBex.LoginSettings.Instance;
            // The level is stored as the selected index in text, e.g. "Debug", index 3, becomes
            // "3", the form Load reads back.
            settings.LoggingLevel = this.cbLoggingLevel.SelectedIndex.ToString();
            // CreateDirectory makes any missing folders along the stored path and does nothing
            // when the folder already exists.
            Directory.CreateDirectory(EvlaBex.LoginSettings.LoggingLocation);
            settings.Save();
            // Clearing the flag stops Window_Closing from prompting after OK or Apply.
            settingsChanged = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Save();
            Close();
        }
        
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply stays disabled until SettingsChanged reports the next edit.
            btnApply.IsEnabled = false;
            Save();
        }

        private void SettingsChanged(object sender, EventArgs e)
        {
            if (!checkSettingsChanged)
            {
                return;
            }
            settingsChanged = true;
            btnApply.IsEnabled = true;
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = "Select Folder to contain Logs"
            };
            // Opening the dialog at the typed folder is best effort: if assigning the path throws,
            // the dialog starts with an empty selection.
            if (!string.IsNullOrEmpty(txtLoggingLocation.Text))
            {
                try
                {
                    dialog.SelectedPath = txtLoggingLocation.Text;
                }
                catch
                {
                    dialog.SelectedPath = "";
                } // ignore
            }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtLoggingLocation.Text = dialog.SelectedPath;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // These handlers are attached only after the constructor has run Load, so the
            // selection set there does not reach them.
            cbLoggingLevel.SelectionChanged += new SelectionChangedEventHandler(cbLoggingLevel_SelectionChanged);
            cbLoggingLevel.DropDownClosed += new EventHandler(cbLoggingLevel_DropDownClosed);
        }

        private void cbLoggingLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection change, even one back to the stored level, marks the settings as
            // changed.
            this.SettingsChanged(sender ,e);
        }

        private void cbLoggingLevel_DropDownClosed(object sender, EventArgs e)
        {
            // Closing the list counts as a change only when it leaves another level than the stored one.
            if (this.cbLoggingLevel.SelectedIndex.ToString() != EvlaBex.LoginSettings.Instance.LoggingLevel)
            {
                this.SettingsChanged(sender ,e);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Yes saves and lets the window close, No closes without saving, and Cancel sets
            // e.Cancel to keep the window open.
            if(settingsChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved changes, would you like to Save them?", "Warning unsaved settings", System.Windows.MessageBoxButton.YesNoCancel , System.Windows.MessageBoxImage.Warning);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if(result == MessageBoxResult.Yes)
                {
                    Save();
                }
            }
        }
    }
}
