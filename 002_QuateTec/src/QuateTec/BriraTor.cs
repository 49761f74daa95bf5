/*
 * Holds the state read from one encoder unit and turns its firmware version and revision into
 * feature flags and derived values. Analyze__Backward_compatibility must run once firmwareVersion
 * is known. It caches the FW 3.8.5 and protocol-parameter answers and sets the QuadRaw flags,
 * which SerialNumber and DigitalPotentiometer__is_Show_to_customer read later. The resolution
 * getters combine the ECR fields, the register exponent, the per-version base resolution from
 * EA_Resolution and the additional-resolution special flags. ParseResponse__RALROTRA sorts a reply
 * in ReceiveBuffer into one of three kinds: standard, a checksummed B0-EE error report carrying
 * error flags, or invalid. Several version checks show a modal DEBUG TRAP message box on an
 * unexpected version and return a neutral value instead of throwing.
 */
using System;
using System.Windows.Forms;
using ObroLin;

namespace QuateTec
{
    public partial class BriraTor
    {

        private bool _is_ErrorResponse_Contains_ErrorDescription;
        /// <summary>
        /// Write-only from outside, through the ShouldIRaiseNotBITWarning setter.
        /// </summary>
        private bool shouldIRaiseNotBITWarning;
        public IEncoderBridge encoderBridge;
        private const int _buffer_Length = 700;
        private uint errorFlags;
        /// <summary>
        /// Reset_ErrorFlags__Occured_LastTime clears only this field, so
        /// errorFlags__Occured_FromBegin keeps its bits across resets.
        /// </summary>
        private uint errorFlags__Occured_LastTime;
        private uint errorFlags__Occured_FromBegin;
        private short mode;
        private int uUTrevision;
        /// <summary>
        /// Compared with exact double literals such as 3.8 and 3.9 throughout. Zero means the
        /// version is not yet detected, and Analyze__Backward_compatibility throws in that case.
        /// </summary>
        private double firmwareVersion;
        private uint firmwareRevision;
        private uint identifier;
        private bool reverseRotationEnabled;
        private uint catalog_Num_Postfix__1;
        private uint catalog_Num_Postfix__2;
        private bool triSpeedMode;
        private uint hysteresisInRegisterTerms;
        private int fineSineOffset;
        private int fineCosineOffset;
        private int mediumSineOffset;
        private int mediumCosineOffset;
        private int coarseSineOffset;
        private int coarseCosineOffset;
        private uint fineECR;
        private uint mediumECR;
        private uint coarseECR;
        private int lanleBex;
        private int mAA;
        private int _protocol;
        private int _specialFlagsForOblenix;
        private bool _specialFlags_bit_00__DigitalPotentiomer_Supported_OLD;
        private bool _specialFlags_bit_01__DigitalPotentiomer_Inversed;
        private bool _specialFlags_bit_02__LUT_was_corrected;
        private bool _specialFlags_bit_03__OPR_was_clean;
        private bool _specialFlags_bit_04__DigitalPotentiomer_Supported_NEW;
        private bool _specialFlags_bit_05__DigitalPotentiomer_Hide;
        /// <summary>
        /// Bits 06..08 are read as extra resolution of 1, 2 and 4 bits, applied only on firmware
        /// that supports additional resolution bits.
        /// </summary>
        private bool _specialFlags_bit_06__AdditionalResolutionBit_0;
        private bool _specialFlags_bit_07__AdditionalResolutionBit_1;
        private bool _specialFlags_bit_08__AdditionalResolutionBit_2;
        private int _potentiometerValues;
        private byte _potentiometer__Fine_value;
        private byte _potentiometer__Medium_value;
        private byte _potentiometer__Coarse_value;
        private int _amplitude_treshold;
        private uint _QR__ADC_type;
        private string _QR__MASTER_type;
        private string _QR__SN_string;
        /// <summary>
        /// Handed out only as a copy through QR_ParametersBuffer.
        /// </summary>
        private byte[] _QR_ParametersBuffer;
        private uint aZP;
        private ushort cFME;
        private bool vddTest;
        private bool reportBITinSSiEna;
        private uint coreClock_and_SsiGap;
        private bool correct2ndHarmony;
        private bool correct4thHarmony;
        private bool useVref;
        private bool useSWQEP;
        private bool oversampling;
        private uint oversamplingDegree;
        /// <summary>
        /// Used as a power-of-two divisor in the resolution getters. ResolutionInRegisterTerms
        /// exposes only its low byte.
        /// </summary>
        private uint resolutionInRegisterTerms;
        private uint fHRL;
        private uint fLRL;
        private uint mHRL;
        private uint mLRL;
        private uint cHRL;
        private uint cLRL;
        private uint cFEL;
        private byte bitMap;
        private ushort bitMask;
        private bool excitationEnabled;
        private bool bITEnabled;
        private bool resetLineEnabled;
        private bool swapCoarseAtNM;
        private bool memoryInconsistencyTest;
        private bool radiusTest;
        private bool shaftMovementTest;
        private bool switchingTest;
        private bool coarseToFineErrorTest;
        private bool sectionTest;
        private uint dF_minmax;
        private uint dF1F2;
        private uint nM_Trials;
        private uint switchDelta;
        private uint minZoneLimit_cnt;
        private uint maxZoneLimit_cnt;
        private bool bITErrorMaskEnabled;
        private bool runtimeBITSticky;
        private APMode aPMode;
        private int aPModeShift;
        private uint vddLowLimit;
        private bool hiSpeed_ReduceResolution_To_WholeBitResolution;
        private bool aqB_enabled;
        internal bool _Use_Exception_Instead_MessageBox;


        #region //Backward compatibility____________________________________

        /// <summary>
        /// Поддерживается ли функциональность FW 3.8.5
        /// </summary>
        private bool _FW_3_8_5_Functionality__Supported;
        /// <summary>
        /// Versions are compared as doubles, so 3.11 counts as below 3.8 here and returns false.
        /// Only an exact 3.8 reaches the revision list.
        /// </summary>
        private bool is__3_8_5_Functionality__Supported()
        {
            if (firmwareVersion < 3.8)
                return false;
            if (firmwareVersion > 3.8)
                return true;
            //В версии 3.8 поддерживают только отдельные ревизии:
            if (5 == firmwareRevision ||
                (650 <= firmwareRevision && 660 >= firmwareRevision) ||
                (978 <= firmwareRevision && 990 >= firmwareRevision) ||
                6 == firmwareRevision 
               )
                return true;
            return false;
        }//func is Fw 3.8.5 functionality supported
        /// <summary>
        /// Поддерживается ли функциональность FW 3.8.5
        /// </summary>
        public bool FW_3_8_5_Functionality__Supported
        {
            get
            {
                // Returns the value cached by Analyze__Backward_compatibility, so it reads false
                // until that method has run.
                return _FW_3_8_5_Functionality__Supported;
            }
        }//FW 385



        /// <summary>
        /// Поддерживаются ли параметры протокола, начинающиеся с ErrCode
        /// </summary>
        private bool _Protocol_parameter__Supported;
        private bool is__Protocol_parameter__Supported()
        {
            // 3.11 must be caught explicitly: as a double it is below 3.8 and would otherwise fall
            // through to the debug message box.
            if (3.11 == firmwareVersion)
                return false;
            if (3.7 == firmwareVersion)
                return false;
            if (3.8 == firmwareVersion)
            {
                // Unlike the 3.8.5 check, every revision from 964 upward qualifies here, so
                // 3.8.1000 is accepted.
                if (5 == firmwareRevision ||
                    (650 <= firmwareRevision && 660 >= firmwareRevision) ||
                    (964 <= firmwareRevision) || //Поддерживается начиная с FW = 3.8.964
                    6 == firmwareRevision  
                   )
                    return true;
                return false;
            }
            // Any version above 3.8, including 3.9 and 4.x, supports the parameters.
            if (firmwareVersion > 3.8)
                return true;

            // Only versions below 3.8 other than 3.7 and 3.11 reach this point, for example 3.5.
            // This blocks on a modal box during Analyze__Backward_compatibility and then reports
            // no support.
            MessageBox.Show(string.Format(
                "BiSS_Header:\n" +
                "Function BriraTor.Is__Protocol_parameter__Supported() was called for FW = {0:N1}.{1}"
                , firmwareVersion, firmwareRevision
                ), "DEBUG TRAP");
            return false;
        }//func is protocol parameter supported
        /// <summary>
        /// Поддерживаются ли параметры протокола, начинающиеся с ErrCode
        /// </summary>
        public bool Protocol_parameter__Supported
        {
            get
            {
                return _Protocol_parameter__Supported;
            }
        }//prop protocol parameter supported

        
        /// <summary>
        /// Есть ли в юните старая таблица с !потенциометрами
        /// </summary>
        public bool is__Amplitude_treshold__Supported()
        {
            // True for exactly one firmware build, 3.8 revision 650.
            return (3.8 == firmwareVersion &&
                    650 == firmwareRevision);
        }//func is Amplitudes_corrections_Suported()


        #endregion //Backward compatibility_________________________________




        #region //QuadRaw properties________________________________________

        public bool QuadRaw_supported
        {
            get;
            private set;
        }//prop QuadRaw supported
        public bool QR__AutoCalibration__Supported
        {
            get;
            private set;
        }//prop QuadRaw AutoCalibration supported
        public bool QR__AUTO_CALIBRATION_FLAGS__02__Supported
        {
            get;
            private set;
        }//prop QuadRaw AutoCalibration-flags-1 supported
        public bool QR__AutoCalibrationCfg__Supported
        {
            get;
            private set;
        }//prop QuadRaw AutoCalibration-Config supported

        #endregion //QuadRaw properties_____________________________________






        /// <summary>
        /// Показывать ли цифровой потенциометр пользователю
        /// </summary>
        public bool DigitalPotentiometer__is_Show_to_customer()
        {
            // All three must hold to hide the potentiometer early: no 3.8.6 extra bits, not
            // QuadRaw and not major 6. Otherwise the device must support it and its hide flag must
            // be clear.
            if ((false == is_386_AdditionalResolutionBits_supported())
                && (false == QuadRaw_supported)
                && (6 != (int)firmwareVersion)) //QuadSSI
                return false;
            if (false == DigitalPotentiometer__is_Supported())
                return false;
            return (false == _specialFlags_bit_05__DigitalPotentiomer_Hide);
        }
        public bool DigitalPotentiometer__is_Supported()
        {
            //Старое или новое, не важно
            return (_specialFlags_bit_00__DigitalPotentiomer_Supported_OLD ||
                    _specialFlags_bit_04__DigitalPotentiomer_Supported_NEW);
        }
        public bool is_386_AdditionalResolutionBits_supported()
        {
            return (Functions.is_386_AdditionalResolutionBits_supported(firmwareVersion, firmwareRevision));
        }
        private void Analyze__Backward_compatibility()
        {
            // Guards the call order: firmwareVersion must be filled in before the compatibility
            // flags are derived.
            if (0 == firmwareVersion)
                throw new Exception(
                    "BUG in BriraTor. Analyze__Backward_compatibility() called before detecting of FW version");

            _FW_3_8_5_Functionality__Supported = is__3_8_5_Functionality__Supported();
            _Protocol_parameter__Supported = is__Protocol_parameter__Supported();

            // The QR flags are cleared first, so a later call for a different version does not
            // keep flags left over from a previous unit.
            QR__AutoCalibration__Supported =
                QR__AUTO_CALIBRATION_FLAGS__02__Supported =
                    QR__AutoCalibrationCfg__Supported =
                        false;

            // Uses the major version by truncation, so 4.1 and 4.9 both count as major 4. Major 6
            // is not QuadRaw here, yet it can still get the autocalibration flags below.
            QuadRaw_supported = (4 == (int)firmwareVersion ||
                                 5 == (int)firmwareVersion ||
                                 7 == (int)firmwareVersion ||
                                 9 == (int)firmwareVersion
                                );

            switch ((int) firmwareVersion)
            {
                case 4: //Поддержка QR-автокалибровки
                {
                    // Only an exact 4.1 is graded by revision: revision 0 gets autocalibration
                    // only, revision 1 adds Cfg, and revision 2 or higher also adds FLAGS__02.
                    // Version 4.0 gets none.
                    if (4.1 == firmwareVersion)
                    {
                        QR__AutoCalibration__Supported = true;
                        if (1 <= firmwareRevision)
                            QR__AutoCalibrationCfg__Supported = true;
                        if (2 <= firmwareRevision)
                            QR__AUTO_CALIBRATION_FLAGS__02__Supported = true;
                    }
                    else if (4.1 < firmwareVersion)
                    {
                        QR__AutoCalibration__Supported =
                            QR__AUTO_CALIBRATION_FLAGS__02__Supported =
                                QR__AutoCalibrationCfg__Supported =
                                    true;
                    }
                    break;
                }//case 4
                case 6:
                {
                    // 6.0 gets no autocalibration flags; 6.1 and above get all three. Majors 5 and
                    // 7 fall through the switch with all three left false.
                    if (6.1 <= firmwareVersion)
                        QR__AutoCalibration__Supported =
                            QR__AUTO_CALIBRATION_FLAGS__02__Supported =
                                QR__AutoCalibrationCfg__Supported =
                                    true;
                    break;
                }//case 6
                case 9:
                {
                    QR__AutoCalibration__Supported =
                        QR__AUTO_CALIBRATION_FLAGS__02__Supported =
                            QR__AutoCalibrationCfg__Supported =
                                true;
                    break;
                }
            }//switch major firmwareVersion
        }//func analyze_Backward_compatibility

        //QSSI v.6.x?
        internal bool Is_FW_6()
        {
            // Truncates, so any 6.x counts.
            return (6 == (int)firmwareVersion);
        }



        /// <summary>
        /// BriraTor object will interpret next BIT detection as sucess session even if BIT doesn't switch properly between old an new bits from request to request
        /// </summary>
        public bool ShouldIRaiseNotBITWarning { set { shouldIRaiseNotBITWarning = value; } }

        public string EncoderConnDescription
        {
            get
            {
                // Null when no encoder bridge is attached.
                return encoderBridge?.getConnectionDescription();
            }
        }

        public bool IsEncoderAlive
        {
            get
            {
                // Reports false when this encoder is not being sampled or has no bridge, without
                // querying the bridge.
                if (doISampleThisEncoder)
                {
                    return encoderBridge?.isAlive() ?? false;
                }
                return false;

            }
        }
        public uint ErrorFlags { get { return errorFlags; } }
        public uint ErrorFlags__Occured_LastTime { get { return errorFlags__Occured_LastTime; } }
        public void Reset_ErrorFlags__Occured_LastTime() { errorFlags__Occured_LastTime = 0; }
        public uint ErrorFlags__Occured_FromBegin { get { return errorFlags__Occured_FromBegin; } }

        public string CurrentMode { get { return currentMode; } }
        public short Mode { get { return mode; } }

        /// <summary>
        /// Получить радиус в мВ
        /// </summary>
        /// <param name="RadiusInCounts">Сколько отсчётов</param>
        /// <returns>как мВ</returns>
        internal double Radius_counts2millivolts(uint RadiusInCounts)
        {
            // Only meaningful below FW 4, where Vref is fixed at 2.55. For example, 10000 counts
            // gives 375*100/(512*2.55) ≈ 28.7.
            if (firmwareVersion >= 4)
            {
                return 0;//Не должна вызываться никогда
            }
            double Vref = 2.55; //Для FW < 4 - известное, не читалось
            return (375.0 * Math.Sqrt(RadiusInCounts) / (512.0 * Vref));
        }
        public int UUTrevision { get { return uUTrevision; } }
        public double FirmwareVersion { get { return firmwareVersion; } }
        public uint FirmwareRevision { get { return firmwareRevision; } }
        public string SerialNumber {
            get
            {
                // Plain devices use serialNumber. QuadRaw and major-6 devices prefer the QR serial
                // string, falling back to serialNumber when that string is null or blank.
                if ((false == QuadRaw_supported)&&(6!= (int)firmwareVersion))
                    return serialNumber;
                //А и устройство - QuadSSI
                if (false == string.IsNullOrWhiteSpace(_QR__SN_string))
                    return _QR__SN_string;
                return serialNumber;
            }
        }
        public uint Identifier { get { return identifier; } }
        public bool ReverseRotationEnabled { get { return reverseRotationEnabled; } }
        public uint Catalog_Num_Postfix__1 { get { return catalog_Num_Postfix__1; } }
        public uint Catalog_Num_Postfix__2 { get { return catalog_Num_Postfix__2; } }
        public bool TriSpeedMode
        {
            get
            {
                return triSpeedMode;
            }
        }
        public uint HysteresisInRegisterTerms { get { return hysteresisInRegisterTerms; } }
        public double HysteresisInHumanTerms
        {
            get
            {
                // Scales the register hysteresis by 360 over ResolutionInHumanTerms. For example,
                // 2 with a resolution of 8192 gives about 0.088. A zero resolution yields infinity
                // or NaN rather than an exception, because the division is done in double.
                return 360.0 * hysteresisInRegisterTerms / ResolutionInHumanTerms;

            }
        }
       
        public int FineSineOffset { get { return fineSineOffset; } }
        public int FineCosineOffset { get { return fineCosineOffset; } }
        public int MediumSineOffset { get { return mediumSineOffset; } }
        public int MediumCosineOffset { get { return mediumCosineOffset; } }
        public int CoarseSineOffset { get { return coarseSineOffset; } }
        public int CoarseCosineOffset { get { return coarseCosineOffset; } }
        public uint FineECR { get { return fineECR; } }
        public uint MediumECR { get { return mediumECR; } }
        public uint CoarseECR { get { return coarseECR; } }
        public int LANLEBEX { get { return lanleBex; } }
        public int MAA { get { return mAA; } }
        public uint UZP { get; private set; }
        public int Protocol { get { return _protocol; } }
        public int SpecialFlags { get { return _specialFlagsForOblenix; } }
        public bool SpecialFlags_bit_00__DigitalPotentiomer_Supported_OLD { get { return _specialFlags_bit_00__DigitalPotentiomer_Supported_OLD; } }
        public bool SpecialFlags_bit_01__DigitalPotentiomer_Inversed { get { return _specialFlags_bit_01__DigitalPotentiomer_Inversed; } }
        public bool SpecialFlags_bit_02__LUT_was_corrected { get { return _specialFlags_bit_02__LUT_was_corrected; } }
        public bool SpecialFlags_bit_03__OPR_was_clean { get { return _specialFlags_bit_03__OPR_was_clean; } }
        public bool SpecialFlags_bit_04__DigitalPotentiomer_Supported_NEW { get { return _specialFlags_bit_04__DigitalPotentiomer_Supported_NEW; } }
        public bool SpecialFlags_bit_05__DigitalPotentiomer_Hide { get { return _specialFlags_bit_05__DigitalPotentiomer_Hide; } }
        public bool SpecialFlags_bit_06__AdditionalResolutionBit_0 { get { return _specialFlags_bit_06__AdditionalResolutionBit_0; } }
        public bool SpecialFlags_bit_07__AdditionalResolutionBit_1 { get { return _specialFlags_bit_07__AdditionalResolutionBit_1; } }
        public bool SpecialFlags_bit_08__AdditionalResolutionBit_2 { get { return _specialFlags_bit_08__AdditionalResolutionBit_2; } }
        public bool SpecialFlags_bit_09__OPR_correction { get; private set; }
        public int PotentiometerValues { get { return _potentiometerValues; } }
        public byte Potentiometer__Fine_value { get { return _potentiometer__Fine_value; } }
        public byte Potentiometer__Medium_value { get { return _potentiometer__Medium_value; } }
        public byte Potentiometer__Coarse_value { get { return _potentiometer__Coarse_value; } }
        public int ADC_bits
        {
            get
            {
                // Throws for every firmware except an exact 3.9.
                if (3.9 != firmwareVersion)
                    throw new Exception("BriraTor.ADC_bits has been called for FW " + firmwareVersion.ToString());

                return _ADC_bits;
            }
        }
        public int Amplitude_treshold { get {return _amplitude_treshold;} }
        public bool is14bitTable
        {
            get
            {
                bool Result = false;

                // True for any version 4 or higher.
                if (FirmwareVersion >= 4)
                    Result = true;

                return Result;
            }
        }


        public uint ADC_type
        {
            get { return _QR__ADC_type; }
        }//prop ADC_type
        public string MASTER_type
        {
            get { return _QR__MASTER_type; }
        }//prop MASTER_type
        public string SN_string
        {
            get { return _QR__SN_string; }
        }//prop SN_string


        public uint QR__AutoCalibration_Flags { get; private set; }
        public uint QR__AutoCalibration_Flags__02 { get; private set; }
        public uint QR__AutoCalibration_FINE_JITTER_TEST_MAX_COUNTS { get; private set; }
        public uint QR__AutoCalibration_MEDIUM_JITTER_TEST_MAX_COUNTS { get; private set; }
        public uint QR__AutoCalibration_COARSE_JITTER_TEST_MAX_COUNTS { get; private set; }
        public uint QR__AutoCalibration_FINE_MAX_RADIUS { get; private set; }
        public uint QR__AutoCalibration_FINE_MIN_RADIUS { get; private set; }
        public uint QR__AutoCalibration_MEDIUM_MAX_RADIUS { get; private set; }
        public uint QR__AutoCalibration_MEDIUM_MIN_RADIUS { get; private set; }
        public uint QR__AutoCalibration_COARSE_MAX_RADIUS { get; private set; }
        public uint QR__AutoCalibration_COARSE_MIN_RADIUS { get; private set; }
        public uint QR__AutoCalibration_FINE_MAX_OFFSET { get; private set; }
        public uint QR__AutoCalibration_MEDIUM_MAX_OFFSET { get; private set; }
        public uint QR__AutoCalibration_COARSE_MAX_OFFSET { get; private set; }
        public uint QR__AutoCalibration_MAX_INTERCHANNEL_ERROR_1 { get; private set; }
        public uint QR__AutoCalibration_MAX_INTERCHANNEL_ERROR_2 { get; private set; }

        internal byte[] QR_ParametersBuffer
        {
            // Returns a fresh copy, so callers can change it without touching the stored buffer. A
            // null buffer makes this getter throw.
            get { return _QR_ParametersBuffer.Clone() as byte[]; }
        }




    public string ResolutionMode { get { return resolutionMode; } }
        public uint AZP { get { return aZP; } }
        public ushort DM_minmax { get { return dM_minmax; } }
        public ushort DC_minmax { get { return dC_minmax; } }
        public ushort CFME { get { return cFME; } }
        public bool VddTest { get { return vddTest; } }
        public bool ReportBITinSSiENA { get { return reportBITinSSiEna; } }
        public uint CoreClock_and_SsiGap { get { return coreClock_and_SsiGap; } }
        public double SineTagOffset { get { return sineTagOffset; } }
        public double CosineTagOffset { get { return cosineTagOffset; } }
        public double CoarseGain { get { return coarseGain; } }
        public double MediumGain { get { return mediumGain; } }
        public double FineGain { get { return fineGain; } }
        public double Coarsek3 { get { return coarsek3; } }
        public double CoarseSineTheta { get { return coarseSineTheta; } }
        public double CoarseCosineTheta { get { return coarseCosineTheta; } }
        public double Mediumk3 { get { return mediumk3; } }
        public double MediumSineTheta { get { return mediumSineTheta; } }
        public double MediumCosineTheta { get { return mediumCosineTheta; } }
        public double Finek3 { get { return finek3; } }
        public double FineSineTheta { get { return fineSineTheta; } }
        public double FineCosineTheta { get { return fineCosineTheta; } }
        public bool Correct2ndHarmony { get { return correct2ndHarmony; } }
        public bool Correct4thHarmony { get { return correct4thHarmony; } }
        public bool UseVref { get { return useVref; } }
        public bool UseSWQEP { get { return useSWQEP; } }
        public bool Oversampling { get { return oversampling; } }
        public uint OversamplingDegree { get { return oversamplingDegree; } }
        /// <summary>
        /// Exposes only the low 8 bits of the stored register value.
        /// </summary>
        public byte ResolutionInRegisterTerms { get { return (byte)(resolutionInRegisterTerms & 0xFF); } }
        public int ResolutionInHumanTerms {
            get {


                // High-speed mode takes priority over resolutionMode and ignores the
                // additional-resolution flags.
                if (APMode.HighSpeed == this.APMode)
                {
                    if (hiSpeed_ReduceResolution_To_WholeBitResolution)
                    {
                        // Worked through with Int64 arithmetic, left to right. With ECR 4, binary
                        // resolution 16384 and register value 2: 4*16384=65536, /4=16384,
                        // *2=32768, /4=8192. A zero coarseECR throws DivideByZeroException.
                        return
                            (int)
                                (((Int64)CoarseECR) * (int) CoarseBinaryResolution/
                                 (int) Math.Pow(2, resolutionInRegisterTerms) * 2/((Int64) coarseECR));
                    }
                    else
                    {
                        // Same inputs give 4*16384/4 = 16384 in int arithmetic.
                        return
                            (int)
                             ((int)CoarseECR * (int)CoarseBinaryResolution/
                                 ((int) Math.Pow(2, resolutionInRegisterTerms)));                    
                    }


                }//if hs mode


                if ("Binary" == resolutionMode)
                {
                    // The multiplication is done in double and then truncated to int. For example,
                    // fineECR 4, base 16384 and register value 2 give 16384.
                    int Result = (int)((fineECR * FineBinaryResolution) / Math.Pow(2, resolutionInRegisterTerms));

                    //Добавляем дополнительное разрешение для FW 3.8.6 и для QR FW
                    if (is_386_AdditionalResolutionBits_supported() ||
                        Functions.is_QR_AdditionalResolutionBits_supported(firmwareVersion, firmwareRevision)
                        )
                    {
                        // Each set flag doubles the result the matching number of times: bit 06
                        // gives ×2, bit 07 gives ×4, bit 08 gives ×16. Bits 06 and 07 together
                        // give ×8, so 65536 becomes 524288.
                        if (_specialFlags_bit_06__AdditionalResolutionBit_0)
                            Result = Result <<1;
                        if (_specialFlags_bit_07__AdditionalResolutionBit_1)
                            Result = Result << 2;                        
                        if (_specialFlags_bit_08__AdditionalResolutionBit_2)
                            Result = Result << 4;                        

                    }

                    return (Result);
                }//if binary
                else //Human-CYBEVIO-80
                    return (int)fineECR * 8000 / (int)Math.Pow(2, resolutionInRegisterTerms);
            }//get
        }//prop


        public double ResolutionInBits
        {
            get
            {
                // Only binary mode has a bit count; other modes report 0.
                if ("Binary" != resolutionMode)
                    return 0;
                // Log2 of the same base value that ResolutionInHumanTerms uses. For example, 65536
                // gives 16.
                double Candidate = Math.Log(
                    (int)fineECR * FineBinaryResolution / (int)Math.Pow(2, resolutionInRegisterTerms), 2);
                // A zero product makes Log return negative infinity, which is reported as 0.
                if (Double.NegativeInfinity == Candidate || Double.PositiveInfinity == Candidate)
                    return 0;
                //Добавляем дополнительное разрешение для FW 3.8.6 и для QR FW
                if (is_386_AdditionalResolutionBits_supported() ||
                    Functions.is_QR_AdditionalResolutionBits_supported(firmwareVersion, firmwareRevision))
                {
                    // Adds 1, 2 and 4 bits, matching the shifts in ResolutionInHumanTerms. With
                    // bit 06 set, 16 becomes 17.
                    if (_specialFlags_bit_06__AdditionalResolutionBit_0)
                        ++Candidate;
                    if (_specialFlags_bit_07__AdditionalResolutionBit_1)
                        Candidate += 2;
                    if (_specialFlags_bit_08__AdditionalResolutionBit_2)
                        Candidate += 4;
                }
                return Candidate;
            }//prop
        }//prop


        /// <summary>
        /// Разрешение энкодера в отсчётах, по версии FW
        /// </summary>
        private uint EA_Resolution()
        {
            // Below 3.9 the unit uses the 12-bit constant, exactly 3.9 uses the binary value, and
            // 4 and above use the 14-bit constant.
            if (firmwareVersion < 3.9)
                return Constants.EA_Resolution__12;
            if (3.9 == firmwareVersion)
                return _EA_Resolution__Binary;
            if (firmwareVersion >= 4)
                return Constants.EA_Resolution__14;
            // Reached only for versions strictly between 3.9 and 4, such as 3.95. The 0 returned
            // then makes the resolution getters yield 0.
            MessageBox.Show("ERROR:\nWrong FW version " + firmwareVersion.ToString() + " passed to BriraTor.EA_Resolution()", "DEBUG TRAP");
            return 0;
        }//func EA_Resolution
        /// <summary>
        /// All four resolution properties return the same per-version value from EA_Resolution.
        /// </summary>
        public double FineBinaryResolution { get { return EA_Resolution(); } }
        public double CoarseBinaryResolution { get { return EA_Resolution(); } }
        public double MediumResolution { get { return EA_Resolution(); } }
        public double CoarseResolution { get { return EA_Resolution(); } }
        public uint FHRL_cnt { get { return fHRL; } }
        public uint FLRL_cnt { get { return fLRL; } }
        public uint MHRL_cnt { get { return mHRL; } }
        public uint MLRL_cnt { get { return mLRL; } }
        public uint CHRL_cnt { get { return cHRL; } }
        public uint CLRL_cnt { get { return cLRL; } }
        public uint CFEL { get { return cFEL; } }
        public byte BitMap { get { return bitMap; } }
        public ushort BitMask { get { return bitMask; } }

        

        /// <summary>
        /// Действует ли BIT: включён или поддерживается версией FW
        /// </summary>
        /// <returns></returns>
        public bool is_BIT_Effective()
        {
            // BIT counts as effective if it is enabled, or if the firmware is 3.8 or newer by
            // Functions.FW_A__More_Or_Equal__FW_B, whatever the enable flag says.
            return ((bITEnabled) || (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8)));
        }//func is_BIT_Effective
        public bool ExcitationEnabled { get { return excitationEnabled; } }
        public bool BITEnabled { get { return bITEnabled; } }
        public string BITType { get { return bITType; } }
        public bool ResetLineEnabled { get { return resetLineEnabled; } }
        public bool SwapCoarseAtNM { get { return swapCoarseAtNM; } }
        public bool MemoryInconsistencyTest { get { return memoryInconsistencyTest; } }
        public bool RadiusTest { get { return radiusTest; } }
        public bool ShaftMovementTest { get { return shaftMovementTest; } }
        public bool SwitchingTest { get { return switchingTest; } }
        public bool CoarseToFineErrorTest { get { return coarseToFineErrorTest; } }
        public bool SectionTest { get { return sectionTest; } }
        public uint DF_minmax { get { return dF_minmax; } }
        public uint DF1F2 { get { return dF1F2; } }
        public uint NM_Trials { get { return nM_Trials; } }
        public uint SwitchDelta { get { return switchDelta; } }
        public uint MinZoneLimit_cnt { get { return minZoneLimit_cnt; } }
        public uint MaxZoneLimit_cnt { get { return maxZoneLimit_cnt; } }
        public bool BITErrorMaskEnabled { get { return bITErrorMaskEnabled; } }
        public bool RuntimeBITSticky { get { return runtimeBITSticky; } }
        public APMode APMode
        {
            get { return aPMode; }
        }
        public int APModeShift { get { return aPModeShift; } }
        public uint VddLowLimit { get { return vddLowLimit; } }
        public bool HiSpeed_ReduceResolution_To_WholeBitResolution
        {
            get
            {
                return hiSpeed_ReduceResolution_To_WholeBitResolution;
            }
        }
        public bool AqB_enabled
        {
            get
            {
                return aqB_enabled;
            }
        }//prop AqB_enabled

        /// <summary>
        /// Разборщик, обрабатывающий общее тело части команд
        /// </summary>
        /// <param name="Command">Команда</param>
        /// <param name="LengthOfStandardResponse">Длина ответа на команду</param>
        /// <param name="ActualReceived">Сколько байт получилось</param>
        /// <param name="StandardResponse">Стандартный ли ответ получен</param>
        /// <param name="ResponseErrorState">Перешел ли датчик в EEPROM-ErrorState</param>
        /// <param name="ErrorFlags">Флаги bit-ошибок</param>
        /// <param name="ResponseIsInvalid">Если Ответ не прошел на проверках - он или невалиден, или все совсем плохо</param>
        /// <param name="Response">Полученный ответ</param>
        private void ParseResponse__RALROTRA(byte Command,
            uint LengthOfStandardResponse,
            int ActualReceived,
            out bool StandardResponse,
            out bool ResponseErrorState,
            out uint ErrorFlags,
            out bool ResponseIsInvalid,
            out string Response)
        {
            // Every out value is set first, so each return path leaves defined results. Response
            // stays null for a standard reply.
            StandardResponse = false;
            ResponseErrorState = false;
            ErrorFlags = 0;
            ResponseIsInvalid = false;
            Response = null;

            //Получили верно команду команду, получили верное количество данных?
            string Candidate__Response = BitConverter.ToString(ReceiveBuffer, 0, ActualReceived);
            // A standard reply has the exact expected length, starts with 0xB0, echoes the command
            // byte, and ends with the checksum of all preceding bytes.
            if ((ActualReceived == LengthOfStandardResponse) &&
                (0xB0 == ReceiveBuffer[0]) && (Command == ReceiveBuffer[1]) &&
                (ReceiveBuffer[LengthOfStandardResponse - 1] ==
                 Functions.Buffer_Checksum(ReceiveBuffer, LengthOfStandardResponse - 1))
                )//Если все совпало
            {
                StandardResponse = true;
                return;
            }
            //Если не совпало - проверяем не ошибочный ли ответ прислали спецом
            //Чек-ошибка
            //ВСегда соотношение: "B0-EE-XX-YY-ZZ-CS" или "B0-EE-XX-YY-CS"
            if (ActualReceived >= 5 && Candidate__Response.Contains("B0-EE"))
            {
                byte cs =
                        ReceiveBuffer[ActualReceived - 1];
                byte LL =
                    ReceiveBuffer[ActualReceived - 2];
                byte HH =
                    ReceiveBuffer[ActualReceived - 3];
                byte HL =
                    ReceiveBuffer[ActualReceived - 4];
                byte ln =
                    ReceiveBuffer[ActualReceived - 5];
                // With only 5 bytes there is no sixth byte, so b0 is set to 0 and the six-byte
                // test fails.
                byte b0 = ActualReceived >= 6 ?
                    ReceiveBuffer[ActualReceived - 6] : (byte)0;
                // Six-byte form B0 EE HL HH LL CS, where CS is the XOR of the first five bytes.
                // For example, B0-EE-01-02-03-5E gives flags 0x010203.
                if (b0 == 0xB0 && ln == 0xEE && ((byte)(b0 ^ ln ^ HL ^ HH ^ LL)) == cs)
                {
                    ErrorFlags = (UInt32)LL | ((UInt32)HH << 8) | ((UInt32)HL << 16);
                    ResponseErrorState = true;
                    Response = Candidate__Response;
                    return;
                }//if valid EE exist
                // The five-byte form "B0-EE-YY-ZZ-CS" carries the two low flag bytes only.
                if (ln == 0xB0 && HL == 0xEE && ((byte)(ln ^ HL ^ HH ^ LL)) == cs)
                {
                    ErrorFlags = (UInt32)LL | ((UInt32)HH << 8);
                    ResponseErrorState = true;
                    Response = Candidate__Response;
                    return;
                }

            }//if EE-response
            // Anything matching neither layout is marked invalid, and the hex text is returned for
            // reporting.
            ResponseIsInvalid = true;
            Response = Candidate__Response;

            return;
        }//ParseResponse__RALROTRA




        /// <summary>
        /// Время сна до первого запроса к датчику в мс
        /// </summary>
        /// <param name="FW_Version">Не обязательно. Если задано, то определит и посчитает время для QR и QSSI</param>
        /// <returns>Время в мс</returns>
        internal static int Delay_After_Power_ON(double? FW_Version = null)
        {
            // With no version given, the 700 ms default is used.
            // Majors 6 and 9 use it too, major 8 needs 5000 ms, and all other versions wait 250
            // ms.
            if (null == FW_Version)
                return 700; //Подобрано, универсально
            // Major version by truncation, so 6.2 also waits 700 ms.
            if (6 == (int)FW_Version.Value)//QSSI
                return 700;
            if (8 == (int)FW_Version.Value) //FW 8
                return 5000;
            // Major 9 uses its own constant rather than the 700 ms default.
            if(9 == (int)FW_Version.Value)//QR
                return Constants.Minimal_Delay_After_Power_ON__FW_9;
            // Every other version, including 3.x and majors 4, 5 and 7, falls back to the general
            // minimal delay constant.
            return Constants.Minimal_Delay_After_Power_ON;
        }//func delay_After_Power_ON


    }//class
}//namespace
