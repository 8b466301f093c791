/*
 * Edits the shared EvlaBex.LoginSettings instance through a WPF window: Load copies each stored
 * value into a control, and Save converts the controls back into stored keys and values and
 * persists them. Window_Loaded attaches the combo handlers, takes the singleton and calls Load.
 * While Load fills the controls, checkSettingsChanged is false, so the change handlers it triggers
 * do not mark the form dirty. After that, every handler routes through SettingsChanged, which sets
 * settingsChanged and enables Apply; Window_Closing reads that flag to offer a save.
 * TestConnection posts a probe request built from the current unsaved field values.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;

namespace Configuration
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// DirectAccessService looks up the service by this exact name. Whether the service exists
		/// decides if the Direct Access tab is shown and if Save writes or controls those settings.
		/// </summary>
		private const string DA_SERVICE_NAME = "AuthControlDirectAccess";

		/// <summary>
		/// Assigned in Window_Loaded, so Load and Save can only run after that. Load reads from it,
		/// Save writes to it and then calls its Save, and several dialogs write to it directly.
		/// </summary>
		private EvlaBex.LoginSettings settings;

		/// <summary>
		/// Load fills the authentication combo from these labels. The switch statements in Load and
		/// Save match these exact strings to stored keys, so renaming a label means changing both
		/// switches.
		/// </summary>
		private string[] credentialTypes = { "PINpad", "TURing", "On Demand", "Push", "Other Two Factor", "Biometric", "None" };
		/// <summary>
		/// Order is significant: Load and Save treat index 1 as AllowOneUnknownUserOffline and
		/// index 2 as AllowUnknownUsersOffline.
		/// </summary>
		private string[] offlineOptions = { "None", "If Credentials Not Available", "Any" };

		/// <summary>
		/// False while Load is filling controls, and set back to true at Load's end.
		/// SettingsChanged and several handlers return early while it is false.
		/// </summary>
		private bool checkSettingsChanged;
		/// <summary>
		/// Dirty flag set by SettingsChanged and cleared by Save; Window_Closing prompts only when
		/// it is set.
		/// </summary>
		private bool settingsChanged;
		/// <summary>
		/// Becomes true only after the first Load in Window_Loaded, so DirectAccessRequirements
		/// ignores selection events raised while the window is still starting.
		/// </summary>
		private bool configurationComplete;
		private bool isOldOs;

		/// <summary>
		/// Working copy of the protocol flags. Load reads it from settings,
		/// tLSVersionChanged_Checked rebuilds it from the checkboxes, TestConnection uses it and
		/// Save writes it back. The test therefore uses unsaved checkbox choices.
		/// </summary>
		private EvlaBex.LoginSettings.SecureProtocol protocol;

		public MainWindow()
		{
			configurationComplete = false;
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Reset here too, because Window_Loaded sets it true only after Load finishes; until
			// then DirectAccessRequirements does nothing.
			configurationComplete = false;

			// For this main form we need to add the events after all the combo boxes have been populated with their values
			cbAuthenticationMethod.SelectionChanged += cbAuthenticationMethod_SelectionChanged;
			cbAuthenticationMethod.DropDownClosed += cbAuthenticationMethod_DropDownClosed;

			drpSentryVersion.SelectionChanged += SettingsChanged;
			drpSentryVersion.DropDownClosed += SettingsChanged;

			cbBiometricRead.SelectionChanged += cbBiometricRead_SelectionChanged;
			cbBiometricRead.DropDownClosed += cbBiometricRead_DropDownClosed;

			settings = EvlaBex.LoginSettings.Instance;

			Load();
			// Starts the window clean, so closing without any edits shows no save prompt.
			settingsChanged = false;
			configurationComplete = true;
		}

		private void Load()
		{
			checkSettingsChanged = false;

			// set-up the os specific components
			var version = Environment.OSVersion.Version;
			// Only Windows version 6.0 and 6.1 count as old; for example 6.1 gives true, while 6.2
			// and 10.0 give false.
			isOldOs = (version.Major == 6 && (version.Minor < 2));
			if (isOldOs)
			{
				// On an old OS, TLS 1.1 and 1.2 cannot be chosen. tLSVersionChanged_Checked also
				// skips those bits there.
				lTLS12.IsEnabled = false;
				cbTLS12.IsEnabled = false;
				lTLS11.IsEnabled = false;
				cbTLS11.IsEnabled = false;

				foreach (var item in cbAuthenticationMethod.Items)
				{
					ComboBoxItem cbi = item as ComboBoxItem;
					if (cbi != null && cbi.Content.ToString().ToLower() == "pinpad")
					{
						cbi.IsEnabled = false;
					}
				}
			}

			// Tab #1 - Web Server Details
			txtRennenoIP.Text = settings.RennenoIP;
			txtRennenoPort.Text = settings.RennenoPort;
			txtRennenoContext.Text = settings.RennenoContext;
			txtRennenoSecret.Password = settings.RennenoSecret;
			chkUseSSO.IsChecked = settings.UseSSO;
			cbRennenoSSL.IsChecked = settings.RennenoSSL;
			cbRennenoAcceptSelfSignedCerts.IsChecked = settings.RennenoAllowSelfCert;
			// Any stored version below VERSION_413 selects index 0. Save writes VERSION_410 for
			// every index except 1, so a stored value between the two becomes VERSION_410 on the
			// next save.
			drpSentryVersion.SelectedIndex = (settings.SentryVersion < EvlaBex.LoginSettings.VERSION_413) ? 0 : 1;
			txtHttpTimeout.Text = settings.HttpTimeout.ToString();
			txtOneTouchTimeout.Text = settings.OneTouchTimeout;

			// Cleared before refilling so a second Load (after an import) does not add the labels
			// twice.
			cbAuthenticationMethod.Items.Clear();

			foreach (string itemLabel in credentialTypes)
			{
				cbAuthenticationMethod.Items.Add(itemLabel);
			}

			// Selected Credentials
			string selectedCredentials = settings.SelectedCredential;
			// Turns the stored key into a label. An unknown or empty key shows "None". On an old
			// OS "pinpad" also shows "None", and Save then stores "none".
			switch (selectedCredentials)
			{
				case "pinpad":
					cbAuthenticationMethod.Text = isOldOs ? "None" : "PINpad";
					break;

				case "turing":
					cbAuthenticationMethod.Text = "TURing";
					break;

				case "smsondemand":
					cbAuthenticationMethod.Text = "On Demand";
					break;

				case "requestless":
					cbAuthenticationMethod.Text = "Other Two Factor";
					break;

				case "push":
					cbAuthenticationMethod.Text = "Push";
					break;

				case "biometric":
					cbAuthenticationMethod.Text = "Biometric";
					break;

				default:
					cbAuthenticationMethod.Text = "None";
					break;
			}

			// Menu Items
			SCTextMenuItem.IsChecked = settings.UseSCText;
			SentryCheckerMenuItem.IsChecked = settings.UseSentryChecker;


			// Biometric Read Method
			string biometricRead = settings.BiometricRead;
			// Same pattern as the credentials: "native" is replaced by "None" on an old OS, and
			// unknown values show "None".
			switch (biometricRead)
			{
				case "native":
					cbBiometricRead.Text = isOldOs ? "None" : "Native";
					break;

				case "nitgen":
					cbBiometricRead.Text = "NitGen";
					break;

				case "palmsecure":
					cbBiometricRead.Text = "PalmSecure";
					break;

				default:
					cbBiometricRead.Text = "None";
					break;
			}

			// Update the visibility of the enrolment button
			btnNewEnroll.Visibility = "Native".Equals(cbBiometricRead.Text) ? Visibility.Visible : Visibility.Hidden;

			// Secure protocols
			protocol = (EvlaBex.LoginSettings.SecureProtocol)settings.SecurityProtocol;
			cbSSL3.IsChecked = (protocol & EvlaBex.LoginSettings.SecureProtocol.SSL3) != 0;
			cbTLS10.IsChecked = (protocol & EvlaBex.LoginSettings.SecureProtocol.TLS1) != 0;
			cbTLS11.IsChecked = !isOldOs && ((protocol & EvlaBex.LoginSettings.SecureProtocol.TLS11) != 0);
			cbTLS12.IsChecked = !isOldOs && ((protocol & EvlaBex.LoginSettings.SecureProtocol.TLS12) != 0);

			cbTestMode.IsChecked = settings.TestMode;
			cbIgnoreDomainPrefix.IsChecked = settings.IgnoreDomainPrefix;
			cbIgnoreDomainSuffix.IsChecked = settings.IgnoreDomainSuffix;
			cbAllowUnknownUsersOnline.IsChecked = settings.AllowUnknownUsersOnline;

			cbAllowUnknownUsersOffline.Items.Clear();
			foreach (string itemLabel in offlineOptions)
			{
				cbAllowUnknownUsersOffline.Items.Add(itemLabel);
			}

			// If both flags are stored, the single-user option wins. Save derives both flags from
			// the index, so at most one of them is saved as true.
			if (settings.AllowOneUnknownUserOffline)
			{
				cbAllowUnknownUsersOffline.SelectedIndex = 1;
			}
			else if (settings.AllowUnknownUsersOffline)
			{
				cbAllowUnknownUsersOffline.SelectedIndex = 2;
			}
			else
			{
				cbAllowUnknownUsersOffline.SelectedIndex = 0;
			}

			cbRequireForUnlockScreen.IsChecked = settings.RequireForLockScreen;
			cbChangePin.IsChecked = settings.EnableChangePin;
			cbRemoteOnly.IsChecked = settings.RemoteOnly;
			cbShowOtcInOtherUser.IsChecked = settings.ShowOtcInOtherUser;
			cbPasswordCaching.IsChecked = settings.PasswordCaching;
			cbSkipForLogin.IsChecked = settings.SkipOnLogin;
			cbSkipForLock.IsChecked = settings.SkipOnLock;

			// Grace Period
			int validityPeriod = settings.LoginValidityMinutes;
			if (validityPeriod == 0)
			{
				cbGracePeriodUnits.SelectedIndex = 0;
			}
			else if (validityPeriod % 60 == 0)
			{
				validityPeriod = validityPeriod / 60;
				if (validityPeriod % 24 == 0)
				{
					validityPeriod = validityPeriod / 24;
					cbGracePeriodUnits.SelectedIndex = 2;
				}
				else
				{
					cbGracePeriodUnits.SelectedIndex = 1;
				}
			}
			else
			{
				cbGracePeriodUnits.SelectedIndex = 0;
			}

			txtGracePeriod.Text = validityPeriod.ToString();

			txtLockDelay.Text = settings.ScreenSaverDelay.ToString();

			// which handler should we use ?
			if (!settings.AllowOfflineAuthentication)
			{
				cbAllowOffline.SelectedIndex = 0;
			}
			else
			{
				cbAllowOffline.SelectedIndex = settings.PreferOfflineAuthentication ? 2 : 1;
			}

			cbAllowDefault.IsChecked = settings.AllowDefaultAuthentication;
			cbBiometricIdentification.IsChecked = settings.BiometricIdentification;

			cbCheckNetworkChanged.IsChecked = settings.CheckNetworkChanged;
			// need to start the taskbar -- check network depends on it
			if (settings.CheckNetworkChanged)
			{
				cbRunTaskbar.IsChecked = true;
				cbRunTaskbar.IsEnabled = false;
			}
			else
			{
				cbRunTaskbar.IsEnabled = true;
				cbRunTaskbar.IsChecked = settings.RunTaskbar;
			}

			// Tab #4 - Direct Access
			var serviceInstalled = IsDirectAccessServiceInstalled;
			tabDA.Visibility = serviceInstalled ? Visibility.Visible : Visibility.Collapsed;
			if (serviceInstalled)
			{
				// Only three keys have labels. Any other stored value leaves the combo text as it
				// was.
				switch (settings.DirectAccessCredential)
				{
					case "requestless": cbDirectAccessAuthenticationMethod.Text = "Other Two Factor"; break;
					case "smsondemand": cbDirectAccessAuthenticationMethod.Text = "On Demand"; break;
					case "push": cbDirectAccessAuthenticationMethod.Text = "Push"; break;
				}

				var daMode = settings.DirectAccess;
                switch (daMode)
                {
                    case EvlaBex.LoginSettings.DirectAccessMode.Never:
                        cbAlwaysUseDA.SelectedIndex = 0;
                        // Called with null arguments. Both methods end in SetDirectAccessDelay,
                        // whose SettingsChanged call returns early because change tracking is
                        // still off.
                        DisableDirectAccess(null, null);
                        break;
                    case EvlaBex.LoginSettings.DirectAccessMode.Always:
                        cbAlwaysUseDA.SelectedIndex = 1;
                        EnableDirectAccess(null, null);
                        break;
                    case EvlaBex.LoginSettings.DirectAccessMode.AtInterval:
                        cbAlwaysUseDA.SelectedIndex = 2;
                        EnableDirectAccess(null, null);
                        // Same minute-to-unit reduction as the grace period, but 0 has no special
                        // case: 0 % 60 and 0 % 24 are both 0, so an interval of 0 shows as 0 days.
                        // 1440 shows as 1 day, and 90 as 90 minutes.
                        int daInterval = settings.DirectAccessInterval;
                        if (daInterval % 60 == 0)
                        {
                            daInterval /= 60;
                            if (daInterval % 24 == 0)
                            {
                                daInterval /= 24;
                                cbDADelayUnits.SelectedIndex = 2;
                            }
                            else
                            {
                                cbDADelayUnits.SelectedIndex = 1;
                            }
                        }
                        else
                        {
                            cbDADelayUnits.SelectedIndex = 0;
                        }
                        txtDADelayTime.Text = daInterval.ToString();
                        break;
                }
				txtNLS.Text = settings.DirectAccessNetworkLocationServer;
				txtDADomainName.Text = settings.DirectAccessDomainName;
				txtInternetUrl.Text = settings.DirectAccessInternetUrl;
			}

			// See if the there's a domain name stored
			if (string.IsNullOrEmpty(settings.DefaultDomain))
			{
				// Writes straight into the settings object rather than into a control, so Save
				// persists the user's domain even if nothing else changed.
				settings.DefaultDomain = Environment.UserDomainName;
			}

			// Update the display
			if (!string.IsNullOrEmpty(settings.DefaultDomain))
			{
				DefaultDomainMenuItem.Header = "_Domain (" + settings.DefaultDomain + ")";
			}

			// From here on, control changes mark the window dirty.
			checkSettingsChanged = true;
		}

		/// <summary>
		/// Each read enumerates every installed service.
		/// </summary>
		private static bool IsDirectAccessServiceInstalled
		{
			get { return DirectAccessService != null; }
		}

		private static ServiceController DirectAccessService
		{
			get
			{
				// FirstOrDefault gives null when no service matches. The name comparison with ==
				// is exact and case-sensitive.
				return (from service in ServiceController.GetServices()
						where service.ServiceName == DA_SERVICE_NAME
						select service).FirstOrDefault();
			}
		}

		private void btnOK_Click(Object sender, RoutedEventArgs e)
		{
			// Save clears settingsChanged first, so the Close that follows does not prompt.
			Save();
			Close();
		}

		private void btnCancel_Click(Object sender, RoutedEventArgs e)
		{
			// Close raises Window_Closing, so pending edits still get the save prompt even after
			// Cancel.
			Close();
		}

		private void btnApply_Click(Object sender, RoutedEventArgs e)
		{
			// Apply disables itself; the next SettingsChanged call enables it again.
			btnApply.IsEnabled = false;
			Save();
		}

		private void txtOneTouchTimeout_PreviewTextInput(Object sender, TextCompositionEventArgs e)
		{
			// Check  that the user is adding a digit
			Regex numberCheck = new Regex("^[0-9]+$");
			// Each piece of typed text must be all digits, so minus signs, spaces and separators
			// are rejected.
			e.Handled = !numberCheck.IsMatch(e.Text);
		}

		private void txtOneTouchTimeout_Pasting(Object sender, DataObjectPastingEventArgs e)
		{
			// A paste goes through only if it carries string data made entirely of digits.
			// Non-text data and an empty string, which fails the "+" pattern, are cancelled.
			if (e.DataObject.GetDataPresent(typeof(String)))
			{
				// Check  that the user is adding a number
				Regex numberCheck = new Regex("^[0-9]+$");
				var text = (String)e.DataObject.GetData(typeof(String));
				if (text == null || !numberCheck.IsMatch(text))
				{
					e.CancelCommand();
				}
			}
			else
			{
				e.CancelCommand();
			}
		}

		private void SettingsChanged(Object sender, EventArgs e)
		{
			// Returns early while Load is populating controls.
			if (!checkSettingsChanged)
			{
				return;
			}

			settingsChanged = true;
			btnApply.IsEnabled = true;
		}

		private void CheckNetworkChanged(Object sender, EventArgs e)
		{
			if (!checkSettingsChanged)
			{
				return;
			}

			// Checking the box forces the taskbar option on and locks it, as Load does. Unchecking
			// unlocks the taskbar box but leaves it checked.
			if (cbCheckNetworkChanged.IsChecked.HasValue && cbCheckNetworkChanged.IsChecked.Value)
			{
				cbRunTaskbar.IsChecked = true;
				cbRunTaskbar.IsEnabled = false;
			}
			else
			{
				cbRunTaskbar.IsEnabled = true;
			}
			SettingsChanged(sender, e);
		}

		private void btnTestConnection_Click(Object sender, RoutedEventArgs e)
		{
			// check there is a secret, so we can test the connection
			if (String.IsNullOrEmpty(txtRennenoSecret.Password))
			{
				GetSecret testDialog = new GetSecret();

				bool? result = testDialog.ShowDialog();
				if (result == true)
				{
					txtRennenoSecret.Password = testDialog.Secret;
				}
				else
				{
					return;
				}
			}

			try
			{
				this.TestConnection();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
				MessageBox.Show("There was an error while testing the connection.\nplease make sure the settings you have entered are correct and there is nothing blocking the connection to Sentry.\n" + ex.Message, "Sentry connection Test");
			}
		}

		private void TestConnection()
		{
			var sb = new StringBuilder();
			sb.Append(cbRennenoSSL.IsChecked.Value ? "https://" : "http://");
			sb.Append(txtRennenoIP.Text);
			sb.Append(":");
			sb.Append(txtRennenoPort.Text);
			sb.Append("/");
			sb.Append(txtRennenoContext.Text);
			sb.Append("/AgentXML");

			string result;

			try
			{

				// Check if a very basic authentication works (note: this does not check the logon agent is valid)
				if (cbRennenoAcceptSelfSignedCerts.IsChecked.Value)
				{
					// ServicePointManager's callback is process-wide, so the chosen validator
					// stays in force for later requests from this process until it is replaced.
					ServicePointManager.ServerCertificateValidationCallback = SelfSignedCertificateValidator;
				}
				else
				{
					ServicePointManager.ServerCertificateValidationCallback = StrictCertificateValidator;
				}

				// SystemDefault is zero, so OR-ing gives exactly the selected protocols. If no bit
				// is set, the value stays SystemDefault and the OS chooses.
				SecurityProtocolType spt = SecurityProtocolType.SystemDefault;
				if ((protocol & EvlaBex.LoginSettings.SecureProtocol.SSL3) > 0)
				{
					spt = spt | SecurityProtocolType.Ssl3;
				}
				if ((protocol & EvlaBex.LoginSettings.SecureProtocol.TLS1) > 0)
				{
					spt = spt | SecurityProtocolType.Tls;
				}
				if ((protocol & EvlaBex.LoginSettings.SecureProtocol.TLS11) > 0)
				{
					spt = spt | SecurityProtocolType.Tls11;
				}
				if ((protocol & EvlaBex.LoginSettings.SecureProtocol.TLS12) > 0)
				{
					spt = spt | SecurityProtocolType.Tls12;
				}

				ServicePointManager.SecurityProtocol = spt;

				var request = (HttpWebRequest)WebRequest.Create(sb.ToString());
				request.Method = "POST";

				int timeout;
				if (int.TryParse(txtHttpTimeout.Text, out timeout))
				{
					// A text that cannot be parsed leaves the request's default timeout. For
					// example, "30" becomes 30000 ms.
					request.Timeout = timeout * 1000;		// convert from seconds to ms
				}

				// Disposing the writer closes the request stream, which must happen before
				// GetResponse. SecurityElement.Escape keeps characters such as '<' or '&' in the
				// secret from breaking the XML.
				using (var writer = new StreamWriter(request.GetRequestStream()))
				{
					// Note this secret is not actually used
					writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
					writer.Write("<SASRequest><Action>exists</Action><Username>dummy</Username><Secret>");
					writer.Write(SecurityElement.Escape(txtRennenoSecret.Password));
					writer.Write("</Secret></SASRequest>");
				}

				using (var resp = (HttpWebResponse)request.GetResponse())
				if (resp.StatusCode == HttpStatusCode.OK)
				{
					var respStream = resp.GetResponseStream();
					if (respStream == null)
					{
						result = "Sentry connection response was empty";
					}
					else
					{
						using (var sr = new StreamReader(respStream))
						{
							// read the string
							var str = sr.ReadToEnd();

							// Valid, but will be an error because we used a junk secret
							try
							{
								// Parsing decides the message. If there is no Error element, or it
								// is empty, the settings are reported correct.
								// AGENT_ERROR_UNAUTHORIZED gets its own message, and any other
								// error text is echoed. Malformed XML or a missing root element
								// gives "invalid response".
								var doc = new XmlDocument();
								doc.LoadXml(str);
								var rootNode = doc.DocumentElement;
								if (rootNode == null)
								{
									throw new XmlException("Empty document");
								}

								var errorNode = rootNode["Error"];
								if (errorNode != null)
								{
									var error = errorNode.InnerText;
									if (!"".Equals(error))
									{
										if ("AGENT_ERROR_UNAUTHORIZED".Equals(error))
										{
											result = "Either the Sentry agent has not been defined, or the secret is wrong";
										}
										else
										{
											// Some other error, show it, as this may help with diagnosing problems
											result = "The following error was received from Sentry: \"" + error + "\"";
										}
									}
									else
									{
										result = "Sentry Connection settings are correct";
									}
								}
								else
								{
									result = "Sentry Connection settings are correct";
								}
							}
							catch (XmlException)
							{
								result = "The Sentry server returned an invalid response";
							}
						}
					}
				}
				else
				{
					// Reports non-OK statuses that GetResponse returned without throwing.
					switch (resp.StatusCode)
					{
						case HttpStatusCode.NotFound:
							result = "The context \"" + txtRennenoContext.Text + "\" cannot be found";
							break;

						default:
							result = "The request returned an error status: \"" + resp.StatusCode + ": " + resp.StatusDescription + "\"";
							break;
					}
				}
			}
			catch (WebException we)
			{
				// Response is null for failures with no HTTP reply, such as timeouts or DNS
				// errors, which is why both the cast and Close are null-tolerant. Closing the
				// response releases the connection.
				var errorResp = we.Response as HttpWebResponse;
				switch (we.Status)
				{
					case WebExceptionStatus.Timeout:
						result = "Unable to contact the Sentry server";
						break;
					case WebExceptionStatus.NameResolutionFailure:
						result = "Unable to identify the server \"" + txtRennenoIP.Text + "\"";
						break;
					case WebExceptionStatus.TrustFailure:
						result = "The server certificate is not valid, and you have not checked the option to accept self-signed certificates";
						break;
					// GetResponse throws for non-success statuses, so they arrive here as
					// ProtocolError; a 404 is reported as a missing context.
					case WebExceptionStatus.ProtocolError when errorResp?.StatusCode == HttpStatusCode.NotFound:
						result = "The context \"" + txtRennenoContext.Text + "\" cannot be found";
						break;
					case WebExceptionStatus.ProtocolError when errorResp != null:
						result = "The request returned an error status: \"" + errorResp.StatusCode + ": " + errorResp.StatusDescription + "\"";
						break;
					default:
						result = "An error occurred connecting to the Sentry server";
						break;
				}
				we.Response?.Close();
			}
			catch (UriFormatException)
			{
				result = "The URL \"" + sb + "\" is not valid";
			}
			catch (Exception ex)
			{
				// Concatenating the exception includes its full ToString text, type and stack
				// trace included.
				result = "An unexpected error occurred: " + ex;
			}
			// Every outcome inside the try sets result, so exactly one summary box appears.
			MessageBox.Show(result, "Sentry connection Test");
		}

		private bool SelfSignedCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if (sslPolicyErrors == SslPolicyErrors.None)
			{
				return true;
			}

			// Only an untrusted root (self-signed) is tolerated; name mismatches and other chain errors are rejected
			if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors || chain == null)
			{
				return false;
			}

			// Every chain status must be NoError or UntrustedRoot. An expired self-signed
			// certificate also reports NotTimeValid and is rejected. An empty ChainStatus array
			// satisfies All and is accepted.
			return chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.NoError || s.Status == X509ChainStatusFlags.UntrustedRoot);
		}

		private bool StrictCertificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Any policy error, including a self-signed root, fails validation.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		// AuthenticateMethodChanged
		private void cbAuthenticationMethod_SelectionChanged(Object sender, SelectionChangedEventArgs e)
		{
			// Both handlers repeat the same two steps, so a drop-down selection runs them twice.
			// The second run sets the same values again.
			AuthenticationMethodChanged(cbAuthenticationMethod.Text);
			SettingsChanged(sender, e);
		}

		private void cbAuthenticationMethod_DropDownClosed(Object sender, EventArgs e)
		{
			AuthenticationMethodChanged(cbAuthenticationMethod.Text);
			SettingsChanged(sender, e);
		}

		private void AuthenticationMethodChanged(string method)
		{
			// Push and None allow no offline use: offline is forced to index 0 and unknown offline
			// users to "None", then the offline combo is locked. Any other method only unlocks it
			// and keeps the current choices.
			if (method.Equals("Push") || method.Equals("None"))
			{
				if (cbAllowOffline.SelectedIndex > 0)
				{
					cbAllowOffline.SelectedIndex = 0;
				}
				if (cbAllowUnknownUsersOffline.SelectedIndex != 0)
				{
					cbAllowUnknownUsersOffline.SelectedIndex = 0;
				}
				cbAllowOffline.IsEnabled = false;
			}
			else
			{
				cbAllowOffline.IsEnabled = true;
			}
		}

		private void cbAllowOfflineAuthenticationChanged(Object sender, RoutedEventArgs e)
		{
			// Preferring offline (index 2) is not allowed together with password caching, so it
			// drops to 1. PasswordCachingChanged keeps the same rule from the other side. The
			// unknown-users-offline combo is usable only while offline is allowed.
			if (cbAllowOffline.SelectedIndex == 2 && cbPasswordCaching.IsChecked.Value)
			{
				cbAllowOffline.SelectedIndex = 1;
			}

			if (cbAllowOffline.SelectedIndex > 0)
			{
				cbAllowUnknownUsersOffline.IsEnabled = true;
			}
			else
			{
				cbAllowUnknownUsersOffline.SelectedIndex = 0;
				cbAllowUnknownUsersOffline.IsEnabled = false;
			}

			SettingsChanged(sender, e);
		}

		private void cbRennenoSSL_Checked(Object sender, RoutedEventArgs e)
		{
			// Turning SSL off also clears the self-signed option and disables it and the protocol
			// group. Because Save copies that checkbox, the self-signed option is stored as false.
			if (cbRennenoSSL.IsChecked.HasValue && cbRennenoSSL.IsChecked.Value)
			{
				cbRennenoAcceptSelfSignedCerts.IsEnabled = true;
				gbSecurityProtocol.IsEnabled = true;
			}
			else
			{
				cbRennenoAcceptSelfSignedCerts.IsChecked = false;
				cbRennenoAcceptSelfSignedCerts.IsEnabled = false;
				gbSecurityProtocol.IsEnabled = false;
			}
			SettingsChanged(sender, e);
		}

		private void tLSVersionChanged_Checked(Object sender, RoutedEventArgs e)
		{
			// alow the app to start up corectly
			if (!checkSettingsChanged)
			{
				return;
			}

			// set the secure protocol parameters
			protocol = 0;
			if (cbSSL3.IsChecked.Value)
			{
				protocol = protocol | EvlaBex.LoginSettings.SecureProtocol.SSL3;
			}
			if (cbTLS10.IsChecked.Value)
			{
				protocol = protocol | EvlaBex.LoginSettings.SecureProtocol.TLS1;
			}
			if (!isOldOs)
			{
				if (cbTLS11.IsChecked.Value)
				{
					protocol = protocol | EvlaBex.LoginSettings.SecureProtocol.TLS11;
				}
				if (cbTLS12.IsChecked.Value)
				{
					protocol = protocol | EvlaBex.LoginSettings.SecureProtocol.TLS12;
				}
			}

			SettingsChanged(sender, e);
		}

		private void cbBiometricRead_SelectionChanged(Object sender, SelectionChangedEventArgs e)
		{
			var cb = sender as ComboBox;
			// Reads the selected ComboBoxItem's Content as the label, unlike Load and Save, which
			// use the combo's Text.
			var s = (cb.SelectedItem as ComboBoxItem).Content as string;

			// toggle the visibility of the Enroll button
			var margin = cbBiometricRead.Margin;
			if ("Native".Equals(s))
			{
				btnNewEnroll.Visibility = Visibility.Visible;
				// A right margin of 118 leaves room for the Enroll button when it is visible; 0
				// lets the combo use the full width.
				margin.Right = 118;
			}
			else
			{
				btnNewEnroll.Visibility = Visibility.Hidden;
				margin.Right = 0;
			}
			cbBiometricRead.Margin = margin;

			SettingsChanged(sender, e);
		}

		private void cbBiometricRead_DropDownClosed(Object sender, EventArgs e)
		{
			SettingsChanged(sender, e);
		}

	 	protected void Save()
	 	{
	 		// Tab #1
	 		settings.RennenoIP = txtRennenoIP.Text;
	 		settings.RennenoPort = txtRennenoPort.Text;
	 		settings.RennenoContext = txtRennenoContext.Text;
			settings.UseSSO = chkUseSSO.IsChecked.Value;
			var pass = txtRennenoSecret.Password;
	 		// An empty password box keeps the stored secret, so clearing the field never erases
	 		// it.
	 		if (!string.IsNullOrEmpty(pass))
	 		{
	 			settings.RennenoSecret = pass;
	 		}

	 		if (cbRennenoSSL.IsChecked.HasValue)
			settings.RennenoSSL = cbRennenoSSL.IsChecked.Value;

			// Only index 1 maps to VERSION_413; every other index, -1 included, saves VERSION_410.
			settings.SentryVersion = (drpSentryVersion.SelectedIndex == 1) ? EvlaBex.LoginSettings.VERSION_413 : EvlaBex.LoginSettings.VERSION_410;

			// secure protocol
			settings.SecurityProtocol = (int) protocol;

			if (cbRennenoAcceptSelfSignedCerts.IsChecked.HasValue)
				settings.RennenoAllowSelfCert = cbRennenoAcceptSelfSignedCerts.IsChecked.Value;

		    int val;
		    
			// A timeout that cannot be parsed leaves the previous value.
			if (int.TryParse(txtHttpTimeout.Text, out val))
			{
				settings.HttpTimeout = val;
			}

		    settings.OneTouchTimeout = txtOneTouchTimeout.Text;


	 		// Tab #2
	 		switch (cbAuthenticationMethod.Text)
	 		{
				case "PINpad": settings.SelectedCredential = isOldOs ? "none" : "pinpad"; break;
	 			case "TURing": settings.SelectedCredential = "turing"; break;
	 			case "On Demand": settings.SelectedCredential = "smsondemand"; break;
	 			case "Other Two Factor": settings.SelectedCredential = "requestless"; break;
	 			case "Push": settings.SelectedCredential = "push"; break;
	 			case "Biometric": settings.SelectedCredential = "biometric"; break;
	 			default: settings.SelectedCredential = "none"; break;
	 		}

            settings.UseSCText = SCTextMenuItem.IsChecked;
	 		settings.UseSentryChecker = SentryCheckerMenuItem.IsChecked;


	 		// Biometric Read Methods
	 		switch (cbBiometricRead.Text)
	 		{
				case "Native": settings.BiometricRead = isOldOs ? "none" : "native"; break;
	 			case "NitGen": settings.BiometricRead = "nitgen"; break;
	 			case "PalmSecure": settings.BiometricRead = "palmsecure"; break;
	 			default: settings.BiometricRead = "none"; break;
	 		}

	 		// A null (indeterminate) checkbox falls back to the default after ??, which is true
	 		// for some options and false for others.
	 		settings.TestMode = cbTestMode.IsChecked ?? true;
	 		settings.IgnoreDomainPrefix = cbIgnoreDomainPrefix.IsChecked ?? true;
	 		settings.IgnoreDomainSuffix = cbIgnoreDomainSuffix.IsChecked ?? true;
	 		settings.AllowUnknownUsersOnline = cbAllowUnknownUsersOnline.IsChecked ?? false;

	 		// Index 0 leaves both flags false, and index 1 and 2 each set just one.
	 		settings.AllowUnknownUsersOffline = (cbAllowUnknownUsersOffline.SelectedIndex == 2);
	 		settings.AllowOneUnknownUserOffline = (cbAllowUnknownUsersOffline.SelectedIndex == 1);


	 		settings.RequireForLockScreen = cbRequireForUnlockScreen.IsChecked ?? true;
	 		settings.EnableChangePin = cbChangePin.IsChecked ?? true;
	 		settings.RemoteOnly = cbRemoteOnly.IsChecked ?? false;

	 		// Always written as false, whatever was stored before.
	 		settings.ShowInCredentialUI = false;

	 		settings.ShowOtcInOtherUser = cbShowOtcInOtherUser.IsChecked ?? true;
	 		settings.PasswordCaching = cbPasswordCaching.IsChecked ?? false;
	 		settings.AllowDefaultAuthentication = cbAllowDefault.IsChecked ?? false;

	 		settings.AllowOfflineAuthentication = (cbAllowOffline.SelectedIndex > 0);
	 		settings.PreferOfflineAuthentication = (cbAllowOffline.SelectedIndex == 2);
	 		settings.SkipOnLogin = cbSkipForLogin.IsChecked ?? false;
	 		settings.SkipOnLock = cbSkipForLock.IsChecked ?? false;

		    int time;
		    // Converts back to minutes. For example, 3 with index 2 gives 3*60*24 = 4320, and 3
		    // hours gives 180. The default case covers index 0 and -1. Text that cannot be parsed
		    // leaves the stored value, and the same holds for the lock delay below.
		    if (int.TryParse(txtGracePeriod.Text, out time))
		    {
		        switch (cbGracePeriodUnits.SelectedIndex)
		        {
		            default: settings.LoginValidityMinutes = time; break;
		            case 1: settings.LoginValidityMinutes = time * 60; break;
		            case 2: settings.LoginValidityMinutes = time * 60 * 24; break;
		        }
		    }

		    if (int.TryParse(txtLockDelay.Text, out time))
				settings.ScreenSaverDelay = time;

	 		settings.BiometricIdentification = cbBiometricIdentification.IsChecked ?? false;
			settings.CheckNetworkChanged = cbCheckNetworkChanged.IsChecked ?? false;
	 		// The network check forces the taskbar on. The taskbar is started or stopped on every
	 		// Save, not only when the choice changes.
	 		settings.RunTaskbar = settings.CheckNetworkChanged || (cbRunTaskbar.IsChecked ?? false);
			if (settings.RunTaskbar)
			{
				EvlaBex.LoginSettings.StartTaskbar();
			}
			else
			{
				EvlaBex.LoginSettings.StopTaskbar();
			}

			if (IsDirectAccessServiceInstalled)
			{
				switch (cbDirectAccessAuthenticationMethod.Text)
				{
					case "Other Two Factor": settings.DirectAccessCredential = "requestless"; break;
					case "On Demand": settings.DirectAccessCredential = "smsondemand"; break;
					case "Push": settings.DirectAccessCredential = "push"; break;
				}

                // Never and Always reset the interval to 0. Every other index is treated as
                // AtInterval: non-numeric text gives 0, and for example 2 hours gives 120 minutes.
                switch (cbAlwaysUseDA.SelectedIndex)
                {
                    case 0:
                        settings.DirectAccess = EvlaBex.LoginSettings.DirectAccessMode.Never;
                        settings.DirectAccessInterval = 0;
                        break;
                    case 1:
                        settings.DirectAccess = EvlaBex.LoginSettings.DirectAccessMode.Always;
                        settings.DirectAccessInterval = 0;
                        break;
                    default:
                        settings.DirectAccess = EvlaBex.LoginSettings.DirectAccessMode.AtInterval;
                        int time2;
                        if (!int.TryParse(txtDADelayTime.Text, out time2))
                            time2 = 0;
                        else
                            switch (cbDADelayUnits.SelectedIndex)
                            {
                                case 1: time2 = time2 * 60; break;
                                case 2: time2 = time2 * 60 * 24; break;
                            }
                        settings.DirectAccessInterval = time2;
                        break;
                }
				settings.DirectAccessNetworkLocationServer = txtNLS.Text;
				settings.DirectAccessDomainName = txtDADomainName.Text;
				settings.DirectAccessInternetUrl = txtInternetUrl.Text;

				// Never only stops a running service and leaves its start mode unchanged. Any
				// other mode sets the start mode to Automatic and starts the service if it is not
				// running.
				var service = DirectAccessService;
                if (settings.DirectAccess == EvlaBex.LoginSettings.DirectAccessMode.Never)
				{
					if (service.Status == ServiceControllerStatus.Running)
					{
						service.Stop();
					}
				}
				else
				{
					ServiceHelper.ChangeStartMode(service, ServiceStartMode.Automatic);
					if (service.Status != ServiceControllerStatus.Running)
					{
						service.Start();
					}
				}
			}

	 		// Clears the dirty flag but leaves the Apply button's state to the caller.
	 		settings.Save();
	 		settingsChanged = false;
	 	}

		private void ScaleTURingImage_MenuItem_Click(Object sender, RoutedEventArgs e)
		{
			ScaleTuringImage dialog = new ScaleTuringImage { Owner = this };
			dialog.ShowDialog();
		}

		private void Window_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (settingsChanged)
			{
				// Yes saves and closes, No closes without saving, and Cancel keeps the window
				// open.
				MessageBoxResult result = MessageBox.Show("There are unsaved changes, would you like to Save them?", "Warning unsaved settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
				if (result == MessageBoxResult.Cancel)
				{
					e.Cancel = true;
					return;
				}
				if (result == MessageBoxResult.Yes)
				{
					Save();
				}
			}
		}

		private void ImportSettings_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			var importForm = new ImportForm();

			bool? result = importForm.ShowDialog();
			if (result == true)
			{
				// Refreshes the controls from the settings, then marks the window dirty so the
				// imported values still prompt a save on close.
				Load();
				SettingsChanged(sender, e);
			}

		}

		private void ExportSettings_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Persists the window's current edits before the export dialog opens.
			Save();
			var exportForm = new ExportForm();
			exportForm.ShowDialog();
		}

		private void About_MenuItem_Click(Object sender, RoutedEventArgs e)
		{
			About dialog = new About { Owner = this };
			dialog.ShowDialog();
		}

		private void TrustedUsers_MenuItem_Click(Object sender, RoutedEventArgs e)
		{
			var superUserDetails = new SuperUserCredential { Owner = this };

			// When CheckSuperUser returns true, the super-user dialog is shown in place of the
			// editor.
			if (superUserDetails.CheckSuperUser())
			{
				superUserDetails.ShowDialog();
				return;
			}

			TrustedUsersEditor dialog = new TrustedUsersEditor { Owner = this };
			dialog.ShowDialog();
		}

		private void Logging_MenuItem_Click(Object sender, RoutedEventArgs e)
		{
			Logging dialog = new Logging { Owner = this };
			dialog.ShowDialog();
		}

		private void EnableDirectAccess(object sender, RoutedEventArgs e)
		{
			cbDirectAccessAuthenticationMethod.Visibility = Visibility.Visible;
			SetDirectAccessDelay(sender, e);
		}

		private void DisableDirectAccess(object sender, RoutedEventArgs e)
		{
			cbDirectAccessAuthenticationMethod.Visibility = Visibility.Hidden;
			SetDirectAccessDelay(sender, e);
		}

		private void DirectAccessRequirements(object sender, SelectionChangedEventArgs e)
		{
			// Ignores selection events raised before the first Load has finished.
			if (!configurationComplete) return;
			SetDirectAccessDelay(sender, e);
		}

		private void SetDirectAccessDelay(object sender, EventArgs e)
		{
			// Index 0 (Never) hides the credential choice. Only index 2 (at an interval) shows the
			// delay fields.
			cbDirectAccessAuthenticationMethod.Visibility = (cbAlwaysUseDA.SelectedIndex == 0) ? Visibility.Hidden : Visibility.Visible;
			var visibility = (cbAlwaysUseDA.SelectedIndex > 1) ? Visibility.Visible : Visibility.Hidden;
			txtDADelayTime.Visibility = visibility;
			cbDADelayUnits.Visibility = visibility;
			SettingsChanged(sender, e);
		}

		private void Domain_MenuItem_Click(Object sender, RoutedEventArgs e)
		{
			StringEditor dialog = new StringEditor { Title = "Default Domain", Value = settings.DefaultDomain };
			dialog.ShowDialog();
			// Only a confirmed edit counts. An empty value drops the suffix from the header, and
			// the underscore keeps D as the menu access key.
			if (dialog.Updated)
			{
				settings.DefaultDomain = dialog.Value;
				if (string.IsNullOrEmpty(settings.DefaultDomain))
				{
					DefaultDomainMenuItem.Header = "_Domain";
				}
				else
				{
					DefaultDomainMenuItem.Header = "_Domain (" + settings.DefaultDomain + ")";
				}
				SettingsChanged(sender, e);
			}
		}

		private void Button_EnrollClick(Object sender, RoutedEventArgs e)
		{
			PasswordBioEnroll pbe = new PasswordBioEnroll { Owner = this };
			pbe.ShowDialog();
		}

		private void ClearCache_Click(Object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show("Clear all offline credentials?", "Clear Offline Cache", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				ClearCache();
			}
		}

		private void ClearCache()
		{
			string offlineLocation = EvlaBex.LoginSettings.OfflineStringsLocation;
			// Deletes only the files directly in the folder; subfolders are left alone. The
			// confirmation is asked by ClearCache_Click, not here.
			if (Directory.Exists(offlineLocation))
			{
				// Clear offline cache
				DirectoryInfo di = new DirectoryInfo(offlineLocation);
				foreach (FileInfo file in di.GetFiles())
				{
					file.Delete();
				}
			}
		}

        private void UseSCTextClick(object sender, RoutedEventArgs e)
        {
            SettingsChanged(sender, e);
        }

	 	private void PasswordCachingChanged(Object sender, RoutedEventArgs e)
	 	{
	 		// The reverse of the offline rule: caching forces "prefer offline" down to "allow" and
	 		// locks the unlock-screen requirement on. Unchecking only unlocks that requirement and
	 		// leaves it checked.
	 		if (cbPasswordCaching.IsChecked.Value)
	 		{
	 			if (cbAllowOffline.SelectedIndex == 2)
	 			{
	 				cbAllowOffline.SelectedIndex = 1;
	 			}

	 			cbRequireForUnlockScreen.IsChecked = true;
	 			cbRequireForUnlockScreen.IsEnabled = false;
	 		}
	 		else
	 		{
	 			cbRequireForUnlockScreen.IsEnabled = true;
	 		}

	 		SettingsChanged(sender, e);
	 	}

		private void SetProxy(object sender, RoutedEventArgs e)
		{
			var dialog = new StringEditor { Title = "Sentry Proxy Server", Value = settings.ProxyServer };
			dialog.ShowDialog();

			if (dialog.Updated)
			{
				// Written straight into settings; it is persisted by the next Save.
				settings.ProxyServer = dialog.Value;
				SettingsChanged(sender, e);
			}
		}

		private void ChkUseSSO_OnChecked(object sender, RoutedEventArgs e)
		{
			// alow the app to start up corectly
			if (!checkSettingsChanged)
			{
				return;
			}

			// The SSO form opens only when the box becomes checked, and the window becomes dirty
			// only if that form reports an update.
			if (chkUseSSO.IsChecked.Value)
			{
				var ssoForm = new SSOForm(settings);
				ssoForm.ShowDialog();
				if (ssoForm.Updated)
				{
					SettingsChanged(sender, e);
				}
			}
		}

		private void ShowCustomStrings(object sender, RoutedEventArgs e)
		{
			var dialog = new CustomStrings();
			dialog.ShowDialog();
		}

        private void SentryCheckerMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
			SettingsChanged(sender, e);
        }

		private void RunMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			// The dialog gets the shared settings object, and this window is not marked dirty
			// afterwards.
			var dialog = new RunOnSuccessWindow(settings);
			dialog.ShowDialog();
		}
	}
}
