using DealerDiagnosticSystem.Models.ECU;

namespace DealerDiagnosticSystem.Model.ECU
{
    /// <summary>
    /// Reflash of the Fentanex gauge (ISO 14229): the ISO gauge sequence on an image the page
    /// hands over whole (hexFile, from the decrypted flash image). The gauge model also uses it to
    /// unlock the gauge before writes that need security access.
    /// </summary>
    public class FentanexGaugeReflash : GaugeIsoReflash
    {
        public FentanexGaugeReflash(IECU theecu)
            : base(theecu)
        {
        }

        /// <summary>
        /// The image to flash: page 0 the application, page 1 the calibration.
        /// </summary>
        public new HexFile hexFile
        {
            get { return base.hexFile; }
            set { base.hexFile = value; }
        }

        /// <summary>
        /// The Fentanex dealer id of the reflash authorization.
        /// </summary>
        public string DealerId { get; set; }

        /// <summary>
        /// Requests a seed and sends its key (security access 27 01 / 27 02).
        /// </summary>
        public void UnlockECU()
        {
            SecurityUnlock();
        }
    }
}
