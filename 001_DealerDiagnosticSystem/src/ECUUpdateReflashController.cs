/*
 * Holds the state an ECU update page works with: the page itself, the chosen ECU, VIN, model
 * number, reflash file name and calibration name, plus a procedure state number that
 * setProcedureState only stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    public class ECUUpdateReflashController
    {
        private PageECUUpdate _page;
        private int _procedureState;
        private string _VIN;
        private string _ModelNumber;
        private string _ReflashFilename;
        private string _calname;
        private IECU _selectedECU;

        public PageECUUpdate Page
        {
            set { _page = value; }
            get { return _page; }
        }

        public IECU SelectedECU
        {
            get { return _selectedECU; }
            set { _selectedECU = value; }
        }

        public String VIN
        {
            get { return _VIN; }
            set { _VIN = value; }
        }

        public String ModelNumber
        {
            get { return _ModelNumber; }
            set { _ModelNumber = value; }
        }

        public String ReflashFilename
        {
            get { return _ReflashFilename; }
            set { _ReflashFilename = value; }
        }

        public String CalName
        {
            get { return _calname; }
            set { _calname = value; }
        }

        public ECUUpdateReflashController(PageECUUpdate page)
        {
            _page = page;
        }

        /// <summary>
        /// The connected units that can be reflashed (both pages list them to choose from).
        /// </summary>
        public static List<IECU> ReflashableECUs()
        {
            List<IECU> reflashable = new List<IECU>();
            ArrayList ecus = App.TheTool.ECUs;
            // Locking the shared ECU list keeps it from changing mid-enumeration only against code
            // that locks the same list; the result is a new list, so callers can use it after the
            // lock is released.
            lock (ecus)
            {
                foreach (IECU ecu in ecus)
                {
                    // Null entries and units with no Reflash object are left out.
                    if (ecu != null && ecu.Reflash != null)
                        reflashable.Add(ecu);
                }
            }
            return reflashable;
        }

        public void setProcedureState(int state)
        {
            _procedureState = state;
            
        }

    }
}
