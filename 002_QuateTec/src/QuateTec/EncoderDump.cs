/*
 * Turns an encoder's current parameter values into a text dump, one name-tab-value line each, then
 * encrypts the text through Decryptor and writes it to a .dmp file. ReadEncoderData rebuilds the
 * shared _DataList from the BriraTor passed to the constructor, and each of the two entry points
 * calls it before building the file text from that list. CreateDump is the interactive path: it
 * asks for a folder, reports the result in a message box and can open Explorer on the file.
 * Create_Customer_Dump writes into a folder the caller gives and returns the full path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace QuateTec {
    /// <summary>
    ///  Summary description for EncoderDump.
    /// </summary>
    public class EncoderDump {
        /// <summary>
        /// Set only by the constructor. With the default null, any dump call fails with a
        /// NullReferenceException as soon as ReadEncoderData touches it.
        /// </summary>
        readonly BriraTor _Encoder;

        /// <summary>
        /// Null until ReadEncoderData runs. Each run replaces it with a new list, so a dump never
        /// carries lines from an earlier read.
        /// </summary>
        private System.Collections.Generic.List<string> _DataList;

        public EncoderDump(BriraTor Encoder = null) {
            _Encoder = Encoder;
        }

        public void CreateDump() {
            // call read encoder dump
            // call create file
            string FileName = null;         // Nano_E_00000002_3_1484_64_4555__2019-11-26_11-21-58.dmp
            string FolderWithGeneratedFile = null;
            // This must come before SaveEncoderData, because that method iterates _DataList and
            // would hit a null list if no read had run yet.
            ReadEncoderData();
            bool Encrypt = true;
            // False comes back only when the folder dialog is not confirmed. Errors while
            // encrypting or writing the file throw out of this method instead of reaching this
            // message.
            if (SaveEncoderData(Encrypt, ref FileName, ref FolderWithGeneratedFile) == false) {
                MessageBox.Show("Unable save encoder data");
                return;
            }

            // FileName and FolderWithGeneratedFile now hold the values SaveEncoderData assigned
            // through its ref parameters on success.
            DialogResult Result = MessageBox.Show("Encoder data was sucessfully saved." +
                                                  "\nFile:\n" + FileName +
                                                  "\nFolder:\n" + FolderWithGeneratedFile +

                                                  "\n\nPlease send this file to Dallerel Precision Motion Sensors Ltd." +
                                                  "\n\nWould you like to open file location?", "Encoder dump", MessageBoxButtons.YesNo);

            // Any answer but Yes ends the dump here; the file is already written either way.
            if (DialogResult.Yes != Result)
                return;

            // open folder and select generated file
            string FullFilePath = FolderWithGeneratedFile + '\\' + FileName;
            // The path is wrapped in quotes so folders or names with spaces still reach Explorer's
            // /select switch as one argument.
            ProcessStartInfo ProcessInfo = new ProcessStartInfo { FileName = "explorer", Arguments = "/select, \"" + FullFilePath + "\"", WindowStyle = ProcessWindowStyle.Normal };

            // Dispose right after Start frees only this Process object; Explorer keeps running on
            // its own.
            Process Prc = new Process { StartInfo = ProcessInfo };
            Prc.Start();
            Prc.Dispose();
        }

        /// <summary>
        /// Non-interactive counterpart of CreateDump: no dialogs, and the caller supplies the
        /// folder. The name follows the same serial_identifier__timestamp.dmp pattern as
        /// SaveEncoderData, so serial "E1" and identifier 5 give
        /// "&lt;folder&gt;\E1_5__&lt;timestamp&gt;.dmp". The folder is joined with a single
        /// backslash, so one that already ends in a backslash yields a doubled separator.
        /// </summary>
        public string Create_Customer_Dump(string FolderWithGeneratedFile) {
            ReadEncoderData();
            var Builder = new StringBuilder();

            // Every line, the last included, ends with a bare "\n" rather than CR-LF.
            foreach (string iData in _DataList) {
                Builder.AppendFormat("{0}\n", iData);
            }

            string FilePayloadAsString = Builder.ToString();

            // Encrypt and save data
            string FullOutputFilePath = string.Format("{0}\\{1}_{2}__{3}.dmp",
                                                      FolderWithGeneratedFile,
                                                      _Encoder.SerialNumber,
                                                      _Encoder.Identifier,
                                                      Functions.GenerateTimeStamp());

            // Exceptions from encryption or file writing propagate to the caller; the path is
            // returned only after the write has completed.
            Decryptor.SaveStringToEncryptedFile(FullOutputFilePath, FilePayloadAsString);

            return FullOutputFilePath;
        }

        /// <summary>
        /// Builds the dump lines in a fixed order. Sections are included or skipped by firmware
        /// version and by the encoder's support flags, so the set of lines varies by device while
        /// the order of those present stays the same.
        /// </summary>
        void ReadEncoderData() {
            // 3 / 4095 / 2.55 is about 0.00028729. The offset lines below multiply a raw offset by
            // K and by 1000, so a raw offset of 100 prints as 28.73 mV.
            double K = 3.0 / 4095.0 / 2.55;

            // 40 is only the starting capacity; the list grows past it, and the full set of lines
            // below is well over 40.
            _DataList = new List<string>(40);

            _DataList.Add("SerialNumber\t" + _Encoder.SerialNumber);
            _DataList.Add("Identifier\t" + _Encoder.Identifier.ToString());
            _DataList.Add("FirmwareVersion\t" + _Encoder.FirmwareVersion.ToString());
            _DataList.Add("FirmwareRevision\t" + _Encoder.FirmwareRevision.ToString());
            _DataList.Add("UUTrevision\t" + _Encoder.UUTrevision.ToString());

            // This is an ordered comparison, so any firmware from 3.8 upward includes both postfix
            // lines.
            if (_Encoder.FirmwareVersion >= 3.8) {
                _DataList.Add("Catalog_num_Postfix__1\t" + _Encoder.Catalog_Num_Postfix__1.ToString() + "\t" + Functions.num2str(_Encoder.Catalog_Num_Postfix__1));
                _DataList.Add("Catalog_num_Postfix__2\t" + _Encoder.Catalog_Num_Postfix__2.ToString() + "\t" + Functions.num2str(_Encoder.Catalog_Num_Postfix__2));
            }

            if (_Encoder.Protocol_parameter__Supported) {
                // The raw protocol number is printed next to its PROTOCOLS name; values with no
                // enum member, such as 3, print as digits twice.
                _DataList.Add("BiSS_Header\t" + _Encoder.Protocol.ToString() + "\t" + ((Constants.PROTOCOLS)_Encoder.Protocol).ToString());
            }

            if (_Encoder.FW_3_8_5_Functionality__Supported) {
                // "X" gives uppercase hex with no leading zeros, so 255 prints as 0xFF.
                _DataList.Add("SpecialFlags\t0x" + _Encoder.SpecialFlags.ToString("X"));
                _DataList.Add("SpecialFlags_bit_00__DigitalPotentiomer_Supported_OLD\t" + _Encoder.SpecialFlags_bit_00__DigitalPotentiomer_Supported_OLD);
                _DataList.Add("SpecialFlags_bit_01__DigitalPotentiomer_Inversed\t" + _Encoder.SpecialFlags_bit_01__DigitalPotentiomer_Inversed);
                _DataList.Add("SpecialFlags_bit_02__LUT_was_corrected\t" + _Encoder.SpecialFlags_bit_02__LUT_was_corrected);
                _DataList.Add("SpecialFlags_bit_03__OPR_was_clean\t" + _Encoder.SpecialFlags_bit_03__OPR_was_clean);
                _DataList.Add("SpecialFlags_bit_04__DigitalPotentiomer_Supported_NEW\t" + _Encoder.SpecialFlags_bit_04__DigitalPotentiomer_Supported_NEW);
                _DataList.Add("SpecialFlags_bit_05__DigitalPotentiomer_Hide\t" + _Encoder.SpecialFlags_bit_05__DigitalPotentiomer_Hide);
                _DataList.Add("SpecialFlags_bit_06__AdditionalResolutionBit_0\t" + _Encoder.SpecialFlags_bit_06__AdditionalResolutionBit_0);
                _DataList.Add("SpecialFlags_bit_07__AdditionalResolutionBit_1\t" + _Encoder.SpecialFlags_bit_07__AdditionalResolutionBit_1);
                _DataList.Add("SpecialFlags_bit_08__AdditionalResolutionBit_2\t" + _Encoder.SpecialFlags_bit_08__AdditionalResolutionBit_2);

                _DataList.Add("PotentiometerValues\t0x" + _Encoder.PotentiometerValues.ToString("X"));
                _DataList.Add("Potentiometer__Fine_value\t0x" + _Encoder.Potentiometer__Fine_value.ToString("X"));
                _DataList.Add("Potentiometer__Medium_value\t0x" + _Encoder.Potentiometer__Medium_value.ToString("X"));
                _DataList.Add("Potentiometer__Coarse_value\t0x" + _Encoder.Potentiometer__Coarse_value.ToString("X"));

                // The CPLD line is added only when this returns a value.
                int? CPLD_version = _Encoder.Get__CPLD_version();
                if (CPLD_version != null) {
                    _DataList.Add(string.Format("CPLD version\t0x{0:X}", CPLD_version.Value));
                }
            }

            if (_Encoder.is__Amplitude_treshold__Supported()) {
                // The threshold is cast to uint for the conversion. "N4" formats with four
                // decimals and group separators from the current culture, so the same value can
                // read differently on differently configured machines.
                _DataList.Add("Amplitude treshold\t" + _Encoder.Amplitude_treshold.ToString() + "\t" + _Encoder.Radius_counts2millivolts((uint)_Encoder.Amplitude_treshold).ToString("N4") + " [mv]");
            }

            // This is an exact equality test, so any version other than 3.9, higher ones included,
            // leaves out the ADC_bits line.
            if (3.9 == _Encoder.FirmwareVersion) {
                _DataList.Add("ADC_bits\t" + _Encoder.ADC_bits.ToString());
            }

            if (_Encoder.QuadRaw_supported == true) {
                _DataList.Add(string.Format("MASTER type\t{0}", _Encoder.MASTER_type));
                _DataList.Add(string.Format("ADC type\t{0}\t{1}", _Encoder.ADC_type, (Constants.ADC_TYPES)_Encoder.ADC_type));

                // These lines need both the outer support flag and this one. Flags 2 needs a third
                // flag on top of that.
                if (_Encoder.QR__AutoCalibration__Supported == true) {
                    _DataList.Add(string.Format("Auto-calibration flags\t0x{0:X}", _Encoder.QR__AutoCalibration_Flags));
                    if (_Encoder.QR__AUTO_CALIBRATION_FLAGS__02__Supported == true) {
                        _DataList.Add(string.Format("Auto-calibration flags 2\t0x{0:X}", _Encoder.QR__AutoCalibration_Flags__02));
                    }
                    _DataList.Add(string.Format("Auto-calibration Fine   jitter test max counts\t0x{0:X}", _Encoder.QR__AutoCalibration_FINE_JITTER_TEST_MAX_COUNTS));
                    _DataList.Add(string.Format("Auto-calibration Medium jitter test max counts\t0x{0:X}", _Encoder.QR__AutoCalibration_MEDIUM_JITTER_TEST_MAX_COUNTS));
                    _DataList.Add(string.Format("Auto-calibration Coarse jitter test max counts\t0x{0:X}", _Encoder.QR__AutoCalibration_COARSE_JITTER_TEST_MAX_COUNTS));

                    _DataList.Add(string.Format("Auto-calibration Fine max radius\t0x{0:X}", _Encoder.QR__AutoCalibration_FINE_MAX_RADIUS));
                    _DataList.Add(string.Format("Auto-calibration Fine   min radius\t0x{0:X}", _Encoder.QR__AutoCalibration_FINE_MIN_RADIUS));

                    _DataList.Add(string.Format("Auto-calibration Medium max radius\t0x{0:X}", _Encoder.QR__AutoCalibration_MEDIUM_MAX_RADIUS));
                    _DataList.Add(string.Format("Auto-calibration Medium min radius\t0x{0:X}", _Encoder.QR__AutoCalibration_MEDIUM_MIN_RADIUS));

                    _DataList.Add(string.Format("Auto-calibration Coarse max radius\t0x{0:X}", _Encoder.QR__AutoCalibration_COARSE_MAX_RADIUS));
                    _DataList.Add(string.Format("Auto-calibration Coarse min radius\t0x{0:X}", _Encoder.QR__AutoCalibration_COARSE_MIN_RADIUS));

                    _DataList.Add(string.Format("Auto-calibration Fine max offset\t0x{0:X}", _Encoder.QR__AutoCalibration_FINE_MAX_OFFSET));
                    _DataList.Add(string.Format("Auto-calibration Medium max offset\t0x{0:X}", _Encoder.QR__AutoCalibration_MEDIUM_MAX_OFFSET));
                    _DataList.Add(string.Format("Auto-calibration Coarse max offset\t0x{0:X}", _Encoder.QR__AutoCalibration_COARSE_MAX_OFFSET));

                    _DataList.Add(string.Format("Auto-calibration Max inter-channel error 1\t0x{0:X}", _Encoder.QR__AutoCalibration_MAX_INTERCHANNEL_ERROR_1));
                    _DataList.Add(string.Format("Auto-calibration Max inter-channel error 2\t0x{0:X}", _Encoder.QR__AutoCalibration_MAX_INTERCHANNEL_ERROR_2));
                }
            }

            {
                // The braces only scope these locals. MTAA is requested only when the flags
                // parameter came back with a value, so a missing flags parameter drops both lines.
                uint? Multi_turn_flags = _Encoder.QR__Get_Parameter__UINT(Constants.NCP_Parameter__Multiturn_Flags);   // Multiturn_Flags
                if (Multi_turn_flags != null) {
                    _DataList.Add(string.Format("Multi-turn flags\t0x{0:X}", Multi_turn_flags.Value));

                    uint? MTAA = _Encoder.QR__Get_Parameter__UINT(Constants.NCP_Parameter__Multiturn_MTAA);   // Multiturn_MTAA
                    if (MTAA != null) {
                        _DataList.Add(string.Format("MTAA\t0x{0:X}", MTAA.Value));
                    }
                }
            }

            // The formula is written as text beside K's value; ToString uses the current culture's
            // decimal separator.
            _DataList.Add("K\t3.0 / 4095.0 / 2.55\t" + K.ToString());
            _DataList.Add("TriSpeedMode\t" + _Encoder.TriSpeedMode.ToString());

            // Only firmware 3.7 with revision below 37 gets this block. For example, 3.7 at
            // revision 36 includes it, while 3.7 at revision 37 or any 3.8 does not.
            if ((3.7 == _Encoder.FirmwareVersion) &&
                (_Encoder.FirmwareRevision < 37)) {
                _DataList.Add("Mode\t" + _Encoder.Mode.ToString());
                _DataList.Add("ResolutionMode\t" + _Encoder.ResolutionMode);
                _DataList.Add("ExcitationEnabled\t" + _Encoder.ExcitationEnabled.ToString());
                _DataList.Add("BITEnabled\t" + _Encoder.BITEnabled.ToString());
                _DataList.Add("BITType\t" + _Encoder.BITType);
                _DataList.Add("ResetLineEnabled\t" + _Encoder.ResetLineEnabled.ToString());
                _DataList.Add("SwapCoarseAtNM\t" + _Encoder.SwapCoarseAtNM.ToString());
                _DataList.Add("DM_minmax\t" + _Encoder.DM_minmax.ToString());
                _DataList.Add("DC_minmax\t" + _Encoder.DC_minmax.ToString());
                // The second column scales CFME by 0.001 to two decimals, so 1500 prints as 1.50.
                _DataList.Add("CFME\t" + _Encoder.CFME.ToString() + "\t" + (0.001 * _Encoder.CFME).ToString("N2"));
                _DataList.Add("AZP\t" + _Encoder.AZP.ToString());
                _DataList.Add("UseVref\t" + _Encoder.UseVref.ToString());
                _DataList.Add("UseSWQEP\t" + _Encoder.UseSWQEP.ToString());
                _DataList.Add("Correct2ndHarmony\t" + _Encoder.Correct2ndHarmony.ToString());
                _DataList.Add("Correct4thHarmony\t" + _Encoder.Correct4thHarmony.ToString());
                _DataList.Add("Oversampling\t" + _Encoder.Oversampling.ToString());
                _DataList.Add("OversamplingDegree\t" + _Encoder.OversamplingDegree.ToString());
                _DataList.Add("CoreClock_and_SsiGap\t" + _Encoder.CoreClock_and_SsiGap.ToString());
                _DataList.Add("ErrorFlags\t" + _Encoder.ErrorFlags.ToString());
            }

            _DataList.Add("HysteresisInRegisterTerms\t" + _Encoder.HysteresisInRegisterTerms.ToString());
            _DataList.Add("HysteresisInHumanTerms\t" + _Encoder.HysteresisInHumanTerms.ToString());
            _DataList.Add("ResolutionInRegisterTerms\t" + _Encoder.ResolutionInRegisterTerms.ToString());
            _DataList.Add("ResolutionInHumanTerms\t" + _Encoder.ResolutionInHumanTerms.ToString());
            _DataList.Add("ResolutionInBits\t" + _Encoder.ResolutionInBits.ToString());
            _DataList.Add("HiSpeed_ReduceResolution_To_WholeBitResolution\t" + _Encoder.HiSpeed_ReduceResolution_To_WholeBitResolution.ToString());

            // Each radius limit is shown as raw counts and converted to millivolts through the
            // encoder's own conversion, not through K.
            _DataList.Add("FHRL\t" + _Encoder.FHRL_cnt.ToString() + "\t" + _Encoder.Radius_counts2millivolts(_Encoder.FHRL_cnt).ToString("N4") + " [mv]");
            _DataList.Add("FLRL\t" + _Encoder.FLRL_cnt.ToString() + "\t" + _Encoder.Radius_counts2millivolts(_Encoder.FLRL_cnt).ToString("N4") + " [mv]");
            _DataList.Add("MHRL\t" + _Encoder.MHRL_cnt.ToString() + "\t" + _Encoder.Radius_counts2millivolts(_Encoder.MHRL_cnt).ToString("N4") + " [mv]");
            _DataList.Add("MLRL\t" + _Encoder.MLRL_cnt.ToString() + "\t" + _Encoder.Radius_counts2millivolts(_Encoder.MLRL_cnt).ToString("N4") + " [mv]");
            _DataList.Add("CHRL\t" + _Encoder.CHRL_cnt.ToString() + "\t" + _Encoder.Radius_counts2millivolts(_Encoder.CHRL_cnt).ToString("N4") + " [mv]");
            _DataList.Add("CLRL\t" + _Encoder.CLRL_cnt.ToString() + "\t" + _Encoder.Radius_counts2millivolts(_Encoder.CLRL_cnt).ToString("N4") + " [mv]");
            _DataList.Add("CFEL\t" + _Encoder.CFEL.ToString());
            _DataList.Add("BitMap\t" + _Encoder.BitMap.ToString());
            _DataList.Add("BitMask\t" + _Encoder.BitMask.ToString());

            _DataList.Add("Fine Sine Offset\t" + _Encoder.FineSineOffset.ToString() + "\t" + (_Encoder.FineSineOffset * K * 1000).ToString("N2") + " mV");
            _DataList.Add("Fine Cosine Offset\t" + _Encoder.FineCosineOffset.ToString() + "\t" + (_Encoder.FineCosineOffset * K * 1000).ToString("N2") + " mV");

            _DataList.Add("Medium Sine Offset\t" + _Encoder.MediumSineOffset.ToString() + "\t" + (_Encoder.MediumSineOffset * K * 1000).ToString("N2") + " mV");
            _DataList.Add("Medium Cosine Offset\t" + _Encoder.MediumCosineOffset.ToString() + "\t" + (_Encoder.MediumCosineOffset * K * 1000).ToString("N2") + " mV");

            _DataList.Add("Coarse Sine Offset\t" + _Encoder.CoarseSineOffset.ToString() + "\t" + (_Encoder.CoarseSineOffset * K * 1000).ToString("N2") + " mV");
            _DataList.Add("Coarse Cosine Offset\t" + _Encoder.CoarseCosineOffset.ToString() + "\t" + (_Encoder.CoarseCosineOffset * K * 1000).ToString("N2") + " mV");

            _DataList.Add("FineECR\t" + _Encoder.FineECR.ToString());
            _DataList.Add("MediumECR\t" + _Encoder.MediumECR.ToString());
            _DataList.Add("CoarseECR\t" + _Encoder.CoarseECR.ToString());
            // The second column is the value as a share of the matching resolution, times 360.
            // With floating-point values, 1024 against a resolution of 4096 would print 90.00.
            _DataList.Add("LANLEBEX\t" + _Encoder.LANLEBEX.ToString() + "\t" + ((_Encoder.LANLEBEX / _Encoder.CoarseResolution) * 360).ToString("N2"));
            _DataList.Add("MAA\t" + _Encoder.MAA.ToString() + "\t" + ((_Encoder.MAA / _Encoder.MediumResolution) * 360).ToString("N2"));
            _DataList.Add("UZP\t" + _Encoder.UZP.ToString());

            // BITEnabled is also written in the 3.7 block above, so those dumps contain this key
            // twice. Anything reading the file by key must allow for that.
            _DataList.Add("BITEnabled\t" + _Encoder.BITEnabled.ToString());
            _DataList.Add("ReverseRotationEnabled\t" + _Encoder.ReverseRotationEnabled.ToString());
            _DataList.Add("MemoryInconsistencyTest\t" + _Encoder.MemoryInconsistencyTest.ToString());
            _DataList.Add("RadiusTest\t" + _Encoder.RadiusTest.ToString());
            _DataList.Add("ShaftMovementTest\t" + _Encoder.ShaftMovementTest.ToString());
            _DataList.Add("SwitchingTest\t" + _Encoder.SwitchingTest.ToString());
            _DataList.Add("CoarseToFineErrorTest\t" + _Encoder.CoarseToFineErrorTest.ToString());
            _DataList.Add("SectionTest\t" + _Encoder.SectionTest.ToString());
            _DataList.Add("VddTest\t" + _Encoder.VddTest.ToString());
            _DataList.Add("DF_minmax\t" + _Encoder.DF_minmax.ToString());
            _DataList.Add("DF1F2\t" + _Encoder.DF1F2.ToString());
            _DataList.Add("SwitchDelta\t" + _Encoder.SwitchDelta.ToString());
            _DataList.Add("NM_Trials\t" + _Encoder.NM_Trials.ToString());
            _DataList.Add("MinZoneLimit_cnt\t" + _Encoder.MinZoneLimit_cnt.ToString() + " counts");
            _DataList.Add("MaxZoneLimit_cnt\t" + _Encoder.MaxZoneLimit_cnt.ToString() + " counts");
            _DataList.Add("BITErrorMaskEnabled\t" + _Encoder.BITErrorMaskEnabled.ToString());
            _DataList.Add("RuntimeBITSticky\t" + _Encoder.RuntimeBITSticky.ToString());
            _DataList.Add("APMode\t" + _Encoder.APMode.ToString());
            _DataList.Add("APModeShift\t" + _Encoder.APModeShift.ToString());
            _DataList.Add("VddLowLimit\t" + _Encoder.VddLowLimit.ToString());
            _DataList.Add("AqB_enabled\t" + _Encoder.AqB_enabled.ToString());
            _DataList.Add("CurrentMode\t" + _Encoder.CurrentMode);
        }

        /// <summary>
        /// The folder and name are kept in locals and copied into the ref parameters only after the
        /// write succeeds. On cancel or on an exception, the caller's variables keep whatever they
        /// held before, which is null in CreateDump.
        /// </summary>
        bool SaveEncoderData(bool Encrypt, ref string NameOfGeneratedFile, ref string FolderWithGeneratedFile) {
            string FilePayloadAsString;
            string FolderWithGeneratedFile_;
            string NameOfGeneratedFile_;

            // Get Output file
            FolderBrowserDialog Fbd = new FolderBrowserDialog {
                Description = "Select folder to save encoder data",
                ShowNewFolderButton = true,
                RootFolder = Environment.SpecialFolder.Desktop
            };
            // The dialog is modal and blocks this thread until the user closes it.
            DialogResult res = Fbd.ShowDialog();

            // Nothing is written when the dialog is cancelled.
            if (DialogResult.OK != res)
                return false;

            FolderWithGeneratedFile_ = Fbd.SelectedPath;

            string TimeStampAsString = Functions.GenerateTimeStamp();
            // The timestamp is taken once here, so the name reflects the save time, not the time
            // the encoder was read.
            NameOfGeneratedFile_ = _Encoder.SerialNumber + "_"
                                                         + _Encoder.Identifier.ToString() + "__"
                                                         + TimeStampAsString + ".dmp";

            // Collect Data to be saved
            StringBuilder Builder = new StringBuilder();

            // Same line format as Create_Customer_Dump, so both paths produce identical file text
            // for the same encoder data.
            foreach (string iData in _DataList) {
                Builder.AppendFormat("{0}\n", iData);
            }

            FilePayloadAsString = Builder.ToString();

            // Encrypt and save data
            Decryptor.SaveStringToEncryptedFile(
                                                OutputFileName: FolderWithGeneratedFile_ + "\\" + NameOfGeneratedFile_,     // Full Path
                                                DataString: FilePayloadAsString
                                               );

            // These assignments run only after SaveStringToEncryptedFile returns, so the caller
            // sees a name and folder only when the file exists.
            NameOfGeneratedFile = NameOfGeneratedFile_;
            FolderWithGeneratedFile = FolderWithGeneratedFile_;
            return true;
        }
    } // class EncoderDump
}     // namespace QuateTec
