/*
 * Declares the numeric codes a command protocol is built from: one-byte command codes, parameter
 * addresses, QR parameter indices, service-mode options, AP mode codes and the outcomes of a
 * command, plus two value structs, one describing a parameter with a firmware-version range and
 * one holding calibration limits. Nothing here holds logic or shared state, so changing any
 * member's value changes the bytes that other code sends or interprets.
 */
using System;
using System.Windows.Forms;

namespace QuateTec
{
    /// <summary>
    /// The byte base type means every code goes on the wire as a single byte, and a constant above
    /// 255 will not compile. The values are not contiguous: 0x0C to 0x12, then 0x27.
    /// </summary>
    public enum Commands:byte
    {
        QuadRaw_ReadParameterS = 0x0D,
        QR_SetParameterS = 0x0C,
        ReadError = 0x0E,
        ResetError = 0x0F,
        GeneralCommand = 0x10,
        SetPermissionLevel = 0x11,
        ReadVersion = 0x12,
        QR__EEE_Read = 0x27
    }

    /// <summary>
    /// Being a struct, an NCP_Parameter is copied on assignment, so setting a field on a copy
    /// leaves the original unchanged. Address is a ushort, wider than the byte values of Parameter,
    /// so it can hold addresses beyond that enum's range.
    /// </summary>
    struct NCP_Parameter
    {
        internal string Name;
        internal ushort Address;
        internal System.Type Type;
        /// <summary>
        /// The two version bounds are doubles, so they default to 0 when a descriptor is created
        /// without setting them.
        /// </summary>
        internal double Minimal_FW_version;
        internal double Maximal_FW_version;
    };

    /// <summary>
    /// Values are parameter addresses and are not contiguous; 0x0B, 0x1F-0x20, 0x23-0x27, 0x3F and
    /// 0x44 have no member, so do not iterate the range assuming every byte is a parameter.
    /// DERIVATIVE_ANGLE (0x1E) is refused by ReadParameter before anything is sent.
    /// </summary>
    public enum Parameter : byte
    {
        CoarseSineOffset = 0x00,
        CoarseCosineOffset = 0x01,
        CoarseECR = 0x02,
        FineSineOffset = 0x03,
        FineCosineOffset = 0x04,
        FineECR = 0x05,
        LANLEBEX = 0x06,
        UZP = 0x07,
        HysteresisInRegisterTerms = 0x08,
        ResolutionInRegisterTerms = 0x09,
        Mode = 0x0A,
        SerialNumber = 0x0C,
        Identifier = 0x0D,
        AZP = 0x0E,
        ReverseRotation = 0x0F,
        Bitmap = 0x10,
        FHRL = 0x11,
        FLRL = 0x12,
        CHRL = 0x13,
        CLRL = 0x14,
        CFEL = 0x15,
        CFME = 0x16,
        UUTrevision = 0x17,
        dF_minmax = 0x18,
        dC_minmax = 0x19,
        dF1F2 = 0x1A,
        NM_Trials = 0x1B,
        MinZoneLimit = 0x1C,
        MaxZoneLimit = 0x1D,
        DERIVATIVE_ANGLE = 0x1E,
        ADC_bits = 0x21,
        AmplitudeTreshold = 0x22,
        MediumSineOffset = 0x28,
        MediumCosineOffset = 0x29,
        MAA = 0x2A,
        MediumECR = 0x2B,
        TriSpeedMode = 0x2C,
        BITMask = 0x2D,
        MHRL = 0x2E,
        MLRL = 0x2F,
        SwitchDelta = 0x30,
        dM_minmax = 0x31,
        CoarseGain = 0x32,
        MediumGain = 0x33,
        FineGain = 0x34,
        CoarseK3 = 0x35,
        CoarseSineTheta = 0x36,
        CoarseCosineTheta = 0x37,
        MediumK3 = 0x38,
        MediumSineTheta = 0x39,
        MediumCosineTheta = 0x3A,
        FineK3 = 0x3B,
        FineSineTheta = 0x3C,
        FineCosineTheta = 0x3D,
        UseVref = 0x3E,
        Protocol = 0x40,
        SpecialflagsForValera = 0x41,
        PotentiometerValues = 0x42,
        RunTimeBITSticky = 0x43,
        FWRevision = 0x45,
        EncoderType_1 = 0x46,
        EncoderType_2 = 0x47,
        Oversampling = 0x48,
        OversamplingDegree = 0x49,
        APMode = 0x4A,
        APModeShift = 0x4B,
        VddLowLimit = 0x4C,
        HiSpeed_ReduceResolution_To_WholeBitResolution = 0x4D,
        CoreClock_and_SsiGap = 0x4E,
        AqB_enabled = 0x4F,
        Catalog_Num_Postfix__1 = 0x50,
        Catalog_Num_Postfix__2 = 0x51
    };

    /// <summary>
    /// These values are decimal, unlike the hex values in Parameter, and are sparse: 11 to 21, 23,
    /// 24 and 26 to 48 have no member.
    /// </summary>
    public enum QR_Parameters : byte
    {
        ADC_type = 10,
        AUTO_CALIBRATION_FLAGS = 22,
        /// <summary>
        /// Stored in the auto_calibration_flags_2 field, which is the last field of
        /// SubCommand_04_Parameters even though 25 sorts before 49.
        /// </summary>
        AUTO_CALIBRATION_FLAGS__02 = 25,
        CALIBRATION_FINE_JITTER_TEST_MAX_COUNTS = 49,
        CALIBRATION_MEDIUM_JITTER_TEST_MAX_COUNTS = 50,
        CALIBRATION_COARSE_JITTER_TEST_MAX_COUNTS = 51,
        CALIBRATION_FINE_MAX_RADIUS = 52,
        CALIBRATION_FINE_MIN_RADIUS = 53,
        CALIBRATION_MEDIUM_MAX_RADIUS = 54,
        CALIBRATION_MEDIUM_MIN_RADIUS = 55,
        CALIBRATION_COARSE_MAX_RADIUS = 56,
        CALIBRATION_COARSE_MIN_RADIUS = 57,
        CALIBRATION_FINE_MAX_OFFSET = 58,
        CALIBRATION_MEDIUM_MAX_OFFSET = 59,
        CALIBRATION_COARSE_MAX_OFFSET = 60,
        CALIBRATION_MAX_INTERCHANNEL_ERROR_1 = 61,
        CALIBRATION_MAX_INTERCHANNEL_ERROR_2 = 62
    };

    /// <summary>
    /// The base type is int, not byte, but 130 to 132 all fit in a byte if cast.
    /// </summary>
    public enum ServiceModeOptions
    {
        SaveOffsetsAndLANLEBEXToBackUpMemory = 130,
        BITErrorMaskEnable = 131,
        BITErrorMaskDisable = 132
    };

    /// <summary>
    /// The codes parameter 0x4A holds. Keep HighSpeed and FineOnly after O: the QR reader takes
    /// the last value as the largest defined mode.
    /// </summary>
    public enum APMode
    {
        /// <summary>
        /// The numbering is implicit (O = 0, HighSpeed = 1, FineOnly = 2), so inserting a member
        /// before FineOnly shifts every later code.
        /// </summary>
        O,
        HighSpeed,
        FineOnly
    };

    /// <summary>
    /// Outcome of SpecialSoftwareReset_Only_QQQQQ.
    /// </summary>
    public enum CommandStatus
    {
        /// <summary>
        /// As the first member it has the value 0, so a CommandStatus field or variable that is
        /// never assigned reads as Undefined.
        /// </summary>
        Undefined,
        Succeed,
        EE_response,
        InvalidResponse,
        Excepted,
        USBDisconnectedException
    };

    /// <summary>
    /// Holds sixteen uint limits, one for each QR_Parameters member except ADC_type. All of them
    /// are 0 until they are assigned.
    /// </summary>
    struct SubCommand_04_Parameters
    {
        internal uint auto_calibration_flags;
        internal uint calibration_fine_jitter_test_max_counts;
        internal uint calibration_medium_jitter_test_max_counts;
        internal uint calibration_coarse_jitter_test_max_counts;
        internal uint calibration_fine_max_radius;
        internal uint calibration_fine_min_radius;
        internal uint calibration_medium_max_radius;
        internal uint calibration_medium_min_radius;
        internal uint calibration_coarse_max_radius;
        internal uint calibration_coarse_min_radius;
        internal uint calibration_fine_max_offset;
        internal uint calibration_medium_max_offset;
        internal uint calibration_coarse_max_offset;
        internal uint calibration_max_interchannel_error_1;
        internal uint calibration_max_interchannel_error_2;
        internal uint auto_calibration_flags_2;
    };
}
