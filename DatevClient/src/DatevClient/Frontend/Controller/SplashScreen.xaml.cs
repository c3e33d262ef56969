/*
 * A WPF window that lets callers show and hide it through the ISplashScreen interface.
 */
using System.Windows;
using DatevClient.Frontend.Api;

namespace DatevClient.Frontend.Controller {
	/// <summary>
	/// SplashScreen.xaml interaction logic
	/// </summary>
	public partial class SplashScreen : Window, ISplashScreen {

		public SplashScreen() {
			InitializeComponent();
		}

		void ISplashScreen.Show() {
			// This call resolves to Window.Show rather than recursing, because explicit interface
			// members are not callable through the class type.
			this.Show();
		}

		void ISplashScreen.Hide() {
			this.Hide();
		}
	}
}
