/*
 * Runs the login screen and its two sign-in paths. The username is validated by Provisioning on a
 * pool thread. Provisioning reports back through events: it asks for a password, which switches to
 * the password view, or it finishes, which shows a message and, on success, opens Main. For single
 * sign-on, MySSOHandler loads the server's login page into a WebView. The page's script hands an
 * ID token back through WebTokenInterface, and provisioning then continues with it.
 * MyWebViewClient toggles a loading overlay and aborts when login.php itself is displayed.
 * MainServiceConnection separately reacts to binding with the local service.
 */
using System;
using System.Runtime;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Graphics;
using Android.Widget;
using Android.Webkit;
using Org.Json;
using GarneMex;
using Android.Content.Res;

namespace solvelor.PeldaTro
{
    /// <summary>
    /// These configuration changes are handled in place rather than by recreating the activity, so
    /// field state and the current view visibility survive rotation.
    /// </summary>
    [Android.App.ActivityAttribute(Label = "@string/app_name", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation)]
    [Android.App.IntentFilterAttribute(new string[] { "android.intent.action.MAIN" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
    public class Authentication : Activity
    {
        EditText loginExtension;
        EditText loginPassword;
        TextView loginError;
        WebView ssoWebView;
        TextView webViewOverlay;
        // The same handler instance goes to ValidateUsername and to the WebView's JavaScript
        // interface, so the returned token reaches the handler that provisioning was given.
        SSOHandler SSOHandler;

        Provisioning provisioning;
        // Guards against queuing a second ValidateUsername while one is pending. ProvisioningDone,
        // ProvisioningRequestPass and LoadSSOWebView clear it.
        bool validatingUsername;

        // Activity OnCreate
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate (bundle);
            Console.WriteLine("OnCreate in Auth");

            // Window features must be requested before SetContentView, or Android throws.
            RequestWindowFeature(WindowFeatures.NoTitle);

            // Set our view from the "login_window" layout resource
            SetContentView (Resource.Layout.login_window);

            loginExtension = FindViewById<EditText>(Resource.Id.txtUsername);
            loginPassword = FindViewById<EditText>(Resource.Id.txtPassword);
            loginError = FindViewById<TextView>(Resource.Id.loginErrorText);

            //SSO
            SSOHandler = new MySSOHandler(this);

            Button ssoBackButton = FindViewById<Button>(Resource.Id.btnSSOBack);
            ssoBackButton.Text = this.Resources.GetString(Resource.String.back_button_text);
            // Leaving SSO clears the message, blanks the WebView and hides its frame, returning to
            // the login form.
            ssoBackButton.Click += (object sender, EventArgs e) =>
            {
                SetLoginMessage("", false);
                ClearSSOWebView();
                ShowSSOWebView(false);
            };

            ssoWebView = FindViewById<WebView>(Resource.Id.ssoWebView);
            // JavaScript must be enabled for the loaded page to call jsTokenInterface.sendToken.
            ssoWebView.Settings.JavaScriptEnabled = true;
            ssoWebView.AddJavascriptInterface((Java.Lang.Object)new WebTokenInterface(this, SSOHandler), "jsTokenInterface");
            ssoWebView.SetWebViewClient(new MyWebViewClient(this));

            webViewOverlay = FindViewById<TextView>(Resource.Id.webViewOverlay);
            webViewOverlay.Text = this.Resources.GetString(Resource.String.authenticating) + "...";

            Provisioning prov = new Provisioning();
            provisioning = prov;

            // Provisioning finished, successfully or not
            prov.ProvisioningDone += (message) =>
            {
                validatingUsername = false;
                try
                {
                    if (message == "Bad data")
                    {
                        SetLoginMessage(ProgramManager.MainHandler.GetStringByKeyName("wrong_password"), false);
                    }
                    else if (message == "success" || message == "extension_changed")
                    {
                        SetLoginMessage(ProgramManager.MainHandler.GetStringByKeyName("logging_in") + "...", true);
                    }
                    else if (message == "invalid_username")
                    {
                        SetLoginMessage(ProgramManager.MainHandler.GetStringByKeyName("invalid_username"), false);
                    }
                    else
                    {
                        SetLoginMessage(message, false);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Provision set error text failed: " + ex.Message);
                }

                // The extension change is prepared first, then the message is rewritten so the
                // check below opens Main for both outcomes.
                if (message == "extension_changed")
                {
                    ProgramManager.PrepareExtensionChanged();
                    message = "success";
                }

                if (message == "success")
                {
                    Intent mainIntent = new Intent(this, typeof(Main));
                    // ClearTop removes activities above an existing Main in the task. The
                    // AUTHENTICATED action tells Main how it was reached.
                    mainIntent.SetFlags(ActivityFlags.ClearTop);
                    mainIntent.SetAction("AUTHENTICATED");
                    StartActivity(mainIntent);
                    Finish();
                }
            };

            // Username is valid, ask for password
            prov.ProvisioningRequestPass += (message) =>
            {
                validatingUsername = false;
                // The password field is cleared on the UI thread because this event can be raised
                // from the pool thread running ValidateUsername.
                RunOnUiThread(() =>
                {
                    loginPassword.Text = "";
                });
                SetLoginMessage("", false);
                ShowPasswordView();
            };

            prov.ProvisioningStatus += (message) =>
            {
                ProgramManager.MainHandler.Run(() =>
                {
                    if (message == "validating_username")
                    {
                        // After 200 ms, the "validating" text is shown only if the status still
                        // reads validating_username. A reply arriving within 100 ms therefore
                        // never flashes the message.
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            Thread.Sleep(200);
                            if (prov.CurrentStatus == "validating_username")
                            {
                                SetLoginMessage(Resources.GetString(Resource.String.validating_username_text), true);
                            }
                        });
                    }
                });
            };

            // Get our buttons from the layout resource,
            // and attach an event to them
            Button loginButton = FindViewById<Button>(Resource.Id.btnContinue);
            // Hides the keyboard, then requires a network and a non-empty username before queuing
            // one validation.
            loginButton.Click += (object sender, EventArgs e) =>
            {
                try
                {
                    InputMethodManager imm = (InputMethodManager)GetSystemService(Activity.InputMethodService);

                    if (CurrentFocus != null)
                    {
                        imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, 0);
                    }

                    // Validate fields
                    // Check if we're on connected. If not, display message
                    ConnectivityManager con = (ConnectivityManager)GetSystemService(ConnectivityService);
                    NetworkInfo networkInfo = con.ActiveNetworkInfo;

                    // ActiveNetworkInfo is null when no network is available, so the null check
                    // comes before IsConnected.
                    if (networkInfo != null && networkInfo.IsConnected)
                    {
                        // Check for username
                        if (loginExtension.Text.Length == 0)
                        {
                            SetLoginMessage(Resources.GetString(Resource.String.provision_username_empty_text), false);
                        }
                        else
                        {
                            if (!validatingUsername)
                            {
                                validatingUsername = true;
                                // Valdiate the username against Provision
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    prov.ValidateUsername(loginExtension.Text, SSOHandler);
                                });
                            }
                        }
                    }
                    else
                    {
                        SetLoginMessage(Resources.GetString(Resource.String.request_network_text), false);
                    }
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("LoginContinueButtonOnClick", ex, true);
                }
            };

            Button loginBackButton = FindViewById<Button>(Resource.Id.btnBack);
            // Returns from the password step to the username step without resetting provisioning.
            loginBackButton.Click += (object sender, EventArgs e) =>
            {
                try
                {
                    SetLoginMessage("", false);
                    ShowUsernameView();
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("LoginBackButtonOnClick", ex, true);
                }
            };

            Button loginPasswordButton = FindViewById<Button>(Resource.Id.btnLogin);
            // Requires both fields and a network, then starts provisioning with the username and
            // password.
            loginPasswordButton.Click += (object sender, EventArgs e) =>
            {
                try
                {
                    InputMethodManager imm = (InputMethodManager)GetSystemService(Activity.InputMethodService);

                    if (CurrentFocus != null)
                    {
                        imm.HideSoftInputFromWindow(CurrentFocus.WindowToken, 0);
                    }

                    // Validate fields
                    ConnectivityManager con = (ConnectivityManager)GetSystemService(ConnectivityService);
                    NetworkInfo networkInfo = con.ActiveNetworkInfo;
                    // Check if we're on connected. If not, display message
                    if (networkInfo != null && networkInfo.IsConnected)
                    {
                        // Check for username
                        if (loginExtension.Text.Length == 0 || loginPassword.Text.Length == 0)
                        {
                            SetLoginMessage(Resources.GetString(Resource.String.login_not_empty), false);
                        }
                        else
                        {
                            // Start provisioning
                            SetLoginMessage(Resources.GetString(Resource.String.authentication_authenticating), true);
                            // Strip spaces from username/password to make copy pasting of provisioning mail's easier for users.
                            prov.Start(loginExtension.Text.Replace(" ", ""), loginPassword.Text.Replace(" ", ""));
                        }
                    }
                    else
                    {
                        SetLoginMessage(Resources.GetString(Resource.String.request_network_text), false);
                    }
                }
                catch (Exception ex)
                {
                    ProgramManager.ReportException("LoginButtonOnClick", ex, true);
                }
            };

            // Set up show/hide password
            try
            {
                TextView showPassBtn = FindViewById<TextView>(Resource.Id.showPass);
                // Compares against exactly TextVariationVisiblePassword, the value set when
                // showing. Hiding restores the class-plus-password flags and puts the cursor back
                // at the end of the text.
                showPassBtn.Click += (s, e) =>
                {
                    bool passwordVisible = loginPassword.InputType == Android.Text.InputTypes.TextVariationVisiblePassword;
                    if (!passwordVisible)
                    {
                        // show password
                        loginPassword.InputType = Android.Text.InputTypes.TextVariationVisiblePassword;
                        showPassBtn.Text = Resources.GetString(Resource.String.hide_password_text);
                        return;
                    }
                    // hide password
                    loginPassword.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
                    loginPassword.SetSelection(loginPassword.Text.Length);
                    showPassBtn.Text = Resources.GetString(Resource.String.show_password_text);
                };
            }
            catch (Exception ex)
            {
                ProgramManager.ReportException("PasswordCheckboxException", ex, true);
            }
        }

        // Shows password view
        public void ShowPasswordView()
        {
            // Wrapped in RunOnUiThread because it is called from provisioning events that may run
            // off the UI thread.
            RunOnUiThread(() =>
            {
                // Hide username view, show password view
                LinearLayout viewLoginUsername = FindViewById<LinearLayout>(Resource.Id.viewLoginUsername);
                viewLoginUsername.Visibility = ViewStates.Gone;
                LinearLayout viewLoginPassword = FindViewById<LinearLayout>(Resource.Id.viewLoginPassword);
                viewLoginPassword.Visibility = ViewStates.Visible;
            });
        }

        // Shows username view
        public void ShowUsernameView()
        {
            RunOnUiThread(() =>
            {
                // Show username view, hide password view
                LinearLayout viewLoginUsername = FindViewById<LinearLayout>(Resource.Id.viewLoginUsername);
                viewLoginUsername.Visibility = ViewStates.Visible;
                LinearLayout viewLoginPassword = FindViewById<LinearLayout>(Resource.Id.viewLoginPassword);
                viewLoginPassword.Visibility = ViewStates.Gone;
            });
        }

        // Grey is used for progress or success, red for errors. An empty string clears the message
        // line.
        void SetLoginMessage(string msg, bool success)
        {
            RunOnUiThread(() =>
            {
                if (success)
                {
                    loginError.SetTextColor(Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Rgb(140, 140, 140)));
                }
                else
                {
                    loginError.SetTextColor(Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Rgb(227, 0, 0)));
                }
                loginError.Text = msg;
            });
        }


        public bool ErrorCheck()
        {
            return true;
        }

        // Handle keypresses
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // If back is pressed, move the app to the background and close this screen
            if (keyCode == Keycode.Back)
            {
                // Back sends the whole task to the background and closes this screen. Returning
                // true stops the default handling.
                MoveTaskToBack(true);
                Finish();
                return true;
            }
            return base.OnKeyDown(keyCode, e);
        }

        protected override void OnPause()
        {
            base.OnPause();
            Console.WriteLine("Authentication OnPause");
        }

        protected override void OnResume()
        {
            base.OnResume();
            Console.WriteLine("Authentication OnResume");
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
        }

        // Called through MySSOHandler.DoMicrosoftSSO. It clears the validation guard and posts a
        // form body to login.php over HTTPS. For example, userName "1001" gives
        // "attempt_sso=yes&username=1001&get_sso_token=yes".
        public void LoadSSOWebView(string serverUrl, string userName)
        {
            validatingUsername = false;

            var post = "attempt_sso=yes&username=" + userName + "&get_sso_token=yes";
            var encodedPostData = System.Text.Encoding.UTF8.GetBytes(post);

            ShowSSOWebView(true);

            RunOnUiThread(() =>
            {
                try
                {
                    // PostUrl sends the bytes as the POST body of the request.
                    ssoWebView.PostUrl("https://" + serverUrl + "/login.php", encodedPostData);
                }
                catch (Exception e)
                {
                    Console.WriteLine("ShowSSOWebView: " + e.Message);
                }
            });
        }

        public void ShowSSOWebView(bool show)
        {
            RunOnUiThread(() =>
            {
                if (show)
                {
                    FrameLayout mainLayout = FindViewById<FrameLayout>(Resource.Id.webViewFrame);
                    mainLayout.Visibility = ViewStates.Visible;
                }
                else
                {
                    FrameLayout mainLayout = FindViewById<FrameLayout>(Resource.Id.webViewFrame);
                    mainLayout.Visibility = ViewStates.Gone;
                }
            });
        }

        public void ClearSSOWebView()
        {
            RunOnUiThread(() =>
            {
                ssoWebView.LoadUrl("");
                // Passing true also clears the cache on disk, so the next SSO attempt starts
                // without cached pages.
                ssoWebView.ClearCache(true);
            });
        }

        // The overlay sits over the WebView, showing the "Authenticating..." text set in OnCreate.
        public void SSOWebViewShowOverlay(bool show)
        {
            RunOnUiThread(() =>
            {
                if (show)
                {
                    webViewOverlay.Visibility = ViewStates.Visible;
                }
                else
                {
                    webViewOverlay.Visibility = ViewStates.Gone;
                }
            });
        }

        // Called by MyWebViewClient when login.php itself becomes visible. It ends provisioning
        // with "Logintype mismatch" and removes the WebView.
        public void AbortWebview()
        {
            provisioning.Abort("Logintype mismatch");
            ClearSSOWebView();
            ShowSSOWebView(false);
        }
    }

    /// <summary>
    /// Connects provisioning to this activity for SSO. DoMicrosoftSSO must run before
    /// AuthenticateWithIdToken, which uses the provisioning and serverUrl it stores.
    /// </summary>
    public class MySSOHandler : GarneMex.SSOHandler
    {
        Authentication activity;
        Provisioning provisioning;
        public string serverUrl;

        public string IDToken { get; set; }

        public MySSOHandler(Authentication activity)
        {
            this.activity = activity;
        }

        public void DoMicrosoftSSO(Provisioning provisioning, string serverUrl, string userName)
        {
            this.provisioning = provisioning;
            this.serverUrl = serverUrl;
            activity.LoadSSOWebView(serverUrl, userName);
        }

        /// <summary>
        /// Hides and clears the WebView before passing the token on, so the SSO page does not stay
        /// visible during the rest of the login.
        /// </summary>
        public void AuthenticateWithIdToken(string idToken)
        {
            activity.ShowSSOWebView(false);
            activity.ClearSSOWebView();
            provisioning.ContinueSSO(idToken, serverUrl);
        }
    }

    public class MyWebViewClient : WebViewClient
    {
        Authentication activity;

        public MyWebViewClient(Authentication authActivity)
        {
            activity = authActivity;
        }

        /// <summary>
        /// Loads the requested URL into this same view, keeping navigation inside the app rather
        /// than an external browser.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            view.LoadUrl(request.Url.ToString());
            return false;
        }
        /// <summary>
        /// Fires for every resource, so any resource URL ending in /login.php turns the overlay on
        /// while the server page loads.
        /// </summary>
        public override void OnLoadResource(WebView view, string url)
        {
            base.OnLoadResource(view, url);
            if (url.EndsWith("/login.php"))
            {
                activity.SSOWebViewShowOverlay(true);
            }
        }

        /// <summary>
        /// If the page that becomes visible is login.php itself, the server did not move on to a
        /// sign-in page, so SSO is aborted. Any other page hides the overlay so the user can
        /// interact with it.
        /// </summary>
        public override void OnPageCommitVisible(WebView view, string url)
        {
            base.OnPageCommitVisible(view, url);
            if (url.EndsWith(@"/login.php"))
            {
                activity.AbortWebview();
            }
            else
                activity.SSOWebViewShowOverlay(false);
        }
    }

    /// <summary>
    /// Registered as jsTokenInterface. Export and JavascriptInterface are needed for page script to
    /// reach sendToken.
    /// </summary>
    public class WebTokenInterface: Java.Lang.Object
    {
        Context context;
        SSOHandler handler;

        public WebTokenInterface(Context context, SSOHandler handler)
        {
            this.context = context;
            this.handler = handler;
        }

        [Java.Interop.Export()]
        [Android.Webkit.JavascriptInterface]
        public void sendToken(string id_token)
        {
            handler.AuthenticateWithIdToken(id_token);
        }
    }


    class MainServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private MainServiceConnection binder;
        public MainServiceConnection Binder { get { return binder; } }

        /// <summary>
        /// The handle-and-ownership constructor lets the Java side create managed instances of this
        /// class.
        /// </summary>
        public MainServiceConnection(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
            : base(handle, transfer)
        {
        }

        public MainServiceConnection()
        {

        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            if (service is MainServiceConnection)
            {
                binder = (service as MainServiceConnection);
            }
            
            // Service should be started, but if phone is reboot with solvelor, now service has connected
            Console.WriteLine("OnServiceConnected");
            ((global::PeldaTro.LocalService.LocalBinder)service).Service.StartService(new Intent(Main.MainActivity, typeof(global::PeldaTro.LocalService)));

            // The persistent notification is shown each time the service connects.
            Main.ShowPersistantNotification();
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Only logs the disconnection; no state is reset.
            Console.WriteLine("OnServiceDisconnected");
        }
    }
}
