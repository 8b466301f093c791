/*
 * Asks for a user name and password and starts BioEnrol.exe from this assembly's folder under
 * those credentials. The constructor prefills the name from a WMI query, and both the OK button
 * and the Return key lead to callBioEnroll, which hides the window once the process has started.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Configuration
{
    public partial class PasswordBioEnroll
    {
        public PasswordBioEnroll()
        {
            InitializeComponent();
            // determine the username of the current user
            string un = "";
            // UserName is read from each matching row, so the last row wins; concatenating with ""
            // turns a missing value into an empty string.
            using (ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem where Status = 'OK' "))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject queryObj in results)
                {
                    un = "" + queryObj["UserName"];
                    queryObj.Dispose();
                }
            }

            txtUsername.Text = un;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void OnKeyDownHandler(object sender, EventArgs e)
        {
            // EventArgs.ToString gives the runtime type name here, so only key events reach the
            // cast below.
            if (e.ToString().Equals("System.Windows.Input.KeyEventArgs"))
            {
                if (((KeyEventArgs) e).Key == Key.Return)
                {
                    callBioEnroll();
                }
            }

        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            callBioEnroll();
        }

        private void callBioEnroll()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.Verb = "runas";
                string username = txtUsername.Text;
                // A name like DOMAIN\name splits into domain and user, and a name without a
                // backslash is passed as the user alone; parts after a second backslash are
                // ignored.
                string[] s = username.Split('\\');
                if (s.Length == 1)
                {
                    startInfo.UserName = username;
                }
                else
                {
                    startInfo.Domain = s[0];
                    startInfo.UserName = s[1];
                }

                startInfo.PasswordInClearText = txtPassword.Password;
                string pathEnroll = Assembly.GetExecutingAssembly().Location;
                // Keeps the path up to and including the last backslash and appends the program
                // name, so BioEnrol.exe must sit beside this assembly.
                pathEnroll = pathEnroll.Substring(0, pathEnroll.LastIndexOf('\\') + 1) + "BioEnrol.exe";
                startInfo.FileName = pathEnroll;
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                Hide();
            }
            catch (Exception ex)
            {
                // Any exception from building or starting the process is shown as a message, and
                // the window stays open because Hide is skipped.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
