/*
 * Password prompt that guards the trusted-users editor. The entered password is MD5-hashed to
 * lowercase hex and compared, ignoring case, with the hash stored in LoginSettings. On a match
 * this window hides and opens TrustedUsersEditor as a modal child. The Enter key and the OK button
 * take the same path.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Security.Cryptography;
using System.Text;

namespace Configuration
{
    public partial class SuperUserCredential
    {
        public SuperUserCredential()
        {
            InitializeComponent();
        }

        public bool CheckSuperUser()
        {
            return !string.IsNullOrEmpty(EvlaBex.LoginSettings.Instance.SuperUserPassword);        
        }

        void OnKeyDownHandler(object sender, EventArgs e)
        {
            // EventArgs.ToString returns the runtime type's full name by default, so this matches
            // only an exact KeyEventArgs before casting it and testing for Return.
            if(e.ToString().Equals("System.Windows.Input.KeyEventArgs") && ((KeyEventArgs) e).Key == Key.Return)
            {
                CallTrustedUsersEditor();
            }
        }

        void BtnOkClick(object sender, RoutedEventArgs e)
        {
            CallTrustedUsersEditor();
        }

        void CallTrustedUsersEditor()
        {
             if(!string.IsNullOrEmpty(txtPassword.Password))
            {
                var hash = GetMd5Hash(txtPassword.Password);

                var settings = EvlaBex.LoginSettings.Instance;            
                if(settings.SuperUserPassword != null && !"".Equals(settings.SuperUserPassword))
                {
                    if (VerifyMd5Hash(hash, settings.SuperUserPassword))
                    {     
                        // Hidden rather than closed, so it can stay the editor's Owner while that
                        // dialog is shown.
                        this.Hide();      
                        TrustedUsersEditor trustedUserEditor = new TrustedUsersEditor();
                        trustedUserEditor.Owner = this;        
                        trustedUserEditor.ShowDialog();      
                    } else
                    {
                        MessageBox.Show("Password not match.");
                    }
                } else
                {
                    MessageBox.Show("Password not found.");
                }                
            } else
            {
                MessageBox.Show("Password required.");
            }
        }

        /// <summary>
        /// UTF-8 bytes are hashed and each of the 16 result bytes becomes two lowercase hex digits,
        /// giving a 32-character string.
        /// </summary>
        static string GetMd5Hash(string input)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                StringBuilder sBuilder = new StringBuilder();

                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
                foreach (byte b in data)
                {
                    sBuilder.Append(b.ToString("x2"));
                }

                return sBuilder.ToString();
            }
        }
        
        static bool VerifyMd5Hash(string hashOfInput, string hashOriginal)
        {
            // Ignoring case lets a stored hash written in uppercase hex match the lowercase output
            // of GetMd5Hash.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            if (0 == comparer.Compare(hashOfInput, hashOriginal))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Cancel also only hides the window.
        /// </summary>
        void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }    
    }
}
