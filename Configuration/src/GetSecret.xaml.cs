using System.Windows;

namespace Configuration
{
    /// <summary>
    /// Asks for the agent secret when Test Connection finds the secret box empty.
    /// </summary>
    public partial class GetSecret
    {
        public GetSecret()
        {
            InitializeComponent();
        }

        public string Secret
        {
            get
            {
                return txtSecret.Password;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
