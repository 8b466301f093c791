/*
 * Builds a dialog that fills its two text boxes from the running assembly's name and version, and
 * closes when OK is clicked.
 */
using System.Reflection;
using System.Windows;

namespace Configuration
{
    /// <summary>
    /// The program's name and its assembly version.
    /// </summary>
    public partial class About
    {
        public About()
        {
            InitializeComponent();
            // GetExecutingAssembly gives the assembly that holds this dialog's code.
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            txtName.Text = name.Name;
            txtVersion.Text = "Version " + name.Version;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
