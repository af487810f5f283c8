/*
 * Signs the user in to OneDrive through an embedded browser and keeps the resulting tokens for the
 * caller. When the window loads, the browser opens the v2.0 authorize endpoint built from
 * GraphConfig. Each completed navigation is checked for a redirect query. A "code" is exchanged
 * for tokens by a form POST to the token endpoint, and the tokens are then tested with a drive
 * request through OneDriveActionImpl.createClient. Success sets Result to true and closes the
 * window. An "error", a failed test or any exception closes it with DialogResult false, and
 * callers then read Result and the token properties.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Navigation;
using OneDriveAction.Properties;
using Resource = OneDriveAction.Properties.Resources;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Mivolix.DocumentCapture.Action;

namespace Mivolix.Action.OneDrive
{
    /// <summary>
    /// LoginForm.xaml 的交互逻辑
    /// </summary>
    public partial class LoginForm : Window
    {
        /// <summary>
        /// The redirect URI goes into both the authorize URL and the token request, and the two
        /// values have to match for the code exchange to succeed.
        /// </summary>
        private readonly string _clientId = GraphConfig.ClientId;
        private readonly string _redirectUri = GraphConfig.RedirectUri;

        public LoginForm(string appKey)
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Login_IE(_clientId);
        }

        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public string RefreshToken { get; set; }
        public bool Result { get; private set; }

        private void SetLoginResult(bool result)
        {
            Result = result;
        }

        public string Code { get; set; }

        public int DialogCount { get; set; }

        public Dictionary<string, string> Dict { get; private set; }

        private void SetDict(Dictionary<string, string> dict)
        {
            Dict = dict;
        }

        /// <summary>
        ///     建立認證URL
        /// </summary>
        public string BuildAuthUrl(string apiKey)
        {
            // The full string is put together unescaped and EscapeUriString then percent-encodes
            // it as a whole, keeping the ?, & and = separators; for apiKey "abc" it yields the
            // login URL + "/v2.0/authorize?client_id=abc&response_type=code&redirect_uri=" + the
            // redirect URI.
            return Uri.EscapeUriString(GraphConfig.LoginUrl + "/v2.0/authorize?client_id=" + apiKey + "&response_type=code&redirect_uri=" + _redirectUri);
        }

        private void Login_IE(string apiKey)
        {
            WebBrowserControl.Navigate(BuildAuthUrl(apiKey));
        }

        /// <summary>
        /// Fires after every page load; only a redirect carrying "code" or "error" in its query
        /// ends the dialog, so other sign-in pages are passed through.
        /// </summary>
        private async void WebBrowserControlNavigated(object sender, NavigationEventArgs e)
        {
            try
            {
                var query = UrlHelper.GetQueryOptions(e.Uri);

                if (query.ContainsKey("code"))           //認証成功
                {
                    var code = query["code"];

                    // Authorization-code grant fields; _clientId is the same value Window_Loaded
                    // passed to the authorize URL.
                    var dict = new Dictionary<string, string>
                            {
                                {"client_id", _clientId},
                                {"redirect_uri", _redirectUri},
                                {"code", code},
                                {"grant_type", "authorization_code"}
                            };

                    using (var response = await new HttpClient().PostAsync(GraphConfig.LoginUrl + "/v2.0/token", new FormUrlEncodedContent(dict)))
                    {
                        var result = await response.Content.ReadAsStringAsync();
                        // A non-success status throws here, before any parsing, and the outer
                        // catch then closes the window as failed.
                        response.EnsureSuccessStatusCode();
                        var jsonResult = JObject.Parse(result);
                        // A field missing from the JSON makes the indexer return null, so ToString
                        // throws and the outer catch handles it.
                        AccessToken = jsonResult["access_token"].ToString();
                        TokenType = jsonResult["token_type"].ToString();
                        RefreshToken = jsonResult["refresh_token"].ToString();
                        Code = code;

                        try
                        {
                            var dClient = OneDriveActionImpl.createClient(TokenType, AccessToken);
                            // Listing the drive root's children proves the new token works before
                            // the login is reported as successful.
                            await dClient.Me.Drive.Root.Children.Request().GetAsync();
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(Resource.String_LoginFailed, "Dowload from OneDrive", MessageBoxButton.OK);
                            DialogResult = false;
                            Close();
                            return;
                        }
                        // Success is reported only through Result, and the token properties are
                        // already set when the window closes.
                        SetLoginResult(true);
                        Close();
                    }
                }
                else if (query.ContainsKey("error"))     //登入失敗或是取消
                {
                    // The redirect carries "error" when sign-in fails or the user cancels.
                    DialogResult = false;
                    Close();
                }
            }
            catch (Exception)
            {
                // Reached by any failure in parsing the query, the token request or reading the
                // response.
                DialogResult = false;
                Close();
            }
        }

        private void SkipClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;       //結束視窗
            Close();
        }
    }
}
