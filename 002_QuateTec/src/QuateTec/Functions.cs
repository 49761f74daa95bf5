/*
 * Collects static helpers for an encoder tool: timestamps, firmware-version tests, rounding and
 * sign conversion, count, degree and voltage conversions, XOR checksums, appSettings writes,
 * Explorer launches, log files, and packing of up to four characters into a uint. Most members
 * stand alone. Parse_MT_counts feeds counts_2_degrees, and Generate_CAT_name turns packed
 * postfixes into text through num2str, the inverse of str2num. AP_degreess__2__Text_presentation
 * reads display-mode keys that AppSettings__SaveValue can change, and the Explorer helpers start
 * from Get_Path_for_Save_data. Checked arithmetic is used throughout, so out-of-range input raises
 * OverflowException instead of wrapping.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace QuateTec
{
    public static class Functions
    {
        /// <summary>
        /// Uses local time, with a double underscore between the date and time parts;
        /// TimeStamp_2_Date relies on the first '_' to split off the dotted date.
        /// </summary>
        internal static string GenerateTimeStamp() { return DateTime.Now.ToString("yyyy.MM.dd__HH.mm.ss"); }
        internal static void TimeStamp_2_Date(string TimeStamp, out ushort Year, out byte Month, out byte Day)
        {            
            // Split('_')[0] keeps only the date before the first underscore, and its dot-separated
            // pieces are year, month and day. Fewer than three dotted parts throws
            // IndexOutOfRangeException, and a non-numeric piece throws FormatException.
            string[] Year_Data = TimeStamp.Split('_')[0].Split('.');
              
            Year  = Convert.ToUInt16(Year_Data[0]);
            Month = Convert.ToByte(  Year_Data[1]);
            Day   = Convert.ToByte(  Year_Data[2]);
        }
        /// <summary>
        /// Returns elapsed milliseconds since StartTime, truncated. The checked cast throws
        /// OverflowException when the span is a millisecond or more negative (StartTime in the
        /// future) or exceeds uint.MaxValue, about 49.7 days.
        /// </summary>
        internal static uint Duration_From_Start(DateTime StartTime) { return checked((uint)(DateTime.Now - StartTime).TotalMilliseconds); }

        #region Firmware_Versons
        /// <summary>
        /// Check if firmware version 3.8 supports additional resolution bits. Supported with revision 06 or revisions 978 to 990.
        /// </summary>
        public static Boolean is_386_AdditionalResolutionBits_supported(double FW_version, uint FW_revision)
        {
            // Uses exact double equality, so only a value equal to the double literal 3.8 passes.
            bool is_388 = (3.8 == FW_version);
            if (!is_388) { return false; }
            return ((6 == FW_revision) || ((978 <= FW_revision) && (990 >= FW_revision)));
        }
        public static Boolean is_QR_AdditionalResolutionBits_supported(double FW_version, uint FW_revision)
        {
            // Requires an exact match on 4.3; any revision of 3 or more then qualifies.
            if ((FW_version == 4.3) && (FW_revision >= 3)) { return true; }

            return false;
        }
        public static Boolean FW_A__More_Than__FW_B(double FW_A, double FW_B)
        {
            // The integer parts decide first; truncation toward zero turns 4.9 into 4.
            int FW_Version_A = checked((int)FW_A);
            int FW_Version_B = checked((int)FW_B);
            if (FW_Version_A < FW_Version_B) { return false; }
            if (FW_Version_A > FW_Version_B) { return true; }

            // When the integer parts are equal, the digits after the point are read as a whole
            // number from the invariant-culture text. So 4.9 gives 9 and 4.12 gives 12, which
            // ranks 4.12 above 4.9. A double keeps no trailing zeros, so 4.10 and 4.1 both give 1
            // and compare equal.
            string FW_string_A = System.Convert.ToString(FW_A, CultureInfo.InvariantCulture);
            string FW_string_B = System.Convert.ToString(FW_B, CultureInfo.InvariantCulture);

            string[] FW_parts_A = FW_string_A.Split('.');
            string[] FW_parts_B = FW_string_B.Split('.');
            // A whole-number version such as 5.0 prints as "5", has no second part and counts as
            // 0.
            int Post_Coma_A = (FW_parts_A.Length > 1) ? System.Convert.ToInt32(FW_parts_A[1]) : 0;
            int Post_Coma_B = (FW_parts_B.Length > 1) ? System.Convert.ToInt32(FW_parts_B[1]) : 0;

            return (Post_Coma_A > Post_Coma_B);
        }
        /// <summary>
        /// Uses the same integer-then-fraction comparison as FW_A__More_Than__FW_B but ends in
        /// &gt;=, so equal versions return true.
        /// </summary>
        public static Boolean FW_A__More_Or_Equal__FW_B(double FW_A, double FW_B)
        {
            int FW_Version_A = checked((int)FW_A);
            int FW_Version_B = checked((int)FW_B);
            if (FW_Version_A < FW_Version_B) { return false; }
            if (FW_Version_A > FW_Version_B) { return true; }

            string FW_string_A = System.Convert.ToString(FW_A, CultureInfo.InvariantCulture);
            string FW_string_B = System.Convert.ToString(FW_B, CultureInfo.InvariantCulture);

            string[] FW_parts_A = FW_string_A.Split('.');
            string[] FW_parts_B = FW_string_B.Split('.');
            int Post_Coma_A = (FW_parts_A.Length > 1) ? System.Convert.ToInt32(FW_parts_A[1]) : 0;
            int Post_Coma_B = (FW_parts_B.Length > 1) ? System.Convert.ToInt32(FW_parts_B[1]) : 0;

            return (Post_Coma_A >= Post_Coma_B);
        }
        #endregion

        /// <summary>
        /// Rounds half away from zero: 2.4 gives 2, 2.5 gives 3 and -2.5 gives -3. Values outside
        /// int range throw OverflowException from the checked casts. NaN fails all three
        /// comparisons and reaches the final throw.
        /// </summary>
        public static int DoubleToNearestSignedInt(double DoubleValue)
        {
            // Handle zero case
            if (0.0 == DoubleValue) { return 0; } 
            
            // Handle values above zero
            if (DoubleValue > 0)
            {                
                int Nearest_int = checked((int)DoubleValue);

                // Only the fractional remainder decides. For 7.5, 7.5 - 7 = 0.5 is not below 0.5,
                // so 7.5 rounds up to 8.
                Boolean interger_part_is_shorter = ((DoubleValue - Nearest_int) < 0.5);
            
                if (interger_part_is_shorter) { return Nearest_int; }
                else
                {
                    Nearest_int = checked(Nearest_int + 1);
                    return Nearest_int;
                } 
            }

            // Handle values below zero
            if (DoubleValue < 0)
            {
                // Works on the magnitude and then negates: |-3.6| = 3.6 rounds to 4 and gives -4,
                // so negative halves also move away from zero.
                double AbsoluteValue = Math.Abs(DoubleValue);                // Calculate absolute value of input

                int  IntPart_of_AbsoluteValue    = checked((int)AbsoluteValue);
                bool IntPart_is_shorter_in_Abs   = ((AbsoluteValue - IntPart_of_AbsoluteValue) < 0.5);
                int  SingedNeares_Int_in_bounds  = IntPart_is_shorter_in_Abs ? IntPart_of_AbsoluteValue : checked(IntPart_of_AbsoluteValue + 1);      

                int RetVal = checked(-1 * SingedNeares_Int_in_bounds);
                return RetVal;
            }

            // Should never get to this point!
            throw (new System.Exception("BUG in functions.DoubleToNearestSignedInt()"));
        }
        /// <summary>
        /// Applies the same half-up rounding as DoubleToNearestSignedInt to positive input, so 2.5
        /// gives 3. Negative values and NaN reach the throw, and values above uint range throw
        /// OverflowException.
        /// </summary>
        public static uint DoubleToNearestUnsignedInt(double DoubleValue)
        {
            // Handle zero case
            if (0.0 == DoubleValue) { return 0; }
            
            // Handle values above zero
            if (DoubleValue > 0)
            {                
                uint Nearest_int = checked((uint)DoubleValue);

                Boolean interger_part_is_shorter = ((DoubleValue - Nearest_int) < 0.5);
            
                if (interger_part_is_shorter) { return Nearest_int; }
                else
                {
                    Nearest_int = checked(Nearest_int + 1);
                    return Nearest_int;
                } 
            }
          
            throw new Exception(string.Format("ERROR:\nIllegal value {0} was passed to functions.DoubleToNearestUnsignedInt()", DoubleValue));
        }
        public static sbyte byte2sbyte(byte Value_As_Byte)  // Because casting from byte to sbyte returns error, CONVERT is used together with checked casting instead
        {
            // XOR with 128 flips the top bit, then subtracting 128 maps 0–255 onto -128–127 as
            // two's complement. For example, 200 becomes 72 - 128 = -56, while 5 becomes 133 - 128
            // = 5.
            return Convert.ToSByte(checked((128 ^ Value_As_Byte) - 128)); 
        }
        /// <summary>
        /// Splits an absolute multi-turn position into whole turns and the position within one
        /// turn. The mask gives the remainder only when ResolutionInHumanTerms is a power of two.
        /// With 4096, position 9000 yields Single_cnt 808 (9000 &amp; 4095) and Multi_cnt 2. A
        /// resolution of 0 makes checked(0 - 1) throw OverflowException.
        /// </summary>
        public static void Parse_MT_counts(uint MT_Full_position, uint ResolutionInHumanTerms, out uint Multi_cnt, out uint Single_cnt, out double Single_degrees)
        {
            Single_cnt    = MT_Full_position & checked(ResolutionInHumanTerms - 1);
            Multi_cnt     = MT_Full_position / ResolutionInHumanTerms;
            // Single_cnt is always below a power-of-two resolution here, so the range check in
            // counts_2_degrees passes.
            Single_degrees = Functions.counts_2_degrees(Single_cnt, ResolutionInHumanTerms);
        } // Parses MT_counts into 2 parts. Counts are always sticked to 0 
        /// <summary>
        /// Inverse of counts_2_degrees, with no range check: 90 degrees at resolution 4096 gives
        /// 1024.0.
        /// </summary>
        public static double degrees_2_doublecounts(double Degrees, uint Resolution) { return (Resolution * Degrees) / 360.0; }
        /// <summary>
        /// Maps counts 0 to Resolution-1 onto [0, 360), so 1024 of 4096 gives 90.0. Counts at or
        /// above Resolution throw, which also rejects every count when Resolution is 0.
        /// </summary>
        public static double counts_2_degrees(uint Counts, uint Resolution)
        {
            if (Counts >= Resolution) { throw (new System.Exception("BUG TRAP: Wrong input in Functions.Counts_2_degrees():\n" + string.Format("Number of AP counts {0} is more then encoder resolution {1}.", Counts, Resolution))); }

            double RetVal = 360.0 * Counts / Resolution;
            return RetVal;
        }
        /// <summary>
        /// Fractional-count overload with the same range rule; a negative count passes the check
        /// and yields negative degrees.
        /// </summary>
        public static double counts_2_degrees(double Counts, uint Resolution)
        {
            if (Counts >= Resolution) { throw (new System.Exception("BUG TRAP: Wrong input in Functions.Counts_2_degrees():\n" + string.Format("Number of AP counts {0} is more then encoder resolution {1}.", Counts, Resolution))); }

            double RetVal = 360.0 * Counts / Resolution;
            return RetVal;
        }
        /// <summary>
        /// Scales counts by K and by 1000, so K = 0.001 turns 5 counts into 5.0.
        /// </summary>
        public static double cnt_2_mV(int Counts, double K) { return Counts * K * 1000.0; }  // Value is supposed to be float in Voltage units
        public static double cnt_2_mV(double Counts, double K) { return Counts * K * 1000.0; }

        /// <summary>
        /// Convert degrees to text
        /// </summary>
        /// <param name="AP_degrees">Single turn position in degrees</param>
        /// <param name="Resolution_In_Bits">Number of resolution bits</param>
        public static string AP_degreess__2__Text_presentation(double AP_degrees, byte Resolution_In_Bits)
        {            
            // Stays at -1 when no display key is set, and -1 is then what gets formatted below.
            double AP_2_show = -1;  // Error
            
            // The keys are tested in this order and the first one reading true wins.
            // Convert.ToBoolean turns a missing key (null) into false, while text other than true
            // or false throws FormatException.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["ZeroTo360"]))
            {
                AP_2_show = AP_degrees;
            }
            else if (Convert.ToBoolean(ConfigurationManager.AppSettings["Minus180To180"]))
            {
                // Shifts 0..360 to -180..180, so 0 degrees shows as -180.
                AP_2_show = AP_degrees - 180;
            }
            else if (Convert.ToBoolean(ConfigurationManager.AppSettings["ZeroTo2Pi"]))
            {
                // Converts to radians: 180 degrees gives pi.
                AP_2_show = (AP_degrees / 360.0) * 2 * Math.PI;
            }
            else if (Convert.ToBoolean(ConfigurationManager.AppSettings["MinusPiToPi"]))
            {
                AP_2_show = ((AP_degrees / 360.0) * 2 * Math.PI) - (Math.PI);
            }
            else
            {
                MessageBox.Show("Functions.AP_degreess__2__Text_presentation()\nWrong app.config file", "DEBUG TRAP");
            }
            
            // Decimal places grow with resolution: 3 places up to 18 bits, 4 for 19–21 bits, 5 for
            // 22 bits and 6 above that. The N format uses the current culture, so group and
            // decimal separators follow the machine settings.
            if (Resolution_In_Bits <= 18) { return (AP_2_show.ToString("N3")); }
            if (Resolution_In_Bits <= 21) { return (AP_2_show.ToString("N4")); }
            if (Resolution_In_Bits <= 22) { return (AP_2_show.ToString("N5")); }
            
            return (AP_2_show.ToString("N6"));
        }

        /// <summary>
        /// Estimate if signal value represents saturation.
        /// </summary>
        /// <param name="Signal_WithOutOffsets">Signal without ADC offsets</param>
        /// <param name="FW_version">Firmware version</param>
        public static Boolean Is_Signal_Saturating(double Signal_WithOutOffsets, double FW_version)
        {
            // The defaults are the ends of a signed 12-bit range; firmware 4 and above uses the
            // ends of a signed 14-bit range. Both tests are inclusive, so a signal exactly at a
            // limit counts as saturated.
            int MIN_SIN_NEG_THRESHOLD = -2048;
            int MIN_SIN_POS_THRESHOLD = 2047;
            
            if (FW_version >= 4) { MIN_SIN_NEG_THRESHOLD = -8192;  
                                   MIN_SIN_POS_THRESHOLD = 8191; }

            Boolean Positive_saturation = (Signal_WithOutOffsets >= MIN_SIN_POS_THRESHOLD);
            Boolean Negative_saturation = (Signal_WithOutOffsets <= MIN_SIN_NEG_THRESHOLD);

            Boolean AS39___Is_Signal_Saturating = Positive_saturation || Negative_saturation;
            return AS39___Is_Signal_Saturating;
        }

        #region Buffer_Checksum __________________________________________________________________________________________________________
        /// <summary>
        /// Returns the XOR of Buffer[0..Length-1], so {0x01, 0x02, 0x04} gives 0x07. Length 0
        /// returns 0, and a Length above Buffer.Length throws IndexOutOfRangeException.
        /// </summary>
        internal static byte Buffer_Checksum(byte[] Buffer, uint Length)
        {
            uint CRC = 0;
            for (uint i = 0; i < Length; i = checked(i + 1))
            {
                CRC = CRC ^ Buffer[i];
            }

            byte CRC_byte = checked((byte)(CRC & 0xFF));
            return (CRC_byte);
        }
        /// <summary>
        /// Returns the XOR of every byte except the last, so the final position is left out. An
        /// empty or one-byte buffer gives 0.
        /// </summary>
        internal static byte Buffer_Checksum(byte[] Buffer)
        {
            uint CRC = 0;
            for (int i = 0; i < checked(Buffer.Length - 1); i = checked(i + 1))
            {
                CRC = CRC ^ Buffer[i];
            }

            byte CRC_byte = checked((byte)(CRC & 0xFF));
            return (CRC_byte);
        }
        #endregion Buffer_Checksum

        #region AppSettings_Save
        /// <summary>
        /// The method is used to save new key-value pair into app.config file
        /// </summary>
        /// <param name="Name">Key name</param>
        /// <param name="Value">Value to save</param>
        internal static void AppSettings__SaveValue(string Name, string Value)
        {
            // Writes through the executable's own config file. The key must already exist in
            // appSettings: the indexer returns null for an unknown key, and the assignment then
            // throws NullReferenceException.
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configFile.AppSettings.Settings[Name].Value = Value;
            configFile.Save(ConfigurationSaveMode.Modified);
            // Refreshing drops the cached section, so later ConfigurationManager.AppSettings
            // reads, such as those in AP_degreess__2__Text_presentation, see the saved value.
            ConfigurationManager.RefreshSection("appSettings");
        }
        /// <summary>
        /// Batch form: all edits are applied before a single Save, and every key must already
        /// exist. An unknown key throws before anything is written.
        /// </summary>
        internal static void AppSettings__SaveValue(Dictionary<string /*Key*/, string /*Value*/> Key_Value)
        {
            Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            KeyValueConfigurationCollection myAppSettings = configFile.AppSettings.Settings;
            foreach (KeyValuePair<string, string> Element in Key_Value)
            {      
                myAppSettings[Element.Key].Value = Element.Value;
            }

            configFile.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
        #endregion AppSettings_Save


        #region Open_Saved_data
        /// <summary>
        /// Returns the per-user local application data folder, which Application creates if it is
        /// absent.
        /// </summary>
        public static string Get_Path_for_Save_data() { return (Application.LocalUserAppDataPath); }
        public static void Open_Folder_With_Saved_data()
        {
            // Open folder
            string ShowPath = Get_Path_for_Save_data();
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.FileName       = "explorer";
            Info.Arguments      = ShowPath;
            Info.WindowStyle    = ProcessWindowStyle.Normal;

            Process Ps = new Process();
            Ps.StartInfo = Info;

            Ps.Start();
            // Dispose only releases this Process object; the Explorer window it started stays
            // open.
            Ps.Dispose();
        }
        public static void Display_Folder(string Folder_FullName)
        {
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.FileName = "explorer";
            Info.Arguments = Folder_FullName;
            Info.WindowStyle = ProcessWindowStyle.Normal;

            Process Ps = new Process();
            Ps.StartInfo = Info;

            Ps.Start();
            Ps.Dispose();
        }
        public static void Open_Folder_with_saved_data__And__Highlight_file(string FileName_without_Path)
        {
            // Inform
            string Folder_Path = Get_Path_for_Save_data();
            // Asks the user first and returns on anything but Yes.
            DialogResult RequestResult = MessageBox.Show("Data was sucessfully saved.\n\n" + "File:\n" + FileName_without_Path + "\n\n" + "Folder:\n" + Folder_Path + "\n\n" + "Would you like to open file location?", "Open file location", MessageBoxButtons.YesNo);
            if (DialogResult.Yes != RequestResult) { return; }

            // Highlight saved file and open folder
            string File_Fullname = Folder_Path + "\\" + FileName_without_Path;
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.FileName       = "explorer";
            // The path is joined with a backslash, and the /select, argument makes Explorer open
            // the folder with that file highlighted. The quotes keep a path containing spaces as
            // one argument.
            Info.Arguments      = "/select, \"" + File_Fullname + "\"";
            Info.WindowStyle    = ProcessWindowStyle.Normal;

            Process Ps = new Process();
            Ps.StartInfo = Info;

            Ps.Start();
            Ps.Dispose();
        }
        #endregion Open_Saved_data

        #region create_log
        internal static void Create_Log(string File_name, StringBuilder SB)
        {
            // FileMode.Create overwrites an existing file. The writers are nested so disposal runs
            // innermost first. Flush pushes the text through the BufferedStream before the streams
            // close.
            using (FileStream LogStream = new FileStream(File_name, FileMode.Create, FileAccess.Write))
            {
                using (BufferedStream BufferStream = new BufferedStream(LogStream))
                {
                    using (StreamWriter Synch_buffer_output = new StreamWriter(BufferStream))
                    {
                        Synch_buffer_output.Write(SB.ToString());
                        Synch_buffer_output.Flush();
                    }
                }
            }
        }
        internal static void Create_Log(string File_Name, List<KeyValuePair<string, object>> Key_Value__List)
        {
            // Writes one line per pair as key, tab, value, ending in \n; a null value prints as
            // empty text. The Count argument only sets the builder's starting capacity.
            StringBuilder SB = new StringBuilder(Key_Value__List.Count);

            foreach (KeyValuePair<string, object> Parameter in Key_Value__List)
            {
                SB.AppendFormat("{0}\t{1}\n", Parameter.Key, Parameter.Value);
            }

            Create_Log(File_Name, SB);
        }
        #endregion create log

        /// <summary>
        /// Debug printing is useful if ObroLin is in debug mode
        /// </summary>
        /// <param name="Msg">Messge to show</param>
        public static void Echo(string Msg) { Console.WriteLine(Msg); }

        /// <summary>
        /// Like standard C# number.ToString(), but always using culture.InvariantCulture. The function overcomes problem in production, when comma separator are used instead of casting even if culture.InvariantCulture are specifyed
        /// </summary>
        /// <param name="Number">Number</param>
        /// <param name="Format">Format</param>
        public static string double_2_string(double Number, string Format)
        {
            // The invariant culture always uses '.' for decimals, so 1234.5 with "F1" gives
            // "1234.5" whatever the machine locale.
            return Number.ToString(Format, CultureInfo.InvariantCulture);
        }
        #region Buffer_2_String
        /// <summary>
        /// Writes hex bytes without leading zeros, tab-separated with no trailing tab: {0x0A, 0xFF,
        /// 0x01} gives "A\tFF\t1". NumberOfBytes 0 returns an empty string, and a count beyond
        /// Buffer.Length throws.
        /// </summary>
        public static string Buffer_2_String(byte[] Buffer, ushort NumberOfBytes)
        {
            StringBuilder SB = new StringBuilder();
            for (ushort i = 0; i < NumberOfBytes; i = checked((ushort)(i + 1)))
            {
                if (i < checked(NumberOfBytes - 1))     { SB.AppendFormat("{0:X}\t", Buffer[i]); }
                else                                    { SB.AppendFormat("{0:X}", Buffer[i]); }
            }

            return (SB.ToString());
        }
        #endregion Buffer_2_String

        #region Generate_CAT_name
        /// <summary>
        /// Appends each non-zero postfix, decoded by num2str, after a dash, so "E" with 0x41 and 0
        /// gives "E-A". A zero Postfix_1 with a non-zero Postfix_2 throws ArgumentException, so the
        /// second postfix never appears without the first.
        /// </summary>
        public static string Generate_CAT_name(string EncoderType, uint Postfix_1, uint Postfix_2)
        {
            if ( (0 == Postfix_1) && (0 != Postfix_2) )         { throw (new System.ArgumentException(string.Format("Invalid postfix argument passed to Functions.Generate__CAT_name(): Postfix_1=0, but Postfix_2={0}.", Postfix_2))); }
            
            string CAT_name = EncoderType;
            if (0 != Postfix_1)                                 { CAT_name = CAT_name + "-" + num2str(Postfix_1); }
            if (0 != Postfix_2)                                 { CAT_name = CAT_name + "-" + num2str(Postfix_2); }


            return CAT_name;
        }
        public static string Generate_CAT_name(uint EncoderType_1, uint EncoderType_2, uint EncoderType_3, uint EncoderType_4)
        {
            // Starts as null, and concatenation treats null as empty. So all four zero returns
            // null, and a zero first part with a non-zero second yields text beginning with a
            // dash.
            string Retval = null;
            if (0 != EncoderType_1)                         { Retval = Retval + (num2str(EncoderType_1)); }
            if (0 != EncoderType_2)                         { Retval = Retval + "-" + num2str(EncoderType_2); }
            if (0 != EncoderType_3)                         { Retval = Retval + "-" + num2str(EncoderType_3); }
            if (0 != EncoderType_4)                         { Retval = Retval + "-" + num2str(EncoderType_4); }

            return Retval;
        }
        #endregion Generate_CAT_name

        #region str2num / num2str
        /// <summary>
        /// Packs up to four characters big-endian into a uint, with the last character in the
        /// lowest byte. "AB" gives 0x4142 and an empty string gives 0. A string over four
        /// characters first shows a message box.
        /// </summary>
        public static uint  str2num(string str)
        {
            int str_len = str.Length;
            if (str_len > 4) { MessageBox.Show("Illegal string " + str, "DEBUG TRAP"); }

            uint RetVal = 0;
            int Pos = 0;
            for (int i = str_len - 1; i >= 0; i = checked(i - 1))
            {
                char Sign = str.ElementAt(i);
                            short Sign_int = checked((short)Sign);      // checked generates exception in NASTY program bugs   
                // Shifting first widens the char to long. A char above 0xFF spills into the next
                // byte's bits, and a fifth character overflows the uint and throws.
                uint  temp = checked((uint)((long)Sign << (Pos * 8)));;           // checked generates exception in NASTY program bugs. IMPORTANT: It IS NOT POSSIBLE to shift short!
                
                // Uses OR rather than add, so each character lands in its own byte as long as its
                // code is below 0x100.
                RetVal = RetVal | temp;

                Pos = checked(Pos + 1);
            }

            return RetVal;
        }
        /// <summary>
        /// Inverse of str2num: bytes are read lowest first and each non-zero one is prepended, so
        /// 0x4142 gives "AB". Zero bytes are skipped wherever they sit, and 0 returns null rather
        /// than an empty string.
        /// </summary>
        public static string num2str(uint num)
        {
            string ret_str = null;
            char Last_char;

            uint Mask = 0xFF;
            Last_char = checked((char)(num & Mask));
            if (0 != Last_char) { ret_str = Last_char + ret_str; }

            Mask = 0xFF00;
            Last_char = checked((char)((num & Mask) >> 8));
            if (0 != Last_char) { ret_str = Last_char + ret_str; }

            Mask = 0xFF0000;
            Last_char = checked((char)((num & Mask) >> 16));
            if (0 != Last_char) { ret_str = Last_char + ret_str; }

            Mask = 0xFF000000;
            Last_char = checked((char)((num & Mask) >> 24));
            if (0 != Last_char) { ret_str = Last_char + ret_str; }

            return ret_str;
        }
        #endregion str2num / num2str


    } // end of class
} // namespace
