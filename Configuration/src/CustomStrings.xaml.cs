/*
 * Edits two folder paths held by the shared LoginSettings instance. The constructor copies them
 * into text boxes, OK writes both boxes back and saves, and Cancel closes without writing
 * anything.
 */
using System.Windows;

namespace Configuration
{
    /// <summary>
    /// The offline strings' resources: the folders of their fonts and backgrounds.
    /// </summary>
    public partial class CustomStrings
    {
        public CustomStrings()
        {
            InitializeComponent();
            EvlaBex.LoginSettings settings = EvlaBex.LoginSettings.Instance;
            txtFontsFolder.Text = settings.FontsFolder;
            txtBackgroundsFolder.Text = settings.BackgroundsFolder;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            EvlaBex.LoginSettings settings = EvlaBex.LoginSettings.Instance;
            settings.FontsFolder = txtFontsFolder.Text;
            settings.BackgroundsFolder = txtBackgroundsFolder.Text;
            // Save runs only after both fields are set, so one save stores both paths.
            settings.Save();
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
