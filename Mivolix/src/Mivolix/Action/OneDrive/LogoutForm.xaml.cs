/*
 * Signs the user out of the Microsoft login session in an embedded browser. When the window loads,
 * the browser navigates to the logout endpoint, which redirects to GraphConfig's redirect URI. The
 * Skip button closes the window with DialogResult false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Mivolix.Action.OneDrive
{
    /// <summary>
    /// LogoutForm.xaml 的交互逻辑
    /// </summary>
    public partial class LogoutForm : Window
    {
        private readonly string _redirectUri = GraphConfig.RedirectUri;

        public LogoutForm()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Logout_IE();
        }

        /// <summary>
        ///     建立登出URL
        /// </summary>
        public string BuildLogoutUrl()
        {
            // EscapeUriString encodes the concatenated URL as a whole, so the redirect URI is
            // escaped but its separators stay intact.
            return Uri.EscapeUriString(GraphConfig.LoginUrl + "/logout?post_logout_redirect_uri=" + _redirectUri);
        }

        private void Logout_IE()
        {
            WebBrowserControl.Navigate(BuildLogoutUrl());
        }

        private void WebBrowserControlNavigated(object sender, NavigationEventArgs e)
        {

        }

        private void SkipClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;       //結束視窗
            Close();
        }
    }
}
