/*
 * Shows a browser window that runs an authorization flow and captures the token it returns. The
 * constructor queues navigation to a URL built from the key. After each completed navigation, the
 * handler inspects the query of the new address. One key closes the window with AccessToken,
 * TokenType and Result set. Another key closes it with DialogResult false, as the cancel button
 * does.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace Mivolix.Action.OneDriveAction
{
public partial class LoginForm : Window
{
	public LoginForm(string appKey)
	{
		InitializeComponent();
		// Queued through the dispatcher so navigation starts after the constructor and window
		// setup finish, not during them.
		this.Dispatcher.BeginInvoke(new System.Action<string>(NavigateToAuth), appKey);
	}

	public string AccessToken { get; private set; }

	public string TokenType { get; private set; }

	public bool Result { get; private set; }

	public string BuildAuthUrl(string apiKey)
	{
		// The key sits between two resolved fragments, and EscapeUriString then percent-encodes
		// the characters a URI does not allow.
		return Uri.EscapeUriString(StringResolver.ResolveString(1734755126) + apiKey + StringResolver.ResolveString(1734755195));
	}

	private void NavigateToAuth(string appKey)
	{
		browser.Navigate(BuildAuthUrl(appKey));
	}

	private void Browser_Navigated(object sender, NavigationEventArgs e)
	{
		try
		{
			// Reads a non-public property of the browser by reflection and sets a property on the
			// returned object to true. Any exception is caught, so the query check below still
			// runs.
			object activeX = browser.GetType().InvokeMember(StringResolver.ResolveString(1734754816), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty, null, browser, null);
			activeX.GetType().InvokeMember(StringResolver.ResolveString(1734754842), BindingFlags.SetProperty, null, activeX, new object[] { true });
		}
		catch (Exception)
		{
		}

		try
		{
			IDictionary<string, string> query = Microsoft.Graph.UrlHelper.GetQueryOptions(e.Uri);
			if (query.ContainsKey(StringResolver.ResolveString(1734754861)))
			{
				AccessToken = query[StringResolver.ResolveString(1734754861)];
				TokenType = query[StringResolver.ResolveString(1734754874)];
				// Success is reported through Result rather than DialogResult, so callers read
				// Result once the window has closed.
				Result = true;
				Close();
			}
			else if (query.ContainsKey(StringResolver.ResolveString(1734754889)))
			{
				DialogResult = false;
				Close();
			}
		}
		catch (Exception)
		{
		}
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}
}
}
