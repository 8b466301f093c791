using System.Configuration;
using System.Windows;

namespace Configuration
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
	}
}
