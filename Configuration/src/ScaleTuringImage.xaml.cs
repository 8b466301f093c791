/*
 * Edits the size and placement of the TURing image stored in the shared
 * EvlaBex.LoginSettings.Instance. The size is either one scale used for both width and height or
 * separate width and height values; placement is a horizontal and a vertical position index, each
 * with a numeric offset. Load fills the controls with change tracking off, and later edits go
 * through SettingsChanged, which marks the window dirty and enables Apply. Save first validates
 * the visible size fields with CheckImageSize; on failure it restores them from the stored
 * settings and returns false, and then OK and the closing prompt keep the window open.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DataObject = System.Windows.DataObject;
using Keyboard = System.Windows.Input.Keyboard;

namespace Configuration
{
    /// <summary>
    /// Interaction logic for ScaleTuringImage.xaml
    /// </summary>
    public partial class ScaleTuringImage : Window
    {
        private bool checkSettingsChanged;
        private bool settingsChanged;
        public ScaleTuringImage()
        {
            InitializeComponent();
            // Checked and Unchecked share one handler, attached before Load, so a change Load
            // makes to the box also switches which size fields are visible.
            cbKeepAspectRatio.Checked += new RoutedEventHandler(this.cbKeepAspectRatio_Checked);
            cbKeepAspectRatio.Unchecked += new RoutedEventHandler(this.cbKeepAspectRatio_Checked);
            Load();
        }

        private void Load()
        {
            checkSettingsChanged = false;
            EvlaBex.LoginSettings settings = EvlaBex.LoginSettings.Instance;
            // Keep aspect ratio starts checked only when the stored height and width strings are
            // equal, e.g. "150" and "150"; the single scale field shows the height value.
            cbKeepAspectRatio.IsChecked = settings.TURingHeightScalePercent == settings.TURingWidthScalePercent;
            this.txtTURingScale.Text = settings.TURingHeightScalePercent;
            this.txtTURingHeight.Text = settings.TURingHeightScalePercent;
            this.txtTURingWidth.Text = settings.TURingWidthScalePercent;
            int positionX = settings.TURingPositionX;
            // Position indices outside 0 to 2, e.g. 5 or -1, fall back to 0.
            if (positionX < 0 || positionX > 2)
            {
                positionX = 0;
            }
            this.selPosX.SelectedIndex = positionX;
            this.txtOffsetX.Text = settings.TURingOffsetX.ToString();
            int positionY = settings.TURingPositionY;
            if (positionY < 0 || positionY > 2)
            {
                positionY = 0;
            }

            this.selPosY.SelectedIndex = positionY;
            this.txtOffsetY.Text = settings.TURingOffsetY.ToString();
            checkSettingsChanged = true;
        }

        private void cbKeepAspectRatio_Checked(object sender, RoutedEventArgs e)
        {
            if (cbKeepAspectRatio.IsChecked == true)
            {
                lTURingScale.Visibility = System.Windows.Visibility.Visible;
                txtTURingScale.Visibility = System.Windows.Visibility.Visible;
                lTURingWidth.Visibility = System.Windows.Visibility.Collapsed;
                lTURingHeight.Visibility = System.Windows.Visibility.Collapsed;
                txtTURingWidth.Visibility = System.Windows.Visibility.Collapsed;
                txtTURingHeight.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                lTURingScale.Visibility = System.Windows.Visibility.Collapsed;
                txtTURingScale.Visibility = System.Windows.Visibility.Collapsed;
                lTURingWidth.Visibility = System.Windows.Visibility.Visible;
                lTURingHeight.Visibility = System.Windows.Visibility.Visible;
                txtTURingWidth.Visibility = System.Windows.Visibility.Visible;
                txtTURingHeight.Visibility = System.Windows.Visibility.Visible;
            }
            // Toggling the box counts as a change only once tracking is on; during Load,
            // SettingsChanged returns early.
            SettingsChanged(sender, e);
        }

        private void numbersOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text is accepted only when every character is a digit, so a minus sign or a
            // decimal point is refused.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void numbersOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste goes through only when it carries string data made entirely of digits; any
            // other paste, including non-text data, is cancelled.
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String dataString = (String)e.DataObject.GetData(typeof(String));
                if (dataString == null || !Regex.IsMatch(dataString, "^[0-9]+$"))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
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

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Close runs only after a successful save, so a rejected size keeps the window open.
            if (!Save())
            {
                return;
            }
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            // Apply ends disabled whether or not Save succeeds, until the next edit enables it
            // again.
            btnApply.IsEnabled = false;
            Save();
            btnApply.IsEnabled = false;
        }

        protected bool Save()
        {
            EvlaBex.LoginSettings settings = EvlaBex.LoginSettings.Instance;
            // On a failed check the size fields revert to the stored values, so the rejected entry
            // is discarded.
            if (!CheckImageSize())
            {
                txtTURingScale.Text = settings.TURingHeightScalePercent;
                txtTURingHeight.Text = settings.TURingHeightScalePercent;
                txtTURingWidth.Text = settings.TURingWidthScalePercent;
                return false;
            }
            // In keep-ratio mode the one scale value is written to both width and height, which
            // makes Load check the box again next time.
            if (cbKeepAspectRatio.IsChecked == true)
            {
                settings.TURingWidthScalePercent = txtTURingScale.Text;
                settings.TURingHeightScalePercent = txtTURingScale.Text;
            }
            else
            {
                settings.TURingWidthScalePercent = txtTURingWidth.Text;
                settings.TURingHeightScalePercent = txtTURingHeight.Text;
            }

            // Position indices are stored as selected, but an offset is stored only when its text
            // parses as an int; otherwise, e.g. for empty text, the previous offset is kept.
            settings.TURingPositionX = this.selPosX.SelectedIndex;
            int posX;
            if (int.TryParse(txtOffsetX.Text, out posX))
            {
                settings.TURingOffsetX = posX;
            }
            settings.TURingPositionY = this.selPosY.SelectedIndex;
            if (int.TryParse(txtOffsetY.Text, out posX))
            {
                settings.TURingOffsetY = posX;
            }
            settings.Save();
            settingsChanged = false;
            return true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (settingsChanged)
            {
                // After Yes, a failed save cancels the close so the reverted fields stay visible;
                // No closes without saving, and Cancel keeps the window open.
                MessageBoxResult result = MessageBox.Show("There are unsaved changes, would you like to Save them?", "Warning unsaved settings", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Warning);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (result == MessageBoxResult.Yes)
                {
                    if (!Save())
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
        }

        private bool CheckImageSize()
        {
            // Only the fields on screen are checked: the one scale value in keep-ratio mode,
            // otherwise both width and height.
            if (cbKeepAspectRatio.IsChecked == true)
            {
                int result;
                if(int.TryParse(txtTURingScale.Text, out result ))
                {
                    // Valid sizes run from 25 to 400 inclusive, e.g. 25 and 400 pass while 24
                    // fails.
                    if(result < 25 || result > 400)
                    {
                        MessageBox.Show("The TURing size must be between 25 and 400", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return false;
                    }
                    return true;
                }
                else
                {
                    // Text that does not parse as an int, such as an empty field, gets a separate
                    // error message.
                    MessageBox.Show("An error occured, unable to Save.\nPlease check the entered value", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }
            }
            int width;
            int height;
            if (int.TryParse(txtTURingWidth.Text, out width) && int.TryParse(txtTURingHeight.Text, out height))
            {
                // Either dimension out of range fails the check, e.g. width 100 with height 500.
                if (width < 25 || width > 400 ||height <25 ||height > 400)
                {
                    MessageBox.Show("The TURing size must be between 25 and 400", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return false;
                }
                return true;
            }
            MessageBox.Show("An error occured, unable to Save.\nPlease check the entered value", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }
}
