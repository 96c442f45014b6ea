using System;

namespace DealerDiagnosticSystem {
  /// <summary>
  /// the memory area(s) to be flashed
  /// </summary>
  public enum FlashType : byte {
    /// <summary>
    /// The numeric values are part of the byte-sized contract and must stay as they are.
    /// </summary>
    AppAndCal = 0,
    AppOnly = 1,
    CalOnly = 2,
    // names the reflash classes and pages use for the same areas
    FullFlash = AppAndCal,
    All = AppAndCal,
    APPandTbls = AppAndCal,
    AppPlusBoot = AppAndCal,
    Program = AppAndCal,
  }

  /// <summary>
  /// the unit generation
  /// </summary>
  public enum Unit_Type {
    Gen1 = 1,
    Gen2 = 2,
    /// <summary>
    /// Gen5 has the value 3, so the enum value is not the generation number.
    /// </summary>
    Gen5 = 3,
    Unknown = 0,
    NONE = Unknown,
    NULL_UNIT = Unknown,
    GS400 = 4,
    International = 5,
    Selrozo = 6,
    UNIT_CDC = 7,
  }

  /// <summary>
  /// the states of a flash operation
  /// </summary>
  public enum flashState : byte {
    None = 0,
    Setup = 1,
    Erase = 2,
    Write = 3,
    Verify = 4,
    Done = 5,
    KeyOn = 6,
    KeyOff = 7,
    /// <summary>
    /// Error sits at the byte maximum, apart from the ordered progress steps; KeyOn and KeyOff come
    /// after Done, so the numeric order does not follow the flash order.
    /// </summary>
    Error = 255,
    // the steps under the names the reflash classes give them; their last step is Done
    Connecting = 8,
    Entry = 9,
    Init = 10,
    Start = 11,
    StartSession = 12,
    Preflash = 13,
    PreFlashStatus = 14,
    EnteringProgram = 15,
    initial_setup = 16,
    Program = Write,
    Complete = Done,
    Finish = Done,
    Finished = Done,
    Stop = Done,
    Exit = Done,
    PostFlashStatus = Done,
  }

  /// <summary>
  /// abstraction of images to be reflashed into an ECU
  /// </summary>
  public interface IReflash {
    /// <summary>Event raised to indicate the progress of a flash.</summary>
    event ProgressHandler Progress;
    /// <summary>Event raised to indicate an error from the flash.</summary>
    event ErrorHandler Error;

    /// <summary>
    /// the FlashType (AppOnly, CALOnly,...) of this image and ECU
    /// </summary>
    FlashType Type{get;set;}
    
    //currently used for choosing Gen, but may be expanded for other things
    Unit_Type UnitType{get;set;}

    /// <summary> A gauge to indicate progressive download hardware status.</summary>
    bool FlashInProgress { get; }
    /// <summary>
    /// The name of the calibration to flash.
    /// </summary>
    string CalName { get; set; }

    /// <summary>Initiate the flash of the ECU.</summary>
    void BeginFlash();
    /// <summary>Abort a currently running flash of the ECU.</summary>
    void AbortFlash();
    /// <summary>Indicate the image to download. Check for validity.</summary>
    /// <param name="fileName">the fully qualified image file to download</param>
    void LoadImgFile(string fileName);

    /// <summary>Indicate the image to download. Check for validity.</summary>
    /// <param name="fileName">the fully qualified image file to download</param>
    /// <param name="filetype">
    /// indicates the memory to be download (Application, Calibration or both)
    /// </param>
    void LoadImgFile(string fileName, FlashType filetype);

    /// <summary>(Re-/)Calculate the FlashImage.</summary>
    /// <param name="calName">name of the to be flashed calibration or zero (if not supported) to disable cal flash.</param>
    /// <param name="outFileName">a fully qualified file to write the image - for debugging purposes.</param>
    void SetFlashImage(string calName, string outFileName = "");
    

    }
}
