/*
 * Holds the program's shared fixed values: delay lengths, configuration and database key strings,
 * bit masks over 32-bit words, and enums that other code casts raw device numbers into for
 * display, as EncoderDump does with PROTOCOLS and ADC_TYPES. Only PACKET_VERSION is computed at
 * run time, from the running application's product version.
 */
namespace QuateTec {

using System.Windows.Forms;

/// <summary>
/// Summary description for Constants.
/// </summary>
public static class Constants {
    /// <summary>
    /// 8192 is 2 to the 13th and 32768 is 2 to the 15th; being internal, these are visible only
    /// inside this assembly and to the Tests assembly named in InternalsVisibleTo.
    /// </summary>
    internal const uint EA_Resolution__12 = 8192;
    internal const uint EA_Resolution__14 = 32768;

    /// <summary>
    /// The largest delay, 5000, fits easily in a short. Const values are copied into calling code
    /// at compile time, so a change here reaches another assembly only after that assembly is
    /// rebuilt.
    /// </summary>
    public const short Delay_After_ClosePort = 1000; // [ms]
    public const short Minimal_Delay_After_NanoMIC_Configuration = 500; // [ms]
    public const short Minimal_Delay_After_Power_OFF = 250; // [ms]
    public const short Minimal_Delay_After_Power_OFF_Burning = 1000; // [ms]
    public const short Minimal_Delay_After_Power_OFF__VLZ = 3000; // [ms]
    public const short Minimal_Delay_After_Power_ON = 250;   // [ms]
    public const short Minimal_Delay_After_Power_ON__VLH = 700; // [ms]
    public const short Minimal_Delay_After_Power_ON__VLZ = 5000; // [ms]
    public const short Minimal_Delay_After_Power_ON__FW_9 = 700;   // [ms]
    public const short Minimal_Delay_After_Power_ON__SSi_II = 1000; // [ms]
    public const short Minimal_Delay_After_Power_ON_Burning = 1500;   // [ms]
    public const short Minimal_Delay_After_SW_Reset = 2000; // [ms]
    public const short Minimal_Delay_After_SW_Reset__VLH = 3000; // [ms]
    public const short Delay_After_Stop_rotation_Before_Jitter_test = 3000; // [ms]

    /// <summary>
    /// The string values are what get stored and looked up, not the constant names. Renaming a
    /// constant is harmless, but changing a string means lookups no longer find entries written
    /// under the old one.
    /// </summary>
    public const string APPCONFIG_KEY__LastOpenedFolderForBurningFW = "LastOpenedFolderForBurningFW";
    public const string APPCONFIG_KEY__Calibration_OffsetLimit_12 = "ioPwc_12";
    public const string APPCONFIG_KEY__Calibration_OffsetLimit_14 = "ioPwc_14";

    /// <summary>
    /// 0x3FFF80 sets bits 7 through 21, fifteen bits in all. The runtime-errors mask 0x180000 sets
    /// bits 19 and 20, which lie inside it.
    /// </summary>
    public const uint SSI_BIT__Mask = 0x3FFF80;

    public const uint RUNTIME_ERRORS__Mask = 0x180000;

    /// <summary>
    /// Each shift is an int converted to uint at compile time. Shifts up to 23 stay positive, so no
    /// cast is needed.
    /// </summary>
    public const uint Bit_00__Mask = 1 << 0;
    public const uint Bit_01__Mask = 1 << 1;
    public const uint Bit_02__Mask = 1 << 2;
    public const uint Bit_03__Mask = 1 << 3;
    public const uint Bit_04__Mask = 1 << 4;
    public const uint Bit_05__Mask = 1 << 5;
    public const uint Bit_06__Mask = 1 << 6;
    public const uint Bit_07__Mask = 1 << 7;

    public const uint Bit_08__Mask = 1 << 8;
    public const uint Bit_09__Mask = 1 << 9;
    public const uint Bit_10__Mask = 1 << 10;
    public const uint Bit_11__Mask = 1 << 11;
    public const uint Bit_12__Mask = 1 << 12;
    public const uint Bit_13__Mask = 1 << 13;
    public const uint Bit_14__Mask = 1 << 14;
    public const uint Bit_15__Mask = 1 << 15;

    public const uint Bit_16__Mask = 1 << 16;
    public const uint Bit_17__Mask = 1 << 17;
    public const uint Bit_18__Mask = 1 << 18;
    public const uint Bit_19__Mask = 1 << 19;
    public const uint Bit_20__Mask = 1 << 20;
    public const uint Bit_21__Mask = 1 << 21;
    public const uint Bit_22__Mask = 1 << 22;
    public const uint Bit_23__Mask = 1 << 23;

    /// <summary>
    /// EncoderDump prints the raw ADC type next to its name from this enum; a value with no member
    /// prints as plain digits.
    /// </summary>
    internal enum ADC_TYPES : uint {
        INTERNAL = 0,
        EXTERNAL = 1
    }

    public const string EIdentifiers__C = "EIdentifiers__C";
    public const uint MedianSamplingCounter = 11;

    public const string DB_Key__K = "K";
    public const string DB_Key__EncoderType = "EncoderType";
    public const string DB_Key__MinimumCustomerNominalFineRadius = "MinimumCustomerNominalFineRadius";
    public const string DB_Key__MaximumCustomerNominalFineRadius = "MaximumCustomerNominalFineRadius";
    public const string DB_Key__MinimumCustomerNominalMediumRadius = "MinimumCustomerNominalMediumRadius";
    public const string DB_Key__MaximumCustomerNominalMediumRadius = "MaximumCustomerNominalMediumRadius";
    public const string DB_Key__MinimumCustomerNominalCoarseRadius = "MinimumCustomerNominalCoarseRadius";
    public const string DB_Key__MaximumCustomerNominalCoarseRadius = "MaximumCustomerNominalCoarseRadius";
    public const string DB_Key__MaximumFineSineOffset = "MaximumFineSineOffset";
    public const string DB_Key__MaximumMediumSineOffset = "MaximumMediumSineOffset";
    public const string DB_Key__MaximumCoarseSineOffset = "MaximumCoarseSineOffset";
    public const string DB_Key__FineCustomerOffsetLimit = "FineCustomerOffsetLimit";
    public const string DB_Key__MediumCustomerOffsetLimit = "MediumCustomerOffsetLimit";
    public const string DB_Key__CoarseCustomerOffsetLimit = "CoarseCustomerOffsetLimit";
    public const string DB_Key__FineRoundnessFactor = "FineRoundnessFactor";
    public const string DB_Key__MediumRoundnessFactor = "MediumRoundnessFactor";
    public const string DB_Key__CoarseRoundnessFactor = "CoarseRoundnessFactor";
    public const string DB_Key__Disable_Customer_Calibration = "Disable_Customer_Calibration";
    public const string DB_Key__DigitalPotentiometer_Customer_High_Limit = "DigitalPotentiometer_Customer_High_Limit";
    public const string DB_Key__DigitalPotentiometer_Customer_Low_Limit = "DigitalPotentiometer_Customer_Low_Limit";

    public const string NCP_Parameter__Multiturn_Flags = "Multiturn_Flags";
    public const string NCP_Parameter__Multiturn_MTAA = "Multiturn_MTAA";

    public const string DB_Key__Number_of_CRC_bits = "Number_of_CRC_bits";
    public const string NCP_Parameter__Auto_Calibration_Flags_2 = "Auto_Calibration_Flags_2";

    public const string Error_bit__NM_algorithm_failure = "NM algorithm failure";

    /// <summary>
    /// SSi, BiSS and SSi_II take 0, 1 and 2, AqB is set to 4, and the last two follow as 5 and 6.
    /// No member has 3, so a raw 3 cast here prints as "3".
    /// </summary>
    public enum PROTOCOLS : uint {
        SSi,
        BiSS,
        SSi_II,
        AqB = 4,
        SSi_CRC,
        SSi_Sync
    }

    public enum CHANNELS {
        UNKNOWN,
        FINE,
        MEDIUM,
        COARSE
    }

    private static string[] APPLICATION_VERSION = Application.ProductVersion.Split('.');
    public static string PACKET_VERSION = string.Join(".", APPLICATION_VERSION[0], APPLICATION_VERSION[1], APPLICATION_VERSION[2]);
}
}
