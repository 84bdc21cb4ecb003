/*
 * Lists the 16-bit command codes that can be issued to the device. Every value is distinct, so a
 * ushort maps to at most one name, and Null is zero, which makes it the enum's default value.
 */
namespace MC4Device_Host
{
    /// <summary>
    /// Defines the commands valid for issuing to the device.
    /// Do not confuse with the MC4DASMessageType.
    /// </summary>
    public enum MC4DeviceCommandType : ushort
    {
        // Device commands
        ResetFlowArchive = 0x80E8,
        ResetEventArchive = 0x80E9,
        ClearLuiAccessCode = 0xAD98,
        AdoptInstalledTCR = 0xB568,
        ForceIntSysMeasurements = 0x1CCE,
        StoreFactoryCal = 0x1CD1,
        AOCSystemCommand = 0x20B9,
        SetAnalogMode = 0x20D0,
        SetAnalogOffset = 0x20D1,
        SetAnalogScale = 0x20D2,
        ResetAnalogCalibration = 0x20D3,
        /// <summary>
        /// The _modbus variants have their own codes, 0x20DB and 0x20DC, apart from 0x20D1 and
        /// 0x20D2, so the two sets are not interchangeable.
        /// </summary>
        SetAnalogOffset_modbus = 0x20DB,
        SetAnalogScale_modbus = 0x20DC,
        BleFactoryActivate = 0x265C,
        BleFactorySettings = 0x265E,
        BleClearPairings = 0x2660,
        KeypadSimulation = 0x26B6,
        SetRealDate_NV = 0x271B,
        DisplayLcdTestPattern = 0x1B58,
        HartWriteProtect = 0xFA01,
        HartDeviceArmed = 0xFA02,
        SimulateFreqInput = 0xFDE8,
        LoadGrandTotal = 0x7533,

        PresetMeterKit = 0x765D,

        // Device commands
        Null = 0x0000,
        GenerateSecuritySeed = 0x19AF,
        ValidateSecurityKey = 0x1A77,
        SoftReset = 0x9C68,
        SetRealDate = 0x2711,
        SetRealTime = 0x2712,
        PublishPollingRecords = 0x4E20,
        CreatePartialRecords = 0x4E34,
        AcknowledgeDeviceAlarms = 0x1388,
        ResetPortStats = 0x1770,
        LoadDefaults_All = 0x9C40,
        LoadDefaults_NotPorts = 0x9C41,
        LoadDefaults_Select = 0x9C42,
        ResetAllGrandTotals = 0x7530,
        ResetGrandTotal = 0x7531,
        /// <summary>
        /// Int32 and Float presets are separate codes, 0x7535 and 0x7537.
        /// </summary>
        PresetGrandTotal_Int32 = 0x7535,
        PresetGrandTotal_Float = 0x7537,

        /// <summary>
        /// ResetMeterKit (0x765C) sits next to PresetMeterKit (0x765D) numerically but not in the
        /// listing.
        /// </summary>
        ResetMeterKit = 0x765C,
        ClearTurbineHealth = 0x7663,

    }
}
