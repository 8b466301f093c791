/*
 * Edits the single sign-on server, port and context held in a LoginSettings object passed in by
 * the caller. On load the boxes are filled from those settings or from defaults. OK copies the
 * boxes back only when they differ, and Cancel asks before discarding differences. Afterwards,
 * Updated tells the caller whether the object was changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Configuration
{
	/// <summary>
	/// Interaction logic for SSOForm.xaml
	/// </summary>
	public partial class SSOForm : Window
	{
		private readonly EvlaBex.LoginSettings settings;
		
		public bool Updated { get; private set; }

		public SSOForm(EvlaBex.LoginSettings settings)
		{
			this.settings = settings;
			InitializeComponent();
		}
		
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Empty stored values fall back to RennenoIP, "8443" and "sentry". These fallbacks
			// differ from the empty stored strings, so CheckChanged reports a change even if the
			// user edits nothing.
			this.txtServer.Text = String.IsNullOrEmpty(this.settings.RennenoSSOServer) ? this.settings.RennenoIP : this.settings.RennenoSSOServer;
			this.txtPort.Text = String.IsNullOrEmpty(this.settings.RennenoSSOPort) ? "8443": this.settings.RennenoSSOPort;
			this.txtContext.Text = String.IsNullOrEmpty(this.settings.RennenoSSOContext) ? "sentry" : this.settings.RennenoSSOContext;
			this.Updated = false;
		}
		
		private bool CheckChanged()
		{
			if (this.txtServer.Text != this.settings.RennenoSSOServer)
				return true;
			else if (this.txtPort.Text != this.settings.RennenoSSOPort)
				return true;
			else if (this.txtContext.Text != this.settings.RennenoSSOContext)
				return true;
			
			return false;
		}
		
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			if (this.CheckChanged() && MessageBox.Show("Settings have been changed: discard changes?", "Settings Changed",  MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
				return;
			
			this.Updated = false;
			this.Close();
		}
		
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			this.Updated = this.CheckChanged();
			if (this.Updated) {
				this.settings.RennenoSSOServer = this.txtServer.Text;
				this.settings.RennenoSSOPort = this.txtPort.Text;
				this.settings.RennenoSSOContext = this.txtContext.Text;
			}
			
			this.Close();
		}
	}
}
