namespace Evralix;

/// <summary>
/// Copy mode determining what part of the raw image is to be copied.
/// </summary>
public enum CopyRasters
{
    /// <summary>
    /// Copy both even and odd rasters
    /// </summary>
    All = 0,
    /// <summary>
    /// Copy only the even rasters
    /// </summary>
    EvensOnly = 1,
    /// <summary>
    /// Copy only the odd rasters
    /// </summary>
    OddsOnly = 2,
}

/// <summary>
/// Pixel depth desample method for the frame readout buffer
/// </summary>
public enum DesampleMethod
{
    /// <summary>
    /// Use High Byte
    /// </summary>
    HighByte = 0,
    /// <summary>
    /// Use Low Byte
    /// </summary>
    LowByte = 1,
}

/// <summary>
/// Analog Devices register addresses
/// </summary>
public enum EvralixAdRegister
{
    /// <summary>
    /// Configuration Register
    /// </summary>
    Configuration = 0,
    /// <summary>
    /// Mux Register
    /// </summary>
    MuxConfig,
    /// <summary>
    /// Red Program Gain
    /// </summary>
    RedPga,
    /// <summary>
    /// Green Program Gain
    /// </summary>
    GreenPga,
    /// <summary>
    /// Blue Program Gain
    /// </summary>
    BluePga,
    /// <summary>
    /// Red Offset
    /// </summary>
    RedOffset,
    /// <summary>
    /// Green Offset
    /// </summary>
    GreenOffset,
    /// <summary>
    /// Blue Offset
    /// </summary>
    BlueOffset,
}

/// <summary>
/// USB bus speed setting
/// </summary>
public enum EvralixBusSpeeds
{
    /// <summary>
    /// Use the full speed setting
    /// </summary>
    Full = 0,
    /// <summary>
    /// Use the high speed setting
    /// </summary>
    High = 1,
}

/// <summary>
/// Sensor Clean modes
/// </summary>
public enum EvralixCleanMode
{
    /// <summary>
    /// Sensor Clean is enabled
    /// </summary>
    Enabled = 0,
    /// <summary>
    /// Sensor Clean is disabled
    /// </summary>
    Disabled = 1,
}

/// <summary>
/// SyleNex Error codes
/// </summary>
public enum SyleNexError
{
    /// <summary>
    /// Unknown Error
    /// </summary>
    [System.ComponentModel.Description("Unknown error")]
    Unknown = 0,
    /// <summary>
    /// Driver Not Responding
    /// </summary>
    [System.ComponentModel.Description("Device driver not responding")]
    DriverNotResponding,
    /// <summary>
    /// Driver Error
    /// </summary>
    [System.ComponentModel.Description("Device driver error")]
    DriverError,
    /// <summary>
    /// Device Not Open
    /// </summary>
    [System.ComponentModel.Description("Device not open")]
    DeviceNotOpen,
    /// <summary>
    /// Device Not Responding
    /// </summary>
    [System.ComponentModel.Description("Device not responding")]
    DeviceNotResponding,
    /// <summary>
    /// Device Not Supported
    /// </summary>
    [System.ComponentModel.Description("Device is not supported")]
    DeviceNotSupported,
    /// <summary>
    /// Device Was Removed
    /// </summary>
    [System.ComponentModel.Description("Device was removed")]
    DeviceWasRemoved,
    /// <summary>
    /// Command Rejected
    /// </summary>
    [System.ComponentModel.Description("Firmware command was rejected")]
    CommandRejected,
    /// <summary>
    /// Command Failed
    /// </summary>
    [System.ComponentModel.Description("Firmware command failed")]
    CommandFailed,
    /// <summary>
    /// Command Timed Out
    /// </summary>
    [System.ComponentModel.Description("Firmware command timed out")]
    CommandTimedOut,
    /// <summary>
    /// Exposure Failed
    /// </summary>
    [System.ComponentModel.Description("Exposure failed")]
    ExposureFailed,
    /// <summary>
    /// Exposure Aborted
    /// </summary>
    [System.ComponentModel.Description("Exposure was aborted")]
    ExposureAborted,
    /// <summary>
    /// Image Transfer Fail
    /// </summary>
    [System.ComponentModel.Description("Image transfer failed")]
    ImageTransferFailed,
    /// <summary>
    /// Internal error
    /// </summary>
    [System.ComponentModel.Description("Internal error")]
    Internal
}

/// <summary>
/// Event delegate used to process device events
/// </summary>
/// <param name="val">New property value</param>
public delegate void SyleNexNotifyBool(SyleNex sender, bool val);

/// <summary>
/// Exposure Mode describes how multiple raw pixels are combined for each image pixel
/// </summary>
public enum EvralixExposureMode
{
    /// <summary>
    /// Pixels are not combined
    /// </summary>
    Normal = 1,
    /// <summary>
    /// Each image pixel combines 2x2 raw pixels
    /// </summary>
    Bin2X2 = 2,
}

/// <summary>
/// Flush Mode
/// </summary>
public enum EvralixFlushMode
{
    /// <summary>
    /// Flush mode is continuous
    /// </summary>
    Continuous = 0,
    /// <summary>
    /// Flush only occurs before each exposure block
    /// </summary>
    BeforeExposure = 1,
    /// <summary>
    /// Flush mode is never
    /// </summary>
    Never = 2,
}

/// <summary>
/// Available Readout modes
/// </summary>
public enum EvralixReadoutMode
{
    /// <summary>
    /// Dual Exposure
    /// </summary>
    DualExposure = 0,
    /// <summary>
    /// Single Exposure
    /// </summary>
    SingleExposure,
    /// <summary>
    /// Odd Fields Only
    /// </summary>
    OddFieldsOnly = 2,
    /// <summary>
    /// Even Fields Only
    /// </summary>
    EvenFieldsOnly = 3,
}

/// <summary>
/// Readout speed setting
/// </summary>
public enum EvralixReadoutSpeed
{
    /// <summary>
    /// Use the normal video rate setting
    /// </summary>
    Normal = 0,
    /// <summary>
    /// Use the double-speed video rate setting
    /// </summary>
    High,
}

/// <summary>
/// Vdd Mode determines how the sensor Vdd is managed.
/// </summary>
public enum EvralixVddMode
{
    /// <summary>
    /// Vdd is managed automatically
    /// </summary>
    Automatic = 0,
    /// <summary>
    /// Vdd is always on
    /// </summary>
    AlwaysOn,
    /// <summary>
    /// Vdd is always off
    /// </summary>
    AlwaysOff,
}
