using System;
using System.Net;
using System.Net.Cache;
using PRIVIVAN;
using System.Text;
using System.ServiceModel;
using System.Windows;
using System.Security;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;

namespace DealerDiagnosticSystem
{
	/// <summary>
	/// A worker used to check internet connectivity.
	/// </summary>
	internal class CheckForInternetWorker : DealerWebServiceWorkerBase
	{
		#region Delegates

		/// <summary>
		/// needcredentials is true when proxy authentication still fails after both Windows and
		/// Basic credentials. error is empty when nothing failed.
		/// </summary>
		public delegate void OnResultDel(bool connected, bool needcredentials, string error);

		#endregion
		#region Constructors

		/// <summary>
		/// Instantiate a new instance of the CheckForInternetWorker class and submit it for asynchronous 
		/// execution.
		/// </summary>		
		public CheckForInternetWorker(OnErrorDel onerror, OnResultDel onresult)
			: base()
		{
			_onError += new OnErrorDel(onerror);
			_onInternetAvailableResult += new OnResultDel(onresult);

			// Set up the BackgroundWorker object 
			_backgroundWorker = new System.ComponentModel.BackgroundWorker();
			_backgroundWorker.WorkerSupportsCancellation = true;
			_backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(_backgroundWorker_DoWork);
			_backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);

			// DoWork runs on another thread from this call on, so both delegates must be attached
			// above.
			_backgroundWorker.RunWorkerAsync();

		}

		#endregion Constructors

		#region Implementation

		/// <summary>
		/// Method that is invoked by the BackgroundWorker object in response to the DoWork
		/// event.   In this method we detect a web proxy, try to authenticate against it if required,
		/// and then check whether the ECU files location is accessible.
		/// Note that this method is executed by a background thread.  Exceptions
		/// that arise here are caught and reported through the result delegate.
		/// </summary>
		/// <param name="sender">event arg</param>
		/// <param name="ev">event arg</param>
		protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs ev)
		{
			// this membmer is never accessed, but can only be set once per thread, so ok place it
			// here
			if (System.Threading.Thread.CurrentThread.Name == null) // can set name only once per thread
			{
				// An existing name is left unchanged here.
				System.Threading.Thread.CurrentThread.Name = "CheckForInternetWorker";
			}

			//uri path pointing to webserver
           
            string error = "";
            try
			{
                // A malformed setting throws here and is reported as no connection.
                Uri testurl = new Uri(DealerDiagnosticSystem.Properties.Settings.Default.ECUFilesLocation);
                Logging.Log.Debug("Checking for web proxy...");
                Uri proxyAddress;

                // proxyAddress is used only when a proxy is reported.
                if (WebMethods.IsWebProxyInUse(testurl, out proxyAddress))
                {
                    Logging.Log.Debug("CheckForInternetWorker.Web proxy detected at: "+proxyAddress.ToString());

                    if (WebMethods.IsWebProxyAuthRequired(testurl))
                    {
                        Logging.Log.Debug("WebMethods.IsWebProxyAuthRequired("+testurl.ToString()+")");

                        // The credential type is switched before each probe, so the web services
                        // use whichever scheme the last probe tried.
                        App.Instance.SetWebServicesProxyCredentialType(HttpProxyCredentialType.Windows);

                        // IE supports only windows authentication
                        WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        // Checks again, now with the default network credentials in place.
                        if (WebMethods.IsWebProxyAuthRequired(testurl))
                        {
                            // windows authentication failed, looks like http proxy has been configured, try simple authentication with stored username & pwd

                            Logging.Log.Debug("windows authentication failed....try using simple http authentication...");

                            App.Instance.SetWebServicesProxyCredentialType(HttpProxyCredentialType.Basic);

                            using (BitLocker bitLocker = BitLocker.Open(DealerDiagnosticSystem.Properties.Resources.img, BitLocker.OpenOption.None))
                            {
                                // The password bytes from the resource are decoded as ASCII. The
                                // salt is passed as raw bytes.
                                using (Encryptor encryptor = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, System.Text.Encoding.ASCII.GetString(bitLocker.ReadValue(BitLocker.Slot.EncryptionPassword)), bitLocker.ReadValue(BitLocker.Slot.EncryptionSalt)))
                                {
                                    String user = DealerDiagnosticSystem.Properties.Settings.Default.ProxyUser;
                                    String pass = DealerDiagnosticSystem.Properties.Settings.Default.ProxyPass;

                                    try
                                    {
                                        //use this one if setup has run at least once since introduction of stringbuilder creation method.
                                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(encryptor.Decrypt(user), encryptor.Decrypt(pass));
                                    }
                                    catch
                                    //if Encryptor.Exception Decryption of byte data failed. is caught, then use the old credential creation method
                                    //or if settings file is newly created
                                    {
                                        //use this one if settings file was just created, because then .Decrypt(...) will throw an exception and "cause the pwd not working" until the install is run a second time.
                                        //in addition the old setup created the settings.config file without a Product Name which allowed the user to remove it
                                        //and reinstall the app without the setup program storing the proper (encrypted) username and pwd in the settings file.
                                        WebRequest.DefaultWebProxy.Credentials = new NetworkCredential(user, pass);
                                    }


                                    // The third probe alone decides _needCredentials. The Windows
                                    // path never sets it.
                                    if (WebMethods.IsWebProxyAuthRequired(testurl))
                                    {
                                        Logging.Log.Debug("simple http authentication failed, need credentials");
                                        _needCredentials = true; 
                                    }
                                    else
                                    {
                                        Logging.Log.Debug("simple http authentication succeeded");
                                        _needCredentials = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logging.Log.Debug("windows authentication succeeded");
                        }
                    }
                    else
                    {
                        Logging.Log.Debug("proxy authentication not required");
                    }
                }
                else
                {
                    Logging.Log.Debug("Web proxy not detected");
                }

				// check if proxy sign-in is required
				if (_needCredentials == false)
				{
                    // The logged value is read before the probe, so it is false on a fresh
                    // instance.
                    Logging.Log.Debug("!_needCredentials, _internetavailable = " + _internetavailable.ToString());

                    // An unreachable URL leaves _internetavailable at its default of false. When
                    // credentials are still needed, this check is skipped.
                    if (WebMethods.IsUrlAccessible(testurl))
                    {
                        _internetavailable = true;
                    }

				}
			}
			catch (Exception ex)
			{
				// handle error
				Logging.Log.DebugException("Error checking for internet.", ex);
				_ex = ex;
				_internetavailable = false;
			}

			error = "";
			// With "A" in _ex and "B" in _web_errmsg, the text is "A, B". With only "B", it is ",
			// B".
			if (_ex != null)
			{
				error = _ex.Message.ToString();
			}
			if (_web_errmsg != null && !_web_errmsg.Equals(""))
			{
				error += ", " + _web_errmsg.ToString();
			}

			// This always runs on the background thread, for success and failure alike.
			_onInternetAvailableResult(_internetavailable, _needCredentials, error);
			// The error went with the result, so the completion handler does not report it again.
			_ex = null;
		}

		#endregion Implementation

		#region Member Variables

		// To signal to MainWindow the result.
		private OnResultDel _onInternetAvailableResult;

        // true if proxy credentials are still required
        private bool _needCredentials;
		// true if this operation is ok to proceed and screen should close, otherwise
		// not available
		private bool _internetavailable;

		#endregion


	}
}
