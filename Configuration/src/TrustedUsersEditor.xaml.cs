/*
 * Edits the trusted-user list held by LoginSettings.Instance. The list box shows the users list
 * directly, so Add and Delete change that list and then refresh the view. SettingsChanged marks
 * the list dirty and enables Apply. OK and Apply push the list into the settings and save them.
 * Closing with unsaved changes offers to save, discard or stay open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Configuration
{
    public partial class TrustedUsersEditor
    {
        /// <summary>
        /// False while Load fills the controls, so SettingsChanged ignores calls made during
        /// loading.
        /// </summary>
        bool checkSettingsChanged;
        bool settingsChanged;
        List<string> users = new List<string>();

        public TrustedUsersEditor()
        {
            InitializeComponent();
            Load();                      
        }

        void Load() {
            checkSettingsChanged = false;

            users = EvlaBex.LoginSettings.Instance.TrustedUserList;
            lbUsers.ItemsSource = users;

            // An empty list returns early, leaving nothing selected.
            if (users.Count == 0)
            {
                checkSettingsChanged = true;
                return;
            }
            txtUserName.Text = "";
            lbUsers.SelectedItem = lbUsers.Items[0];

            checkSettingsChanged = true;
        }

        void UpdateSettings(EvlaBex.LoginSettings settings)
        {
            // A null list clears the stored users instead of setting them.
            if (users != null)
            {
                settings.SetTrustedUsers(users);
            }
            else
            {
                settings.ClearTrustedUsers();
            }
        }

        void Save()
        {
            var settings = EvlaBex.LoginSettings.Instance;
            UpdateSettings(settings);
            settings.Save();
            // Resetting the flag here means the closing prompt does not appear after OK or Apply.
            settingsChanged = false;
        }

        void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Save();
            Close();
        }

        void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void btnApply_Click(object sender, RoutedEventArgs e)
        {
            this.btnApply.IsEnabled = false;
            this.Save();
            this.btnApply.IsEnabled = false;
        }

        void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            string userName = txtUserName.Text;
            if (CheckIfUserIsValid(userName))
            {
                // Names are stored in lower case; for example, adding "Alice" stores "alice", and
                // a later "ALICE" is rejected by CheckIfUserIsValid.
                users.Add(userName.ToLower());
            }
            txtUserName.Text = "";
            lbUsers.Items.Refresh();
            SettingsChanged(sender, e);
        }

        void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selected = lbUsers.SelectedItem;
            // Removes whatever the list box reports as selected after each refresh, stopping only
            // once it reports no selection.
            while (selected != null)
            {
                users.Remove(selected.ToString());
                lbUsers.Items.Refresh();
                selected = lbUsers.SelectedItem;
            }
            SettingsChanged(sender, e);
        }

        void lbUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbUsers.SelectedItems.Count == 0)
            {
                btnDelete.IsEnabled = false;
                txtUserName.Text = "";
            } else
            {
                btnDelete.IsEnabled = true;
            }
        }

        void SettingsChanged(object sender, EventArgs e)
        {
            if (!checkSettingsChanged)
                return;

            settingsChanged = true;
            btnApply.IsEnabled = true;
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            if (settingsChanged)
            {
                var result = MessageBox.Show("There are unsaved changes, would you like to Save them?", "Warning unsaved settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                // Yes saves and lets the window close, No closes without saving, and Cancel sets
                // e.Cancel to keep it open. Any other result falls through and the window closes.
                switch (result)
                {
                    case MessageBoxResult.No:
                        return;
                    case MessageBoxResult.Yes:
                        Save();
                        return;
                    case MessageBoxResult.Cancel:
                        e.Cancel = true;
                        return;
                }
            }
        }

        bool CheckIfUserIsValid(string user)
        {
            // Empty input is rejected silently, while a duplicate shows a message. Both leave the
            // list unchanged, though btnAdd_Click still marks the settings as changed.
            if (string.IsNullOrEmpty(user))
            {
                return false;
            }

            if (users.Contains(user.ToLower()))
            {
                MessageBox.Show("User already exists");
                return false;
            }

            return true;
        }
    }
}
