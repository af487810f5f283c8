/*
 * Browser window that loads a blank page once constructed, tries to silence the browser after each
 * navigation, and closes with a false dialog result.
 */
using System;
using System.Windows;

namespace Mivolix.Action.OneDriveAction
{
	public partial class LogoutForm : Window
	{

		public LogoutForm()
		{
			InitializeComponent();

			// Queued on the dispatcher, so navigation happens after the constructor finishes.
			this.Dispatcher.BeginInvoke(new System.Action<string>(WebLoad), "about:blank");
		}

		private void WebLoad(string url)
		{
			Browser.Navigate(url);
		}

		private void Browser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			try
			{
				// Any reflection or dynamic-call failure is swallowed silently.
				object activeX = Browser.GetType().InvokeMember(StringResolver.ResolveString(1734754816), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetProperty, null, Browser, null);
				((dynamic)activeX).Silent = true;
			}
			catch
			{
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
