/*
 * Dialog that edits one string: the caller sets Value, shows the window, then reads Updated and
 * Value.
 */
using System.Windows;

namespace Configuration
{
    public partial class StringEditor
    {
        public StringEditor()
        {
            InitializeComponent();
        }

        private string value;
        public string Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
                this.txtValue.Text = value;
            }
        }

        public bool Updated { get; private set; }

        void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            Updated = false;
            Close();
        }

        void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            // Writes the backing field directly rather than through the setter; Updated becomes
            // true on Save even when the text is unchanged.
            value = txtValue.Text;
            Updated = true;
            Close();
        }
    }
}
