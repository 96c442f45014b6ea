using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Custom <c>EventArgs</c> that hold a String error message.
    /// <para>
    /// This class is used for the <c>OnUserLogin</c> event of the
    /// <c>Authentication</c> class.
    /// </para>
    /// </summary>
    public class AuthenticationEventArgs : EventArgs
    {
        public string ErrorMessage { get; private set; }

        public AuthenticationEventArgs(string msg)
        {
            ErrorMessage = msg;
        }
    }

    /// <summary>
    /// The <c>Authentication</c> class provides functions used for authenticating the user
    /// with the feature lock web service.
    /// <para>
    /// <code language="C#">
    /// Authentication r = new Authentication();
    /// r.Login("user", "pass");
    /// </code>
    /// </para>
    /// </summary>
    public class Authentication
    {
        string _errmsg;
        string _featurelock_desc;
        FeatureLockAuthorizationDealerWebServiceWorker _featureLockAuthorization;

        public string UserName { get; private set; }
        public bool UserLoggedIn { get; private set; }

        public event EventHandler<EventArgs> OnUserLogin = delegate { };

        /// <summary>
        /// The constructor of the <c>Authentication</c> class
        /// <para>
        /// <code language="C#">
        /// Authentication r = new Authentication();
        /// </code>
        /// </para>
        /// </summary>
        public Authentication()
        {
            _featurelock_desc = "";
            _errmsg = "";
        }
        
        /// <summary>
        /// The <c>Login</c> function
        /// <para>
        /// <code language="C#">
        /// r.Login("user", "pass");
        /// </code>
        /// </para>
        /// </summary>
        public void Login(string username, string password)
        {
            _errmsg = "";
            Logging.Log.Trace("Attempting to login to server with user: " + username);
            // Both the name and the password need at least two characters. A null for either
            // throws NullReferenceException here.
            if (username.Length > 1 && password.Length > 1)
            {
                string dealerWebServiceGUID = SystemInfo.SoftwareRegistrationGUID();
                // The result arrives later through the two callbacks. UserName is never set by
                // this method.
                _featureLockAuthorization = new FeatureLockAuthorizationDealerWebServiceWorker(dealerWebServiceGUID, username, password, OnFeatureLockAuthorizationError, OnFeatureLockAuthorizationResult);
            }
            else
            {
                throw new AuthenticationException(this, Properties.Resources.UsernameOrPasswordIncorrect);
            }
        }
        
        /// <summary>
        /// response         = string   // "OK" when the login was accepted.
        /// featurelock      = string   // The feature lock description for the user.
        /// expiration       = DateTime // The expiration of the feature lock.
        /// </summary>
        private void OnFeatureLockAuthorizationResult(string response, string featurelock, DateTime expiration)
        {
            try
            {
                // A null response is ignored with no event, so the caller is never notified.
                if (response != null)
                {
                    if (response.Equals("OK"))
                    {
                        UserLoggedIn = true;
                        _featurelock_desc = featurelock;

                        // Stores the feature lock expiration in the system info.
                        Dictionary<string, string> sysinfo = SystemInfo.StoredSysInfo();
                        // Expiration is stored with ToString using the current culture, so reading
                        // it back must parse it with the same culture.
                        sysinfo["FeatureLockExpirationDateTime"] = expiration.ToString();
                        SystemInfo.UpdateSystemInfo(sysinfo);
                        OnUserLogin(this, EventArgs.Empty);
                    }
                    else
                    {
                        // Reported once through OnUserLogin, as the error callback reports.
                        OnUserLogin(this, new AuthenticationEventArgs(Properties.Resources.UsernameOrPasswordIncorrect));
                    }
                }
            }
            catch(Exception ex)
            {
                Logging.Log.DebugException("Could not get authorization from web service.", ex);
                OnUserLogin(this, new AuthenticationEventArgs(ex.Message));
            }
        }

        private void OnFeatureLockAuthorizationError(string errmsg, Exception e)
        {
            if (e != null)
            {
                // If the endpoint is unreachable, the app switches to offline mode and the
                // identify page opens. No login event is raised.
                if (e.GetType() == typeof(System.ServiceModel.EndpointNotFoundException))
                {
                    App.Instance.InternetEnabled = false;
                    App.TheMainWindow.OpenIdentifyPage(true);
                    return;
                }
                else
                {
                    _errmsg = errmsg;
                    OnUserLogin(this, new AuthenticationEventArgs(_errmsg));
                }
            }
            else
            {
                _errmsg = errmsg;
                OnUserLogin(this, new AuthenticationEventArgs(_errmsg));
            }
        }
        
        /// <summary>
        /// The <c>Logout</c> function
        /// <para>
        /// <code language="C#">
        /// r.Logout();
        /// </code>
        /// </para>
        /// </summary>
        public void Logout()
        {
            if (UserLoggedIn)
            {
                UserName = "";
                UserLoggedIn = false;
            }
        }
        
        /// <summary>
        /// This function returns the feature lock description received at login.
        /// </summary>
        public string RequestFeatureLock()
        {
            if (UserLoggedIn)
            {
                return _featurelock_desc;
            }
            else
            {
                return "";
            }
        }

        public class AuthenticationException : Exception
        {
            /// <summary>
            /// Custom Exception that hold the type of Authentication 
            /// that failed.
            /// </summary>
            public AuthenticationException(Authentication sender, string msg) : base(msg)
            {
                Logging.Log.DebugException("New AuthenticationException. " + msg, this);
                AuthenticationEventArgs args = new AuthenticationEventArgs(msg);
                sender.OnUserLogin(this, args);
            }
        }
    }
}
