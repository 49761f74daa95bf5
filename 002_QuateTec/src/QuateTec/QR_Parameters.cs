/*
 * Decodes and re-encodes two firmware configuration registers as bit fields, picks the named
 * parameter addresses a firmware version offers, and builds the error-mask tables shown to users.
 * AUTO_CALIBRATION_FLAGS and MultiTurn_Cfg each unpack a uint in their constructor. Each rebuilds
 * it with a Calculate method that also stores the result back into the struct.
 * QR__ParametersProcessor picks a parameter table by the integer part of the firmware version and
 * filters it by each entry's version bounds; Get_Parameter_Address then searches that filtered
 * list by name. NCP_protocol returns new dictionaries keyed by error bit masks, part of which
 * differ below firmware 4.
 */
using System;
using System.Collections;
using System.Linq;

namespace QuateTec
{
    #region Other classes
    /// <summary>
    /// Bits 0–10 are enable flags. Bits 11–17 hold Amplitude_Samples, bits 18–24 Offset_Samples and
    /// bits 25–31 LANLEBEX_MAA_Samples, so each sample field is 7 bits wide (0–127).
    /// </summary>
    internal struct AUTO_CALIBRATION_FLAGS
    {
        internal uint AUTO_CALIBRATION_FLAGS__Value;
        internal Boolean bit_00__GLOBAL_ENABLE;
        internal Boolean bit_01__FINE_JITTER_TEST_EN;
        internal Boolean bit_02__MEDIUM_JITTER_TEST_EN;
        internal Boolean bit_03__COARSE_JITTER_TEST_EN;
        internal Boolean bit_04__FINE_AMP_EN;
        internal Boolean bit_05__MEDIUM_AMP_EN;
        internal Boolean bit_06__COARSE_AMP_EN;
        internal Boolean bit_07__FINE_OFFSETS_EN;
        internal Boolean bit_08__MEDIUM_OFFSETS_EN;
        internal Boolean bit_09__COARSE_OFFSETS_EN;
        internal Boolean bit_10__LANLEBEX_MAA_EN;

        private const byte AMPLITUDE_SECTIONS_SHIFT = 11;
        internal byte Amplitude_Samples;

        private const byte OFFSETS_SECTIONS_SHIFT = 18;
        internal byte Offset_Samples;

        private const byte LANLEBEX_MAA_SECTIONS_SHIFT = 25;
        internal byte LANLEBEX_MAA_Samples;

        #region Constructors
        internal AUTO_CALIBRATION_FLAGS(uint Flags_value)
        {
            AUTO_CALIBRATION_FLAGS__Value      = Flags_value;

            bit_00__GLOBAL_ENABLE              = (1 == (Flags_value & 0x00000001));
            bit_01__FINE_JITTER_TEST_EN        = (2 == (Flags_value & 0x00000002));
            bit_02__MEDIUM_JITTER_TEST_EN      = (4 == (Flags_value & 0x00000004));
            bit_03__COARSE_JITTER_TEST_EN      = (8 == (Flags_value & 0x00000008));
            bit_04__FINE_AMP_EN                = (16 == (Flags_value & 0x00000010));
            bit_05__MEDIUM_AMP_EN              = (32 == (Flags_value & 0x00000020));
            bit_06__COARSE_AMP_EN              = (64 == (Flags_value & 0x00000040));
            bit_07__FINE_OFFSETS_EN            = (128 == (Flags_value & 0x00000080));
            bit_08__MEDIUM_OFFSETS_EN          = (256 == (Flags_value & 0x00000100));
            bit_09__COARSE_OFFSETS_EN          = (512 == (Flags_value & 0x00000200));
            bit_10__LANLEBEX_MAA_EN                 = (1024 == (Flags_value & 0x00000400));

            // Mask then shift: (0x0003F800 >> 11) leaves a 7-bit value, so the checked byte cast
            // never throws; the same holds for the other two fields.
            Amplitude_Samples                  = checked((byte)((Flags_value & 0x0003F800) >> AMPLITUDE_SECTIONS_SHIFT));

            Offset_Samples                     = checked((byte)((Flags_value & 0x01FC0000) >> OFFSETS_SECTIONS_SHIFT));

            LANLEBEX_MAA_Samples                    = checked((byte)((Flags_value & 0xFE000000) >> LANLEBEX_MAA_SECTIONS_SHIFT));
     }
        #endregion
        /// <summary>
        /// Rebuilds the value from the fields and also overwrites AUTO_CALIBRATION_FLAGS__Value.
        /// Decoding and then re-encoding returns the original value. Sample counts must stay at 127
        /// or less, since a larger one reaches the next field's bits.
        /// </summary>
        internal uint Calculate__AUTO_CALIBRATION_FLAGS__Value()
        {
            uint RetVal = 0;

            if (bit_00__GLOBAL_ENABLE) { RetVal = checked(RetVal + 0x00000001); }
            if (bit_01__FINE_JITTER_TEST_EN) { RetVal = checked(RetVal + 0x00000002); }
            if (bit_02__MEDIUM_JITTER_TEST_EN) { RetVal = checked(RetVal + 0x00000004); }
            if (bit_03__COARSE_JITTER_TEST_EN) { RetVal = checked(RetVal + 0x00000008); }
            if (bit_04__FINE_AMP_EN) { RetVal = checked(RetVal + 0x00000010); }
            if (bit_05__MEDIUM_AMP_EN) { RetVal = checked(RetVal + 0x00000020); }
            if (bit_06__COARSE_AMP_EN) { RetVal = checked(RetVal + 0x00000040); }
            if (bit_07__FINE_OFFSETS_EN) { RetVal = checked(RetVal + 0x00000080); }
            if (bit_08__MEDIUM_OFFSETS_EN) { RetVal = checked(RetVal + 0x00000100); }
            if (bit_09__COARSE_OFFSETS_EN) { RetVal = checked(RetVal + 0x00000200); }
            if (bit_10__LANLEBEX_MAA_EN) { RetVal = checked(RetVal + 0x00000400); }

            RetVal = checked(RetVal + (uint)(Amplitude_Samples << AMPLITUDE_SECTIONS_SHIFT));
            RetVal = checked(RetVal + (uint)(Offset_Samples << OFFSETS_SECTIONS_SHIFT));
            // The byte is widened to uint before the shift by 25. Shifting as an int could set the
            // sign bit, and a negative int would make the checked uint conversion throw.
            RetVal = checked(RetVal + ((uint)LANLEBEX_MAA_Samples << LANLEBEX_MAA_SECTIONS_SHIFT));

            AUTO_CALIBRATION_FLAGS__Value = RetVal;
            return RetVal;
        }
    }
    #endregion

    internal class QR__ParametersProcessor
    {
        /// <param name="FW_version">Firmware version</param>
        internal static NCP_Parameter[] Get_Firmware_NCP_parameters(double FW_version)
        {
            // The integer part selects the table, so 4.2 uses FW_4__NCP_Parameters. Integer parts
            // other than 4, 5, 6, 7 and 9 throw.
            int FW_version_part1 = checked((int)FW_version);
            Boolean FW_version_4 = (4 == FW_version_part1);
            Boolean FW_version_5 = (5 == FW_version_part1);
            Boolean FW_version_6 = (6 == FW_version_part1);
            Boolean FW_version_7 = (7 == FW_version_part1);
            Boolean FW_version_9 = (9 == FW_version_part1);

            NCP_Parameter[] Total_FW_NCP_parameters = null; // Variable just to remove compiler warning

            if (FW_version_4) { Total_FW_NCP_parameters = FW_4__NCP_Parameters; }
            else if (FW_version_5) { Total_FW_NCP_parameters = FW_5__NCP_Parameters; }
            else if (FW_version_6) { Total_FW_NCP_parameters = FW_6__NCP_Parameters; }
            else if (FW_version_7) { Total_FW_NCP_parameters = FW_7__NCP_Parameters; }
            else if (FW_version_9) { Total_FW_NCP_parameters = FW_9__NCP_Parameters; }
            else { throw (new System.Exception(string.Format("Wrong argument in QR__ParametersProcessor.Get_Firmware_NCP_parameters({0})", FW_version))); }

            // Filter out parameters not supported by firmware version
            ArrayList Filtered_FW_NCP_parameters = new ArrayList();
            // An entry is kept when FW_version is at least its Minimal_FW_version and, if its
            // Maximal_FW_version is non-zero, at most that value; 0 means no upper bound. With
            // 4.1, the auto-calibration entry is kept and the multiturn entry (minimum 4.2) is
            // dropped.
            foreach (NCP_Parameter Parameter in Total_FW_NCP_parameters)
            {
                if (FW_version < Parameter.Minimal_FW_version) { continue; }

                double Max_FW_version = Parameter.Maximal_FW_version;
                if (0 == Max_FW_version) { }                                // FW_version_max not defined
                else if (FW_version > Max_FW_version) { continue; }             // FW version too big

                Filtered_FW_NCP_parameters.Add(Parameter);
            }

            // A version whose table is empty, or whose entries are all filtered out, returns an
            // empty array rather than null.
            return ((NCP_Parameter[])Filtered_FW_NCP_parameters.ToArray(typeof(NCP_Parameter)));
        }

        /// <summary>
        /// Versions below 4 return null before any table lookup. A version that passes that test
        /// but has no table, such as 8.0, throws from Get_Firmware_NCP_parameters. An unknown name
        /// also returns null, and the first match wins.
        /// </summary>
        internal static System.Nullable<ushort> Get_Parameter_Address(double FW_version, string Parameter_Name)
        {
            if (FW_version < 4) { return (null); }
            NCP_Parameter[] FW_NCP_parameters = Get_Firmware_NCP_parameters(FW_version);

            foreach (NCP_Parameter Parameter in FW_NCP_parameters)
            {
                if (Parameter_Name == Parameter.Name) { return (Parameter.Address); }
            }

            return (null);
        }

        #region NCP_Parameters
        /// <summary>
        /// Address 0x19 appears under the same name in the 4, 6 and 9 tables, and each entry's
        /// minimum version sets where it starts within that major version.
        /// </summary>
        private static readonly NCP_Parameter[] FW_4__NCP_Parameters = { new NCP_Parameter() { Name = Constants.NCP_Parameter__Auto_Calibration_Flags_2, Address = 0x19, Type = typeof(uint), Minimal_FW_version = 4.1 },
                                                                         new NCP_Parameter() { Name = Constants.NCP_Parameter__Multiturn_Flags, Address = 0x26, Type = typeof(uint), Minimal_FW_version = 4.2 },
                                                                       };

        private static readonly NCP_Parameter[] FW_5__NCP_Parameters = { };

        private static readonly NCP_Parameter[] FW_6__NCP_Parameters = { new NCP_Parameter() { Name = Constants.NCP_Parameter__Auto_Calibration_Flags_2, Address = 0x19, Type = typeof(uint), Minimal_FW_version = 6f } 
                                                                       };
        private static readonly NCP_Parameter[] FW_7__NCP_Parameters = { new NCP_Parameter() { Name = "Number_of_CRC_bits", Address = 0xA7, Type = typeof(uint), Minimal_FW_version = 7f } };
        private static readonly NCP_Parameter[] FW_9__NCP_Parameters = { new NCP_Parameter() { Name = Constants.NCP_Parameter__Auto_Calibration_Flags_2, Address = 0x19, Type = typeof(uint), Minimal_FW_version = 9f } };
        #endregion
    } // end of class QR__ParametersProcessor



    internal static class NCP_protocol
    {
        #region Error_messages
        /// <summary>
        /// Builds a new dictionary on each call, each value holding a category and a description.
        /// The power-on mask is 0x060780, or 0x064780 below firmware 4, where bit 0x4000 is added;
        /// 5U &lt;&lt; 21 is 0xA00000. The collection initializer uses Add, so keys must be
        /// distinct or construction throws ArgumentException.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<uint /*Error mask*/, System.Collections.Generic.List<string> /*Human readable error name + description*/> CustomerErrors(double FW_version)
        {
            System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<string>> CustomerErrors =

            new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<string>>
            {
                /* Power-On Time Errors */
                {    0x0780u | (FW_version < 4 ? 0x4000u : 0u) | 0x020000u | 0x040000u , new System.Collections.Generic.List<string>{"Power-On",               "Amplitude out of range, check mechanical mounting."}},

                /* Rotation On Startup Time Error */                                                                                                         
                {    0x1000                                      , new System.Collections.Generic.List<string>{"Rotation On Startup", "Overspeed on start up."}},
                
                /* Runtime Errors */  
               {     Constants.RUNTIME_ERRORS__Mask              , new System.Collections.Generic.List<string>{"Runtime", "Amplitude out of range."}},

               {    5U << 21                                    ,  new System.Collections.Generic.List<string>{"Internal Error", "Contact Dallerel Precision Motion Sensors LTD. Support."} }
            };

            return CustomerErrors;
        }

        /// <summary>
        /// Below firmware 4, maps 0x4000 to a named error bit, matching the extra power-on bit in
        /// CustomerErrors. From 4 on, it returns an empty dictionary.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<uint /*Error mask*/, string> ErrorBitMask(double firmwareVersion)
        {
            if (firmwareVersion < 4)
            {
                return new System.Collections.Generic.Dictionary<uint, string>()
                {
                    { 0x4000, Constants.Error_bit__NM_algorithm_failure },     // rev 3.8 and below only
                };
            }


            return new System.Collections.Generic.Dictionary<uint, string>();
        }
        #endregion Error_messages
    } // end of NCP_protocol




    #region Other classes
    /// <summary>
    /// Bit 0 is enable, bit 1 direction, bits 2–6 MT_Resolution_bits (0–31) and bit 7 software
    /// multiturn; bits 8 and up are not decoded.
    /// </summary>
    struct MultiTurn_Cfg
    {
        internal uint MULTITURN_FLAGS__Value;
        internal Boolean bit_00__GLOBAL_ENABLE;
        internal Boolean bit_01__REVERSED_TO_ENCODER;
        internal byte MT_Resolution_bits;

        /// <summary>
        /// The constructor always gives this a value, but a default-constructed struct leaves it
        /// null, which Calculate__MULTITURN_FLAGS__Value treats as clear.
        /// </summary>
        internal Nullable<Boolean> bit_07__SW_MultiTurn;

        internal MultiTurn_Cfg(uint Flags_value)
        {
            MULTITURN_FLAGS__Value    = Flags_value;

            bit_00__GLOBAL_ENABLE     = (0x1 == (Flags_value & 0x1));
            bit_01__REVERSED_TO_ENCODER = (0x2 == ( Flags_value & 0x2));
            // Masking with 0x7C and shifting by 2 leaves 5 bits, so an input of 0x7C decodes as
            // 31.
            MT_Resolution_bits        = checked((byte)((Flags_value & 0x7C) >> 2));
            bit_07__SW_MultiTurn      = (0x80 == (Flags_value & 0x80));
        }

        /// <summary>
        /// Rebuilds the register and stores it in MULTITURN_FLAGS__Value; bits above 7 of the value
        /// read in the constructor are not carried over. For example, enable set, resolution 16 and
        /// bit 7 set give 0x1 + 0x40 + 0x80 = 0xC1.
        /// </summary>
        internal uint Calculate__MULTITURN_FLAGS__Value()
        {            
            uint RetVal = 0;
            if (bit_00__GLOBAL_ENABLE) { RetVal = checked(RetVal + 0x1); }
            if (bit_01__REVERSED_TO_ENCODER) { RetVal = checked(RetVal + 0x2); }
            // MT_Resolution_bits must stay at 31 or less; 32 shifted by 2 is 0x80, which would
            // land on bit 7.
            RetVal = checked(RetVal | ((uint)(MT_Resolution_bits << 2)));

            if ((null != bit_07__SW_MultiTurn) && ((Boolean)bit_07__SW_MultiTurn)) { RetVal = checked(RetVal + 0x80); }


            MULTITURN_FLAGS__Value = RetVal;
            return RetVal;
        }
    } // end of MultiTurn_Cfg
    #endregion OtherClasses
} // end of namespace
