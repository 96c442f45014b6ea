/*
 * Looks up a vehicle by VIN through a web service and turns the positional JSON string array it
 * returns into a dictionary with named keys. The constructor stores the VIN and the callbacks,
 * then starts a BackgroundWorker right away. DoWork builds a GET query from the stored dealer
 * number and the VIN, reads the array, and maps the fixed indexes 2 through 49 to fixed keys. The
 * result callback receives that dictionary for every parsed reply, and the dictionary is empty
 * when the status is not OK. Exceptions go to the error callback, and both callbacks run on the
 * worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// The webservice worker designed to call the diagnostic web service to request vehicle information
    /// from a vin
    /// </summary>
    internal class VehicleIdWebServiceWorker : DealerWebServiceWorkerBase
    {
        #region Delegates

        /// <summary>
        /// A key appears only when its array position was present and non-null, so a reader should
        /// test for a key rather than expect every one of them.
        /// </summary>
        public delegate void OnResultDel(Dictionary<string,string> vehicleinfo);
        #endregion
        #region Private Fields
        private OnResultDel _onVerifyVINCheckResult;
        private string _vin;
        /// <summary>
        /// A few mapped values are also kept in these fields; the dictionary given to the callback
        /// holds the same strings.
        /// </summary>
        private string _mfgNum;
        private string _magOffset;
        private string _ptoOffset;
        private string _oilpumpOffset;
        private string _pin;

        #endregion

        #region Public/Internal Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        ///<param name="onerror">Error handler</param>
        /// <param name="onresult">Callback</param>
        /// <param name="vin">Vehicle identification number</param>
        /// 
        public VehicleIdWebServiceWorker(OnErrorDel onerror, OnResultDel onresult, string vin)
        {
            // The VIN is used as given; it is placed in the query string unchanged.
            _vin = vin;
             
            _mfgNum = "";
            _onError += onerror;
            _onVerifyVINCheckResult += onresult;

            // The worker is created per instance and started at the end of the constructor, so
            // each object performs a single lookup.
            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
           
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += _backgroundWorker_DoWork;
            _backgroundWorker.RunWorkerCompleted += _backgroundWorker_RunWorkerCompleted;
            _backgroundWorker.RunWorkerAsync(); 
            
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Separate thread to wait for a response from the service and then update the UI
        /// </summary>
        protected override void _backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs ev)
        {
            // A thread's Name can be set only once, and pool threads are reused, so it is assigned
            // only while still null.
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "VehicleIdWebServiceWorker";

            // These are cleared before the request so that a non-OK status or exception does not
            // leave an older value in them.
            _web_errmsg = "";
            _mfgNum = "";

            Logging.Log.Debug("VehicleIdWebServiceWorker doWork");
            try
            {
                // The dealer number comes from stored system information, not from the constructor
                // arguments.
                string dealerinfo = SystemInfo.StoredSysInfo()["DealerNumber"];
                Logging.Log.Debug("VehicleIdWebServiceWorker doWork calling GetVehicleId " + dealerinfo + " " + _vin);

                string req = DealerDiagnosticSystem.Properties.Settings.Default.VehicleIdUrl;
                // This yields the configured URL followed by, for example,
                // ?dealernumber=D100&vin=V1.
                req += "?dealernumber=" + dealerinfo + "&vin=" + _vin;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(req);

                // Timeout is in milliseconds, so the limit is 100 seconds before GetResponse
                // throws.
                httpWebRequest.Timeout = 100000;

                httpWebRequest.ContentType = "application/json";

                var httpResponse = httpWebRequest.GetResponse();
                string[] lastcal = null;
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    // The reply is expected to be a flat JSON array of strings whose meaning
                    // depends only on position.
                    lastcal = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(result);
                    Logging.Log.Debug("VehicleIdWebServiceWorker doWork GetVehicleId returned");
                }


                // If the body was JSON null, lastcal is null and this Join throws, so the catch
                // reports it through the error callback.
                Logging.Log.Trace("ACVehicleIdService.GetVehicleId(" + dealerinfo + ", " + _vin + ") responded with " + string.Join(", ", lastcal));
                string status = lastcal[0];
                Dictionary<string,string> vehicleinfo = new Dictionary<string,string>();
                // On a non-OK status no keys are added, yet the empty dictionary is still passed
                // to the result callback below; the status text is kept only in _web_errmsg.
                if (!status.Equals("OK"))
                {
                    _web_errmsg = "Error response from message service in LookupVehicleId:" + status;
                }
                else
                {
                    // Each index is read only when the array is long enough and the entry is
                    // non-null. For example, the 5-element OK reply ["OK", a, "M1", null, "7"]
                    // gives mfgnum=M1 and magoffset=7, with no pin key. Index 1 is not mapped.
                    if ((lastcal.Length > 2) && (lastcal[2] != null))
                    {
                        _mfgNum = lastcal[2];
                        // Each key literal is distinct and the dictionary is new on every run, so
                        // Add never meets a duplicate key.
                        vehicleinfo.Add("mfgnum", _mfgNum);
                    }

                    if ((lastcal.Length > 3) && (lastcal[3] != null))
                    {
                        _pin = lastcal[3];
                        vehicleinfo.Add("pin", _pin);
                    }

                    if ((lastcal.Length > 4) && (lastcal[4] != null))
                    {
                        _magOffset = lastcal[4];
                        vehicleinfo.Add("magoffset", _magOffset);
                    }


                    if ((lastcal.Length > 5) && (lastcal[5] != null))
                    {
                        _ptoOffset = lastcal[5];
                        vehicleinfo.Add("ptooffset", _ptoOffset);
                    }


                    if ((lastcal.Length > 6) && (lastcal[6] != null))
                    {
                        _oilpumpOffset = lastcal[6];
                        vehicleinfo.Add("oilpumpoffset", _oilpumpOffset);
                    }

                    if ((lastcal.Length > 7) && (lastcal[7] != null))
                    {
                        // From index 7 onward, values go only into the dictionary and not into
                        // fields.
                        vehicleinfo.Add("color", lastcal[7]);
                    }

                    if ((lastcal.Length > 8) && (lastcal[8] != null))
                    {
                        vehicleinfo.Add("dealerName", lastcal[8]);
                    }

                    if ((lastcal.Length > 9) && (lastcal[9] != null))
                    {
                        vehicleinfo.Add("dealerNumber", lastcal[9]);
                    }

                    if ((lastcal.Length > 10) && (lastcal[10] != null))
                    {
                        vehicleinfo.Add("delivery", lastcal[10]);
                    }

                    if ((lastcal.Length > 11) && (lastcal[11] != null))
                    {
                        vehicleinfo.Add("demoUnit", lastcal[11]);
                    }

                    if ((lastcal.Length > 12) && (lastcal[12] != null))
                    {
                        vehicleinfo.Add("engineCCs", lastcal[12]);
                    }

                    if ((lastcal.Length > 13) && (lastcal[13] != null))
                    {
                        vehicleinfo.Add("engineFuel", lastcal[13]);
                    }

                    if ((lastcal.Length > 14) && (lastcal[14] != null))
                    {
                        vehicleinfo.Add("engineHP", lastcal[14]);
                    }

                    if ((lastcal.Length > 15) && (lastcal[15] != null))
                    {
                        vehicleinfo.Add("engineNumberOfCylinders", lastcal[15]);
                    }

                    if ((lastcal.Length > 16) && (lastcal[16] != null))
                    {
                        vehicleinfo.Add("engineSerial", lastcal[16]);
                    }

                    if ((lastcal.Length > 17) && (lastcal[17] != null))
                    {
                        vehicleinfo.Add("extendedWarrantyProvider", lastcal[17]);
                    }

                    if ((lastcal.Length > 18) && (lastcal[18] != null))
                    {
                        vehicleinfo.Add("extendedWarrantyText", lastcal[18]);
                    }

                    if ((lastcal.Length > 19) && (lastcal[19] != null))
                    {
                        vehicleinfo.Add("extraEarlyCustomer", lastcal[19]);
                    }

                    if ((lastcal.Length > 20) && (lastcal[20] != null))
                    {
                        vehicleinfo.Add("gvwr", lastcal[20]);
                    }

                    if ((lastcal.Length > 21) && (lastcal[21] != null))
                    {
                        vehicleinfo.Add("keyCode", lastcal[21]);
                    }

                    if ((lastcal.Length > 22) && (lastcal[22] != null))
                    {
                        // manufacturingNumber (index 22) is a separate key from mfgnum (index 2),
                        // and both can be present.
                        vehicleinfo.Add("manufacturingNumber", lastcal[22]);
                    }

                    if ((lastcal.Length > 23) && (lastcal[23] != null))
                    {
                        vehicleinfo.Add("model", lastcal[23]);
                    }

                    if ((lastcal.Length > 24) && (lastcal[24] != null))
                    {
                        vehicleinfo.Add("modelDescription", lastcal[24]);
                    }

                    if ((lastcal.Length > 25) && (lastcal[25] != null))
                    {
                        vehicleinfo.Add("modelMake", lastcal[25]);
                    }

                    if ((lastcal.Length > 26) && (lastcal[26] != null))
                    {
                        vehicleinfo.Add("modelYear", lastcal[26]);
                    }

                    if ((lastcal.Length > 27) && (lastcal[27] != null))
                    {
                        vehicleinfo.Add("numberOfPassengers", lastcal[27]);
                    }

                    if ((lastcal.Length > 28) && (lastcal[28] != null))
                    {
                        vehicleinfo.Add("posrPin", lastcal[28]);
                    }

                    if ((lastcal.Length > 29) && (lastcal[29] != null))
                    {
                        vehicleinfo.Add("posrRequired", lastcal[29]);
                    }

                    if ((lastcal.Length > 30) && (lastcal[30] != null))
                    {
                        vehicleinfo.Add("productType", lastcal[30]);
                    }

                    if ((lastcal.Length > 31) && (lastcal[31] != null))
                    {
                        vehicleinfo.Add("registeredUnit", lastcal[31]);
                    }

                    if ((lastcal.Length > 32) && (lastcal[32] != null))
                    {
                        vehicleinfo.Add("selectedPromotionCode", lastcal[32]);
                    }

                    if ((lastcal.Length > 33) && (lastcal[33] != null))
                    {
                        vehicleinfo.Add("serial", lastcal[33]);
                    }

                    if ((lastcal.Length > 34) && (lastcal[34] != null))
                    {
                        vehicleinfo.Add("shippingWeight", lastcal[34]);
                    }

                    if ((lastcal.Length > 35) && (lastcal[35] != null))
                    {
                        vehicleinfo.Add("specialServicesUnit", lastcal[35]);
                    }

                    if ((lastcal.Length > 36) && (lastcal[36] != null))
                    {
                        // The VIN sent back by the service is stored under vin as returned.
                        vehicleinfo.Add("vin", lastcal[36]);
                    }

                    if ((lastcal.Length > 37) && (lastcal[37] != null))
                    {
                        vehicleinfo.Add("bulletins", lastcal[37]);
                    }

                    // Indexes 38 through 47 hold the customer's identity and address in a fixed
                    // order; any shift in the service's array would place values under the wrong
                    // keys.
                    if ((lastcal.Length > 38) && (lastcal[38] != null))
                    {
                        vehicleinfo.Add("customernumber", lastcal[38]);
                    }

                    if ((lastcal.Length > 39) && (lastcal[39] != null))
                    {
                        vehicleinfo.Add("customerfirstname", lastcal[39]);
                    }

                    if ((lastcal.Length > 40) && (lastcal[40] != null))
                    {
                        vehicleinfo.Add("customermiddlename", lastcal[40]);
                    }

                    if ((lastcal.Length > 41) && (lastcal[41] != null))
                    {
                        vehicleinfo.Add("customerlastname", lastcal[41]);
                    }

                    if ((lastcal.Length > 42) && (lastcal[42] != null))
                    {
                        vehicleinfo.Add("customerstreet", lastcal[42]);
                    }

                    if ((lastcal.Length > 43) && (lastcal[43] != null))
                    {
                        vehicleinfo.Add("customerbox", lastcal[43]);
                    }

                    if ((lastcal.Length > 44) && (lastcal[44] != null))
                    {
                        vehicleinfo.Add("customercity", lastcal[44]);
                    }

                    if ((lastcal.Length > 45) && (lastcal[45] != null))
                    {
                        vehicleinfo.Add("customerstate", lastcal[45]);
                    }

                    if ((lastcal.Length > 46) && (lastcal[46] != null))
                    {
                        vehicleinfo.Add("customerzip", lastcal[46]);
                    }

                    if ((lastcal.Length > 47) && (lastcal[47] != null))
                    {
                        vehicleinfo.Add("customercountry", lastcal[47]);
                    }

                    if ((lastcal.Length > 48) && (lastcal[48] != null))
                    {
                        // Dates are passed on as the raw strings from the reply, without parsing.
                        vehicleinfo.Add("salesdate", lastcal[48]);
                    }

                    if ((lastcal.Length > 49) && (lastcal[49] != null))
                    {
                        vehicleinfo.Add("warrantyexpiredate", lastcal[49]);
                    }

                }
                // This runs for both OK and non-OK statuses, on the worker thread.
                _onVerifyVINCheckResult(vehicleinfo);

            }
            catch (Exception ex)
            {
                // The message is kept in _web_errmsg as well as passed to the error callback.
                _web_errmsg = ex.Message;
                Logging.Log.DebugException("Error in LookupVehicleId.", ex);
                _onError(_web_errmsg, ex);
            }
        }



        #endregion
    }
}
