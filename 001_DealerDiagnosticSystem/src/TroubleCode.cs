/*
 * Represents one diagnostic trouble code. One constructor decodes raw bytes from an ECU response:
 * 4 bytes for Iso14229 engines and 3 otherwise, with the last byte as status. It builds the code
 * text from the first two bytes and looks up the id and description through App.TheDataLayer. The
 * other constructor takes a code number plus SPN, FMI and count. StatusString derives Active or
 * Inactive from status bits or StatusActive depending on the ECU, and GDStatusString maps that
 * result to fixed uppercase text.
 */
using System;
using System.Windows;
using PRIVIVAN.DNL2.Core;
using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem
{
    public class TroubleCode
    {
        [FlagsAttribute]
        public enum DTCStatus
        {
            TestFailed = 1,
            TestFailedThisOperatingCycle = 2,
            PendingDTC = 3,
            ConfirmedDTC = 4,
            TestNotCompletedSinceLastClear = 5,
            TestFailedSinceLastClear = 6,
            TestNotCompletedThisOperatingCycle = 7,
            WarningIndicatorRequest = 8
        }

        private bool _iso;
        private int _id;
        private string _description;
        private DTCStatus _status;
        private string _code;
        private byte[] _rawCode;

        /// <summary>
        /// Indexed by the top two bits of the first raw byte, from 0 to 3.
        /// </summary>
        private string[] codeTypes = {"P", "C", "B", "U"};

        public DTCStatus Status
        {
            get { return _status; }
        }

        public string StatusString
        {
            get { return GetStatusString(); }
        }

        public string GDStatusString
        {
            get { return GetGDStatusString(); }
        }
        public string Description
        {
            get { return _description; }
        }
        public int Id
        {
            get { return _id; }
        }
        public byte[] RawCode
        {
            get { return _rawCode; }
        }

        public string CodeNumber
        {
            get { return _code; }
            set { _code = value; }
        }
        public int SPN { get; set; }
        public byte FMI { get; set; }
        public byte Count { get; set; }
        public bool StatusActive { get; set; }

        public IECU Ecu { get; set; }

        /// <summary>
        /// The code buffer must hold 4 bytes from startOffset for Iso14229 engines and 3 otherwise,
        /// or Array.Copy throws.
        /// </summary>
        public TroubleCode(int startOffset, byte[] code, IECU ecu)
        {
            if (ecu.EngineType == EngineType.Iso14229)
            {
                _iso = true;
            }
            else
            {
                _iso = false;
            }

            _rawCode = _iso ? new byte[4] : new byte[3];

            Array.Copy(code, startOffset, _rawCode, 0, _rawCode.Length);

            _code = CodeFromRaw(_rawCode);
            // The status byte is always the last raw byte: index 3 for ISO and 2 otherwise.
            _status = (DTCStatus)(_iso ? _rawCode[3] : _rawCode[2]);

            // For this ECU type, status bit 0x02 appends "-L"; otherwise bit 0x01 appends "-H".
            // The suffix is added before the lookups, so the database key includes it.
            ECU_Engine_Generic_Legacy_Snow ecu_Snow = ecu as ECU_Engine_Generic_Legacy_Snow;
            if (ecu_Snow != null)
            {
                if (((byte)_status & 0x02) != 0)
                {
                    _code += "-L";
                }
                else if (((byte)_status & 0x01) != 0)
                {
                    _code += "-H";
                }
            }

            _id = App.TheDataLayer.GetTroubleCodeId(_code, ecu.ECUDBIdentifier);
            _description = App.TheDataLayer.GetTroubleCodeDescription(_code, ecu.ECUDBIdentifier, App.TheTool.CurrentVehicleId);
            Ecu = ecu;
        }

        /// <summary>
        /// Leaves Ecu, _rawCode and _status unset. _code comes from the data layer, while the id
        /// and description are looked up by the given codeNumber.
        /// </summary>
        public TroubleCode(string codeNumber, IECU ecu, int spn, byte fmi, byte count)
        {
            SPN = spn;
            FMI = fmi;
            Count = count;
            _code = App.TheDataLayer.GetTroubleCodeFromCodeNumber(codeNumber);
            _id = App.TheDataLayer.GetTroubleCodeId(codeNumber, ecu.ECUDBIdentifier);
            _description = App.TheDataLayer.GetTroubleCodeDescription(codeNumber, ecu.ECUDBIdentifier, App.TheTool.CurrentVehicleId);
        }

        public override string ToString()
        {
            return CodeNumber;
        }

        private string CodeFromRaw(byte[] raw)
        {
            // Example: raw bytes 0x41, 0x23 give "C" (top bits 01), "0" (bits 0x30), "1" (low
            // nibble) and "23", which is "C0123".
            return codeTypes[(raw[0] & 0xC0) >> 6] + ((raw[0] & 0x30) >> 4).ToString() + (raw[0] & 0x0F).ToString("X") + raw[1].ToString("X2");
        }

        /// <summary>
        /// ISO codes are active when status bit 0x80 is set. Non-ISO codes with a non-zero SPN use
        /// StatusActive. Otherwise, ECUDBIdentifier 41 needs both bits 0x60, and all other ECUs
        /// need bit 0x40.
        /// </summary>
        private string GetStatusString()
        {
            string dtcStatus = null;
            if (_iso)
            {
                dtcStatus = ((byte)_status & 0x80) != 0 ?
                    Properties.Resources.Active : Properties.Resources.Inactive;
            }
            else
            {
                if (SPN != 0)
                {
                    dtcStatus = StatusActive ?
                        Properties.Resources.Active : Properties.Resources.Inactive;
                }
                else
                {
                    if (Ecu.ECUDBIdentifier == 41)
                    {
                        if (((byte)_status & 0x60) == 0x60)
                            return Properties.Resources.Active;
                        else
                            return Properties.Resources.Inactive;
                    }

                    if (((byte)_status & 0x40) != 0)
                    {
                        dtcStatus = Properties.Resources.Active;
                    }
                    else
                    {
                        dtcStatus = Properties.Resources.Inactive;
                    }
                }
            }
            return dtcStatus;
        }

        /// <summary>
        /// Converts the localized Active or Inactive text into fixed "ACTIVE" or "INACTIVE". It
        /// returns null if the status matches neither.
        /// </summary>
        private string GetGDStatusString()
        {
            string returnStatus = null;
            string status = GetStatusString();
            if (status.Equals(Properties.Resources.Active))
            {
                returnStatus = "ACTIVE";
            }
            if (status.Equals(Properties.Resources.Inactive))
            {
                returnStatus = "INACTIVE";
            }
            return returnStatus;
        }
    }
}
