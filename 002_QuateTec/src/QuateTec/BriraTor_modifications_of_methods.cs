/*
 * Reads and writes encoder parameters over encoderBridge using two frame shapes: a 9-byte write
 * frame (0xB0 0x0A, parameter, 4-byte big-endian value, 0x01, XOR checksum) and a 4-byte read
 * frame (0xB0 0x0B, parameter, XOR checksum). SetParametersToFlashAndRAM sends a write and checks
 * the 3-byte acknowledgement. It then dispatches on the parameter to the matching reader, so the
 * cached class field holds what the encoder now reports. Most readers here build the read frame
 * themselves and decode a 7-byte reply whose bytes 2..5 carry a big-endian value; the others call
 * ReadParameterValue and validate the integer it returns. Every exchange clears and refills the
 * shared TransmitBuffer and ReceiveBuffer, so one exchange has to finish before the next one
 * starts.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;


namespace QuateTec
{
    public partial class BriraTor
    {
        #region CLASS NCPObroLin_Interface PUBLIC METHODS
        /// <summary>
        /// Sets value Value of parameter Parameter to flash and RAM memory
        /// </summary>
        /// <param name="Parameter">The parameter to write</param>
        /// <param name="Value">The value to write to the parameter</param>
        ///<returns>True if the value is written successfully to the encoder</returns>
        public bool SetParametersToFlashAndRAM(Parameter Parameter, int Value)
        {
            // Empties both buffers and drops pending input and output on encoderBridge, so bytes
            // left over from an earlier exchange cannot be read as this write's acknowledgement.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            // Write frame header: 0xB0 followed by 0x0A, where the read methods below send 0x0B in
            // the same position.
            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0A;
            // The parameter code is the enum value truncated to one byte. Casts such as
            // (Parameter)0x0B in the switch below use the same numbering.
            TransmitBuffer[2] = (byte)Parameter;
            // BitConverter uses the machine's byte order, which is little-endian on the Windows
            // targets of .NET Framework. So valueBytes[3] is the most significant byte, and the frame
            // carries the value big-endian. For example, Value 0x00001234 goes out as 00 00 12 34.
            byte[] valueBytes = BitConverter.GetBytes(Value);
            TransmitBuffer[3] = valueBytes[3];
            TransmitBuffer[4] = valueBytes[2];
            TransmitBuffer[5] = valueBytes[1];
            TransmitBuffer[6] = valueBytes[0];
            // Byte 7 is a fixed 0x01. It lies between the value and the checksum and is included
            // in the checksum.
            TransmitBuffer[7] = 0x01;
            // XOR of bytes 0..7. For example, parameter 0x10 with Value 0x1234 gives B0 0A 10 00
            // 00 12 34 01, and XOR-ing those eight bytes gives 0x8D as the ninth byte.
            TransmitBuffer[8] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2] ^ TransmitBuffer[3] ^ TransmitBuffer[4] ^ TransmitBuffer[5] ^ TransmitBuffer[6] ^ TransmitBuffer[7]);

            try 
            {
                // Default send and receive timeouts for a write. They are larger than the 100/80
                // that the readers below use.
                int sendTimeout = 500;
                int receiveTimeout = 500;

                // The cast truncates, so any firmware 6.x selects the firmware-6 timeouts. Because
                // it is checked and inside the try, an out-of-range version raises
                // OverflowException, which the catch turns into a message and false.
                if(checked( (int) firmwareVersion )== 6)
                {
                    sendTimeout = _FW_6_Send_timeout;
                    receiveTimeout = _FW_6_Receive_timeout;
                }

                // Passes the frame length 9 and the expected reply length 3. The returned count is
                // what the checks below test.
                int ResponseLength = SendWithResponse(9, 3, sendTimeout, receiveTimeout);

                // When ParseResponse rejects the reply, the method reports and returns false
                // before any read-back, so cached fields keep their old values.
                if (!ParseResponse(ResponseLength))
                {
                    MessageBox.Show("Writing " + Value.ToString() + " to parameter 0x" + Parameter.ToString("X") + "...\nFailed to read response", "Diagnostic message");
                    return false;
                }

                // The acknowledgement must be exactly 3 bytes, with the third equal to the XOR of
                // the first two. For example, a reply starting 12 34 must end with 26.
                if ((ResponseLength != 3) || (ReceiveBuffer[2] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1])))
                {
                    MessageBox.Show("Writing " + Value.ToString() + " to parameter 0x" + Parameter.ToString("X") + "...\nWrong response checksum", "Diagnostic message");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from building or running the exchange ends here as a message box
                // and false. Exceptions from the read-back switch below are not covered by this
                // try.
                MessageBox.Show($"Writing {Value} to parameter 0x{Parameter:X} failed with exception\n{ex.Message}", "Diagnostic message");
                return false;
            }
            //Sealed the value in global parameters
            switch (Parameter)
            {
                // Once the write is acknowledged, each case re-reads the same parameter so the
                // matching cached field follows the encoder. The readers' bool results are
                // ignored, so a failed read leaves the old cached value while this method still
                // returns true. A parameter with no case is written but not read back.
                case Parameter.CoarseSineOffset:
                    GetCoarseSineOffset();
                    break;
                case Parameter.CoarseCosineOffset:
                    GetCoarseCosineOffset();
                    break;
                case Parameter.CoarseECR:
                    GetCoarseECR();
                    break;
                case Parameter.FineSineOffset:
                    GetFineSineOffset();
                    break;
                case Parameter.FineCosineOffset:
                    GetFineCosineOffset();
                    break;
                case Parameter.FineECR:
                    // GetFineECR sets a default and then throws on an illegal reading, so it is
                    // wrapped here and the problem only produces a message.
                    try{ GetFineECR(); }
                    catch (Exception ex) {MessageBox.Show("GetFineECR() issue:\n" + ex.Message); }
                    break;
                case Parameter.LANLEBEX:
                    GetLANLEBEX();
                    break;
                case Parameter.UZP:
                    GetUZP();
                    break;
                case Parameter.HysteresisInRegisterTerms:
                    // GetHysteresis and GetResolution can throw the same way as the ECR readers
                    // but are not wrapped, so such an exception leaves this method after the write
                    // has already been stored.
                    GetHysteresis();
                    break;
                case Parameter.ResolutionInRegisterTerms:
                    GetResolution();
                    break;
                case Parameter.Mode:
                    // On QuadRaw firmware this case only shows a message box, and the mode is not
                    // read back.
                    if (QuadRaw_supported)
                        MessageBox.Show("SetParametersToFlashAndRAM() called for new QR parameter 0x0A", "DEBUG TRAP");
                    else
                        GetResolutionMode();
                    break;
                // Code 0x0B has no named member here. Neither branch reads anything back; both
                // only show a message.
                case (Parameter)0x0B:
                    if (QuadRaw_supported)
                        MessageBox.Show("SetParametersToFlashAndRAM()\n read of \"SpecialFlagsForCasey_2\" did not implement yet");
                    else
                        MessageBox.Show("SetParametersToFlashAndRAM()\nBUG: attempting write parameter 0xB for non-QR FW", "DEBUG TRAP");
                    break;
                case Parameter.SerialNumber:
                    GetSerialNumber();
                    break;
                case Parameter.Identifier:
                    GetIdentifier();
                    break;
                case Parameter.AZP:
                    GetAZP();
                    break;
                case Parameter.ReverseRotation:
                    GetReverseRotationStatus();
                    break;
                case Parameter.Bitmap:
                    // The written Value itself is handed to GetBITMap, and the class members are
                    // updated afterwards. The checked cast throws OverflowException outside the
                    // try for values below 0 or above 255, after the encoder has accepted the
                    // write.
                    GetBITMap(checked((byte)Value));
                    BITMap__Update_class_members();
                    break;
                case Parameter.FHRL:
                    GetFHRL();
                    break;
                case Parameter.FLRL:
                    GetFLRL();
                    break;
                case Parameter.CHRL:
                    GetCHRL();
                    break;
                case Parameter.CLRL:
                    GetCLRL();
                    break;
                case Parameter.CFEL:
                    GetCFEL();
                    break;
                case Parameter.CFME:
                    // When QR auto-calibration is supported, only a message is shown and CFME is
                    // not read back.
                    if (QR__AutoCalibration__Supported)
                        MessageBox.Show("SetParametersToFlashAndRAM() called for new QR parameter 0x16", "DEBUG TRAP");
                    else
                        GetCFME();
                    break;

                case Parameter.UUTrevision:
                    // Wrapped so that an exception from the revision read becomes a message
                    // instead of leaving the method.
                    try{ GetUUTrevision(); }
                    catch (Exception ex) { MessageBox.Show("GetUUTrevision() issue:\n" + ex.Message); }
                    break;
                case Parameter.dF_minmax:
                    GetdF_minmax();
                    break;
                case Parameter.dC_minmax:
                    GetdC_minmax();
                    break;
                case Parameter.dF1F2:
                    GetdF1F2();
                    break;
                case Parameter.NM_Trials:
                    GetNM_Trials();
                    break;
                case Parameter.MinZoneLimit:
                    GetMinZoneLimit();
                    break;
                case Parameter.MaxZoneLimit:
                    GetMaxZoneLimit();
                    break;

                case Parameter.ADC_bits:
                    // Parameter 0x21 is interpreted by exact firmware version: 3.7 reads the sine
                    // difference offset, 3.9 the ADC bit count, and 3.8 only shows a message.
                    // Other versions do no read-back. The comparisons are exact double equality
                    // against the literals.
                    if (3.7 == firmwareVersion)
                        GetSineDiffOffset();
                    if(3.9 == firmwareVersion)
                        Get__Number_of__ADC_bits();
                    if (3.8 == firmwareVersion)
                        MessageBox.Show("ERROR:\nParameter 0x21 does not exist in FW 3.8", "DEBUG TRAP");
                    break;
                case Parameter.AmplitudeTreshold:
                    // The two checks are independent. On 3.7 firmware that also supports the
                    // amplitude threshold, both readers run in this order.
                    if (3.7 == firmwareVersion)
                        GetCosineDiffOffset();
                    if (is__Amplitude_treshold__Supported())
                        Get__Amplitude_Treshold();
                    break;
                // Codes 0x23 to 0x27 have no reader here. Each of them only shows a message box,
                // and the write result still returns true.
                case (Parameter)0x23:
                    MessageBox.Show("ERROR: parameter 0x23 does not exist", "DEBUG TRAP");
                    break;
                case (Parameter)0x24:
                    MessageBox.Show("ERROR: parameter 0x24 is read-only", "DEBUG TRAP");
                    break;
                case (Parameter)0x25:
                    MessageBox.Show("ERROR: read from parameter 0x25", "DEBUG TRAP");
                    break;
                case (Parameter)0x26:
                    MessageBox.Show("ERROR: read from parameter 0x26", "DEBUG TRAP");
                    break;
                    case (Parameter)0x27:
                        MessageBox.Show("ERROR: read from parameter 0x27", "DEBUG TRAP");        
                        break;

                case Parameter.MediumSineOffset:
                    GetMediumSineOffset();
                    break;
                case Parameter.MediumCosineOffset:
                    GetMediumCosineOffset();
                    break;
                case Parameter.MAA:
                    GetMAA();
                    break;
                case Parameter.MediumECR:
                    // Wrapped because GetMediumECR throws after setting its default on an illegal
                    // reading.
                    try{ GetMediumECR(); }
                    catch (Exception ex) { MessageBox.Show("GetMediumECR() issue:\n" + ex.Message); }
                    break;
                case Parameter.TriSpeedMode:
                    // Passing true makes any reading other than 0 or 1 throw, and that exception
                    // becomes a message here.
                    try{ GetTriSpeedMode(true); }
                    catch (Exception ex) { MessageBox.Show("GetTriSpeedMode() issue:\n" + ex.Message) ;}
                    break;
                case Parameter.BITMask:
                    // Like the Bitmap case, the written Value is passed on. The checked cast
                    // throws outside the try for values below 0 or above 65535.
                    GetBITMask(checked((ushort)Value));
                    BITMask__Update_class_members();
                    break;
                case Parameter.MHRL:
                    GetMHRL();
                    break;
                case Parameter.MLRL:
                    GetMLRL();
                    break;
                case Parameter.SwitchDelta:
                    GetSwitchDelta();
                    break;
                case Parameter.dM_minmax:
                    GetdM_minmax();
                    break;
                case Parameter.CoarseGain:
                    GetCoarseGain();
                    break;
                case Parameter.MediumGain:
                    GetMediumGain();
                    break;
                case Parameter.FineGain:
                    GetFineGain();
                    break;
                case Parameter.CoarseK3:
                    GetCoarsek3();
                    break;
                case Parameter.CoarseSineTheta:
                    GetCoarseSineTheta();
                    break;
                case Parameter.CoarseCosineTheta:
                    GetCoarseCosineTheta();
                    break;
                case Parameter.MediumK3:
                    GetMediumk3();
                    break;
                case Parameter.MediumSineTheta:
                    GetMediumSineTheta();
                    break;
                case Parameter.MediumCosineTheta:
                    GetMediumCosineTheta();
                    break;
                case Parameter.FineK3:
                    GetFinek3();
                    break;
                case Parameter.FineSineTheta:
                    GetFineSineTheta();
                    break;
                case Parameter.FineCosineTheta:
                    GetFineCosineTheta();
                    break;
                case Parameter.UseVref:
                    GetUseVref();
                    break;
                // Code 0x3F has no named member here and is read back through
                // GetCorrect2ndHarmony.
                case (Parameter)0x3F:
                    GetCorrect2ndHarmony();
                    break;
                case Parameter.Protocol:
                    // On 3.7 firmware this code is also read as the 4th-harmony correction,
                    // followed by a 100 ms pause before the protocol read. On every firmware,
                    // Get__Protocol runs and its exception is shown rather than thrown.
                    if (3.7 == firmwareVersion)
                    {
                        GetCorrect4thHarmony();
                        Thread.Sleep(100);
                    }
                    try { Get__Protocol(); }
                    catch (Exception ex) { MessageBox.Show("Get__Protocol() issue:\n" + ex.Message); }
                    break;
                case Parameter.SpecialflagsForValera:
                    // The special flags are read back only when 3.8.5 functionality is supported.
                    // The class members are updated even if the read threw, because the catch only
                    // shows a message.
                    if(_FW_3_8_5_Functionality__Supported)
                    {
                        try { Get__SpecialFlags(); }                                
                        catch (Exception ex) { MessageBox.Show("Get__SpecialFlags() failed:\n" + ex.Message); }
                        SpecialFlags_1__Update_class_members();
                    }

                    break;
                case Parameter.PotentiometerValues:
                    // The same gating and order as the special flags case: read, then update the
                    // potentiometer members whether or not the read succeeded.
                    if (_FW_3_8_5_Functionality__Supported)        
                    {
                        try { Get__DigitalPotentiometer_Values(); } 
                        catch (Exception ex) { MessageBox.Show("Get__DigitalPotentiometer_Values() failed:\n" + ex.Message); }
                        Potentiometer__Update_class_members();
                    }
                    break;
                case Parameter.RunTimeBITSticky:                   
                    GetRuntimeBITSticky();
                    break;
                // Code 0x44 is not read back and only raises a message box.
                case (Parameter)0x44:
                    MessageBox.Show("BriraTor\nAttempting to read parameter 68", "Debug Trap");
                    break;

                case Parameter.Oversampling:
                    GetOversampling();
                    break;
                case Parameter.OversamplingDegree:
                    GetOversamplingDegree();
                    break;
                case Parameter.APMode:
                    GetAPMode();
                    break;
                case Parameter.APModeShift:
                    GetAPModeShift();
                    break;
                case Parameter.VddLowLimit:
                    // Wrapped so that a failing VddLowLimit read shows a message instead of
                    // escaping.
                    try { GetVddLowLimit(); }
                    catch (Exception ex) { MessageBox.Show("GetVddLowLimit() failed:\n" + ex.Message); }
                    break;
                case Parameter.HiSpeed_ReduceResolution_To_WholeBitResolution:
                    GetReduction();
                    break;
                case Parameter.CoreClock_and_SsiGap:
                    // Wrapped for the same reason: the core clock and SSI gap read may throw.
                    try { GetCoreClock_and_SsiGap(); }
                    catch (Exception ex) { MessageBox.Show("GetCoreClock_and_SsiGap() failed:\n" + ex.Message); }
                    break;
                case Parameter.AqB_enabled:
                    // Wrapped for the same reason: the AqB enable read may throw.
                    try { GetAqB_enable(); }
                    catch (Exception ex) { MessageBox.Show("GetAqB_enable() failed:\n" + ex.Message); }
                    break;
                case Parameter.Catalog_Num_Postfix__1:
                    Get__Catalog_Num_Postfix_1();
                    break;
                case Parameter.Catalog_Num_Postfix__2:
                    Get__Catalog_Num_Postfix_2();
                    break;
            }
            // True means only that the write was acknowledged with a valid checksum. It does not
            // mean the read-back succeeded.
            return true;
        }



        #endregion
        #region CLASS NCPObroLin_Interface getValues methods
        /// <summary>
        /// Gets TriSpeedMode from the encoder and stores it triSpeedMode
        /// </summary>
        /// <param name="Validate">Determines whether add validation exception if returned value is illegal</param>
        private void GetTriSpeedMode(bool Validate)
        {
            // Unlike the frame-building readers below, this one delegates the exchange to
            // ReadParameterValue and only interprets the integer it leaves in Result.
            byte TriSpeedModeParameter = (byte)Parameter.TriSpeedMode;
            int Result = 0;
            // Result starts at 0, so if the call leaves it unchanged the mode is taken as off.
            ReadParameterValue(TriSpeedModeParameter, ref Result);

            // Only 0 and 1 are legal readings and map to off and on.
            if (Result == 0)
            {
                triSpeedMode = false;
            }
            else
                if (Result == 1)
            {
                triSpeedMode = true;
            }
            else
            {
                // Any other reading clears the flag first. With Validate false it is silently
                // treated as off. With Validate true, a reading of 2 throws "Read illegal value
                // 0x2 for parameter 0x..".
                triSpeedMode = false;
                if (Validate)
                {
                    throw new Exception(string.Format("Read illegal value 0x{0:X} for parameter 0x{1:X}",Result, TriSpeedModeParameter));
                }
            }
        }

        /// <summary>
        /// reads FineECR. Updates fineECR property
        /// </summary>
        private void GetFineECR()
        {
            // Reads through ReadParameterValue. A reading of -1 is treated as illegal, and every
            // other value is stored as unsigned.
            byte FineECRParameter = (byte)Parameter.FineECR;
            int FineECRResult = 0;
            ReadParameterValue(FineECRParameter, ref FineECRResult);
            // On -1, fineECR is first set to 32, so the field holds that default when the
            // exception reaches the caller. The message reports both the reading and the default.
            if( FineECRResult== -1)
            {
                fineECR = 32;
                throw new Exception(string.Format("Read illegal value 0x{0:X} for parameter 0x{1:X}. fineECR was set to {2}", FineECRResult, FineECRParameter, fineECR));
            }
            // Checked conversion: a reading of 16 becomes 16u, while any other negative reading
            // throws OverflowException and leaves fineECR unchanged.
            fineECR = checked((uint)FineECRResult);
        }

        /// <summary>
        /// reads CoarseECR. Updates coarseECR property
        /// </summary>
        private void GetCoarseECR()
        {
            byte CoarseECRParameter = (byte)Parameter.CoarseECR;
            int CoarseECRResult = 0;
            ReadParameterValue(CoarseECRParameter, ref CoarseECRResult);
            // The same pattern as GetFineECR, with a default of 3 for coarseECR on a -1 reading.
            if (CoarseECRResult == -1 )
            {
                coarseECR = 3;
                throw new Exception(string.Format("Read illegal value 0x{0:X} for parameter 0x{1:X}. coarseECR was set to {2}", CoarseECRResult, CoarseECRParameter, coarseECR));
            }
            // As with the fine value, a negative reading other than -1 throws OverflowException
            // here.
            coarseECR = checked((uint)CoarseECRResult);
        }

        /// <summary>
        /// reads MediumECR. Updates MediumECR property
        /// </summary>
        private void GetMediumECR()
        {
            byte MediumECRParameter = (byte)Parameter.MediumECR;
            int MediumECRResult = 0;
            ReadParameterValue(MediumECRParameter, ref MediumECRResult);
            // The same pattern with a default of 8 for mediumECR.
            if (MediumECRResult == -1)
            {
                mediumECR = 8;
                throw new Exception(string.Format("Read illegal value 0x{0:X} for parameter 0x{1:X}. mediumECR was set to {2}", MediumECRResult, MediumECRParameter, mediumECR));
            }
            mediumECR = checked((uint)MediumECRResult);
        }

        /// <summary>
        /// Reads the hysteresis through ReadParameterValue. On -1 it resets the field to 0 and
        /// throws; otherwise it stores the reading as unsigned.
        /// </summary>
        private void GetHysteresis()
        {
            byte HysteresisParameter = (byte)Parameter.HysteresisInRegisterTerms;
            int HysteresisResult = 0;
            ReadParameterValue(HysteresisParameter, ref HysteresisResult);
            if (HysteresisResult == -1)
            {
                hysteresisInRegisterTerms = 0;
                throw new Exception(string.Format("Read illegal value 0x{0:X} for parameter 0x{1:X}. hysteresisInRegisterTerms was set to {2}", HysteresisResult, HysteresisParameter, hysteresisInRegisterTerms));
            }
            // The checked conversion throws for negative readings other than -1, leaving the field
            // unchanged.
            hysteresisInRegisterTerms = checked((uint)HysteresisResult);
        }


        /// <summary>
        /// Reads resolutionInRegisterTerms from encoder & updates property
        /// </summary>
        private void GetResolution()
        {
            byte ResolutionParameter = (byte)Parameter.ResolutionInRegisterTerms;
            int ResolutionResult = 0;
            ReadParameterValue(ResolutionParameter, ref ResolutionResult);
            // On -1 the field is reset to 0 before the exception is thrown.
            if (ResolutionResult == -1)
            {
                resolutionInRegisterTerms = 0;
                throw new Exception(string.Format("Read illegal value 0x{0:X} for parameter 0x{1:X}. resolutionInRegisterTerms was set to {2}", ResolutionResult, ResolutionParameter, resolutionInRegisterTerms));
            }
            // The field is a single byte. A reading of 300 throws OverflowException and keeps the
            // previous resolution, while 255 or less is stored as is.
            resolutionInRegisterTerms = checked((byte)ResolutionResult);
        }

        /// <summary>
        /// Reads reduction value from the encoder & updates hiSpeed_ReduceResolution_To_WholeBitResolution
        /// </summary>
        private bool GetReduction()
        {
            // Same preparation as the write: empty the buffers and drop pending serial data before
            // sending.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0B;
            TransmitBuffer[2] = (byte)Parameter.HiSpeed_ReduceResolution_To_WholeBitResolution;
            // Read frame checksum: XOR of the three bytes. For parameter 0x10 the frame is B0 0B
            // 10 AB, because B0 ^ 0B = BB and BB ^ 10 = AB.
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);

            try
            {
                // Sends 4 bytes and expects 7. This reader always uses the fixed 100/80 timeouts,
                // with no firmware-6 branch.
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                // A valid reply is 7 bytes with byte 6 equal to the XOR of bytes 0..5. Any other
                // reply falls through to false and leaves the flag unchanged.
                if (ResponseLength == 7 &&
                    ReceiveBuffer[6] ==
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                           ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                   )
                   {
                        // Swaps bytes 4 and 5 so that BitConverter reads them as a big-endian
                        // 16-bit value. Bytes 2 and 3 are ignored, so payload 00 00 00 01 sets the
                        // flag but 00 01 00 00 clears it.
                        Array.Reverse(ReceiveBuffer, 4, 2);
                        if (BitConverter.ToUInt16(ReceiveBuffer, 4) == 0)
                            hiSpeed_ReduceResolution_To_WholeBitResolution = false;
                        else
                            hiSpeed_ReduceResolution_To_WholeBitResolution = true;
                        return true;
                    }

            }
            catch
            {
                // Any exception during the exchange yields false without changing the flag.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Reads fineSineOffset from the encoder & updates property
        /// </summary>
        private bool GetFineSineOffset()
        {
            // Builds the read frame itself and decodes a signed 16-bit offset from the 7-byte
            // reply.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0B;
            TransmitBuffer[2] = (byte)Parameter.FineSineOffset;
            // The checked cast cannot overflow, because the XOR of byte values never exceeds 255.
            TransmitBuffer[3] = checked((byte )(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));

            try
            {
                int timeout_while_sending   = 100;
                int timeout_while_receiving = 80;
                // Firmware 6.x gets the firmware-6 timeouts, as in the write. The checked cast
                // sits inside the try, so an out-of-range version returns false.
                if(checked((int) firmwareVersion)== 6)
                {
                    timeout_while_sending   = _FW_6_Send_timeout;
                    timeout_while_receiving = _FW_6_Receive_timeout;
                }
                int ResponseLength = SendWithResponse(4, 7, timeout_while_sending, timeout_while_receiving);
                if (!ParseResponse(ResponseLength)) return false;
 
                if (ResponseLength == 7
                    &&
                    ReceiveBuffer[6] ==
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                   )
                {
                    // Reversing bytes 2..5 turns the big-endian payload into little-endian order.
                    // ToInt16 at index 2 then reads only the low 16 bits, signed: FF FF FF F6
                    // gives -10, and 00 01 80 00 gives -32768 because the upper bytes are dropped.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    fineSineOffset = BitConverter.ToInt16(ReceiveBuffer, 2);            // 200319: our new idea: NEVER make sine and cosine readings relative to each others. Here we accept encoder's readings "as is";

                    return true;
                }


                // A wrong length or checksum returns false and keeps the previous offset.
                return false;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Reads fineCosineOffset from the encoder & updates property
        /// </summary>
        private bool GetFineCosineOffset()
        {
            // The same exchange and decoding as GetFineSineOffset for the fine cosine offset,
            // including the firmware-6 timeouts.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.FineCosineOffset;
            TransmitBuffer[3]       = checked((byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       
            try
            {
                int timeout_while_sending = 100;
                int timeout_while_receiving = 80;
                if(checked((int) firmwareVersion)== 6)
                {
                    timeout_while_sending   = _FW_6_Send_timeout;
                    timeout_while_receiving = _FW_6_Receive_timeout;
                }
                int ResponseLength = SendWithResponse(4, 7, timeout_while_sending, timeout_while_receiving );
                if (!ParseResponse(ResponseLength))  return false;

                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] == 
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                    )
                {
                    // Low 16 bits of the big-endian payload, taken as signed, exactly as for the
                    // sine offset.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    fineCosineOffset = BitConverter.ToInt16(ReceiveBuffer, 2);            // 200319: our new idea: NEVER make sine and cosine readings relative to each others. Here we accept encoder's readings "as is";

                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads mediumSineOffset from the encoder & updates property
        /// </summary>
        private bool GetMediumSineOffset()
        {
            // The same decoding as the fine offsets, but always with the fixed 100/80 timeouts,
            // with no firmware-6 branch.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.MediumSineOffset;
            TransmitBuffer[3]       = checked((byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       
            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;

                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] ==           
                     (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                    )
                {
                    // Low 16 bits of the payload, signed. For example, 00 00 00 64 gives 100.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    mediumSineOffset = BitConverter.ToInt16(ReceiveBuffer, 2);            // 200319: our new idea: NEVER make sine and cosine readings relative to each others. Here we accept encoder's readings "as is";

                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads mediumCosineOffset from the encoder & updates property
        /// </summary>
        private bool GetMediumCosineOffset()
        {
            // The medium cosine counterpart of GetMediumSineOffset, also with fixed timeouts.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.MediumCosineOffset;      // MediumCosineOffsetParameter; EQU iMediumCosineOffset = 41
            TransmitBuffer[3]       = checked((byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       

            try
            {

                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;

                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] == 
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                    )
                {
                    // Same reversal and 16-bit signed read as the other offsets.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    mediumCosineOffset = BitConverter.ToInt16(ReceiveBuffer, 2);            // 200319: our new idea: NEVER make sine and cosine readings relative to each others. Here we accept encoder's readings "as is";

                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads coarseSineOffset from the encoder & updates property
        /// </summary>
        private bool GetCoarseSineOffset()
        {
            // The coarse sine offset reader, with the same firmware-6 timeout selection as the
            // fine offsets.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0B;
            TransmitBuffer[2] = (byte)Parameter.CoarseSineOffset;
            TransmitBuffer[3] = checked((byte )(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       

            try
            {
                int timeout_while_sending = 100;
                int timeout_while_receiving = 80;
                if(checked((int) firmwareVersion)== 6)
                {
                    timeout_while_sending   = _FW_6_Send_timeout;
                    timeout_while_receiving = _FW_6_Receive_timeout;
                }
                int ResponseLength = SendWithResponse(4, 7, timeout_while_sending, timeout_while_receiving );
                if (!ParseResponse(ResponseLength)) return false;

                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] ==
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                   )
                {
                    // Low 16 bits, signed. The upper two payload bytes do not affect the stored
                    // offset.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    coarseSineOffset = BitConverter.ToInt16(ReceiveBuffer, 2);            // 200319: our new idea: NEVER make sine and cosine readings relative to each others. Here we accept encoder's readings "as is";

                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads coarseCosineOffset from the encoder & updates property
        /// </summary>
        private bool GetCoarseCosineOffset()
        {
            // The coarse cosine counterpart of GetCoarseSineOffset.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.CoarseCosineOffset;
            TransmitBuffer[3]       = checked((byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       

            try
            {
                int timeout_while_sending = 100;
                int timeout_while_receiving = 80;
                if(checked((int) firmwareVersion)== 6)
                {
                    timeout_while_sending   = _FW_6_Send_timeout;
                    timeout_while_receiving = _FW_6_Receive_timeout;
                }
                int ResponseLength = SendWithResponse(4, 7, timeout_while_sending, timeout_while_receiving );
                if (!ParseResponse(ResponseLength)) return false;

                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] == 
                   (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                   )
                {
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    coarseCosineOffset = BitConverter.ToInt16(ReceiveBuffer, 2);            // 200319: our new idea: NEVER make sine and cosine readings relative to each others. Here we accept encoder's readings "as is";

                    return true;
                }
                
                // A wrong length or checksum returns false with coarseCosineOffset unchanged.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads lanleBex from the encoder & updates property
        /// </summary>
        private bool GetLANLEBEX()
        {
            // Reads LANLEBEX with the same frame, firmware-6 timeout selection and reply checks as
            // the offset readers.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.LANLEBEX;
            TransmitBuffer[3]       = checked((byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       

            try
            {
                int timeout_while_sending = 100;
                int timeout_while_receiving = 80;
                if(checked((int) firmwareVersion)== 6)
                {
                    timeout_while_sending   = _FW_6_Send_timeout;
                    timeout_while_receiving = _FW_6_Receive_timeout;
                }
                int ResponseLength = SendWithResponse(4, 7, timeout_while_sending, timeout_while_receiving );
                if (!ParseResponse(ResponseLength)) return false;

                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] == 
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                   )
                {
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // Stored as a signed 16-bit value from the low half of the payload. For
                    // example, FF FF FF FF gives -1.
                    lanleBex = BitConverter.ToInt16(ReceiveBuffer, 2);

                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Reads mAA from the encoder & updates property
        /// </summary>
        private bool GetMAA()
        {
            // Reads MAA as a signed 16-bit value, always with the fixed 100/80 timeouts.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.MAA;            // MAAParameter = &H2A       EQU iMAA = 42
            TransmitBuffer[3]       = checked((byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]));       

            try
            {
                // No firmware-6 branch here, unlike the fine and coarse readers.
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                if (ResponseLength == 7 
                    &&
                    ReceiveBuffer[6] == 
                    (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                   )
                {
                    Array.Reverse(ReceiveBuffer, 2, 4);

                    mAA = BitConverter.ToInt16(ReceiveBuffer, 2);            // Here we accept encoder's readings "as is";

                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the full 32-bit unsigned value, unlike the offset readers, which keep only the low
        /// 16 bits.
        /// </summary>
        private bool GetFHRL()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.FHRL;                                                             // Fine high rejection limit
            TransmitBuffer[3]       = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);       

            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                // The nested length and checksum tests accept the same replies as the combined
                // condition in the readers above.
                if (ResponseLength == 7){
                   if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                                                  ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])
                      )
                        {
                            Array.Reverse(ReceiveBuffer, 2, 4);
                            // Uses all four payload bytes. For example, 00 00 01 2C gives 300, and
                            // FF FF FF FF gives 4294967295 with no sign.
                            fHRL = BitConverter.ToUInt32(ReceiveBuffer, 2);
                            return true;
                        }
               }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The same 32-bit unsigned read as GetFHRL for FLRL.
        /// </summary>
        private bool GetFLRL()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.FLRL;                         // Fine low rejection limit
            TransmitBuffer[3]       = (Byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);       

            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                if (ResponseLength == 7)
                    if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                                                    ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                        {
                            Array.Reverse(ReceiveBuffer, 2, 4);
                            // All four payload bytes, unsigned, into fLRL.
                            fLRL = BitConverter.ToUInt32(ReceiveBuffer, 2);
                            return true;
                        }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The same 32-bit unsigned read for MHRL.
        /// </summary>
        private bool GetMHRL()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.MHRL;
            TransmitBuffer[3]       = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);       

            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                if (ResponseLength == 7)
                    if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                                                  ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                        {
                            Array.Reverse(ReceiveBuffer, 2, 4);
                            // A failed length or checksum test skips this assignment and returns
                            // false below.
                            mHRL = BitConverter.ToUInt32(ReceiveBuffer, 2);
                            return true;
                        }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The same 32-bit unsigned read for MLRL.
        /// </summary>
        private bool GetMLRL()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.MLRL;
            TransmitBuffer[3]       = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);       

            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                if (ResponseLength == 7)
                    if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                                                  ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                        {
                            Array.Reverse(ReceiveBuffer, 2, 4);
                            // All four payload bytes, unsigned.
                            mLRL = BitConverter.ToUInt32(ReceiveBuffer, 2);
                            return true;
                        }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The same 32-bit unsigned read for CHRL.
        /// </summary>
        private bool GetCHRL()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.CHRL;
            TransmitBuffer[3]       = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);       

            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                if (ResponseLength == 7)
                    if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                                                   ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                        {
                            Array.Reverse(ReceiveBuffer, 2, 4);
                            // All four payload bytes, unsigned.
                            cHRL = BitConverter.ToUInt32(ReceiveBuffer, 2);
                            return true;
                        }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The same 32-bit unsigned read for CLRL.
        /// </summary>
        private bool GetCLRL()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            TransmitBuffer[0]       = 0xB0;
            TransmitBuffer[1]       = 0x0B;
            TransmitBuffer[2]       = (byte)Parameter.CLRL;
            TransmitBuffer[3]       = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);       

            try
            {
                int ResponseLength = SendWithResponse(4, 7, 100, 80);
                if (!ParseResponse(ResponseLength)) return false;
                if (ResponseLength == 7)
                    if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ 
                                                   ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                    {
                            Array.Reverse(ReceiveBuffer, 2, 4);
                            // All four payload bytes, unsigned, into cLRL.
                            cLRL = BitConverter.ToUInt32(ReceiveBuffer, 2);
                            return true;
                    }

                // Reached when the length or checksum does not match, leaving cLRL unchanged.
                return false;
            }
            catch
            {
                return false;
            }
        }


        #endregion
    }

}
