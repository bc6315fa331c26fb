/*
 * Signs the user in to Facebook through an embedded browser and hands the resulting session to the
 * FacebookApp passed in by the caller. When the browser loads and no sign-in has happened yet, it
 * opens a login address built by that app object. Each later navigation is checked for an
 * authentication result, and a successful one stores the session and enables OK. Cancel clears the
 * session and LoggedIn, so the caller can read LoggedIn after the window closes to learn the
 * outcome.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Facebook;

namespace FractalZoom
{
    /// <summary>
    /// Interaction logic for FacebookLogon.xaml
    /// </summary>
    public partial class FacebookLogon : Window
    {
        private const string apiKey = "YOUR_FACEBOOK_APP_ID"; 
        private const string successUrl = "http://www.facebook.com/connect/login_success.html";
        private const string failedUrl = "http://www.facebook.com/connect/login_failure.html";

        /// <summary>
        /// Comma-separated permission names, sent as the login scope.
        /// </summary>
        String requestedFbPermissions = "publish_stream,user_photos,friends_photos";

        /// <summary>
        /// Owned by the caller; this window writes or clears its Session.
        /// </summary>
        private FacebookApp fbApp;

        private Uri loggingInUri;

        internal bool LoggedIn { get; private set; }

        public FacebookLogon(FacebookApp fbApp)
        {
            this.fbApp = fbApp;
            InitializeComponent();
        }

        private void loginSucceeded()
        {
            LoggedIn = true;
            okButton.IsEnabled = true;
        }

        private void FacebookLoginBrowser_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps a reload of the browser from starting sign-in again after it has already
            // succeeded.
            if (!LoggedIn)
            {
                LoginToFacebook();
            }
        }

        private void LoginToFacebook()
        {
            dynamic parameters = new System.Dynamic.ExpandoObject();
            parameters.display = "popup";
            parameters.client_id = apiKey;
            parameters.redirect_uri = successUrl;
            parameters.cancel_url = failedUrl;   
            parameters.scope = requestedFbPermissions; 
            parameters.type = "user_agent";

            loggingInUri = new Uri(fbApp.GetLoginUrl(parameters).ToString());
            FacebookLoginBrowser.Source = loggingInUri;
        }

        private void FacebookLoginBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            FacebookAuthenticationResult result;
            // Every page the browser reaches passes through here; addresses that are not
            // authentication results fail TryParse and are ignored, and so are failed results,
            // which leaves OK disabled.
            if (FacebookAuthenticationResult.TryParse(e.Uri, out result))
            {
                if (result.IsSuccess)
                {
                    fbApp.Session = result.ToSession();
                    loginSucceeded();
                }
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Also discards a session that an earlier success in this window may have stored.
            fbApp.Session = null;
            LoggedIn = false;
            this.Close();
        }
    }
}
