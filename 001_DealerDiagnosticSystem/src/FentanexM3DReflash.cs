namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Reflash of the Fentanex M3D engine controller: the M3D sequence with the Fentanex key
    /// function. The page sets the image (imgFile) and its calibration id from the decrypted
    /// flash image.
    /// </summary>
    public class FentanexM3DReflash : M3DReflash
    {
        public FentanexM3DReflash(IECU theecu)
            : base(theecu)
        {
        }

        /// <summary>
        /// The calibration id the flash image carries.
        /// </summary>
        public byte[] CalID { get; set; }

        protected override void securityAccess()
        {
            FentanexM3DSecurity security = new FentanexM3DSecurity(ecu, DevelMode);
            security.securityAccess(FentanexM3DSecurity.SecurityAccessLevel.Customer3);
        }
    }
}
