/*
 * Reads and writes the device's parameter blocks over a framed request/response exchange. Each
 * request is built in the shared TransmitBuffer, starting with 0xb0 and a command byte and ending
 * with a checksum byte, then sent with SendWithResponse, and the reply is read back from the
 * shared ReceiveBuffer. QR__Read_All_Properties fetches a block of 32-bit big-endian words and
 * copies them into properties. It also keeps a snapshot of the reply for later lookup by parameter
 * name. The sub-command 4 methods read a 64-byte block of sixteen words with selector byte 4, then
 * patch or rebuild it and write it back with selector 3. Because both buffers are shared, each
 * reply must be read before the next command clears or refills them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuateTec
{
    public partial class BriraTor
    {
        #region QR methods
        /// <summary>
        /// Reads the whole parameter block in one request, checks the reply, and copies the words
        /// into properties. Out-of-range values are collected into one alert. Transport and format
        /// errors are thrown. Supress_Error_Alert only hides the alert; errors still throw.
        /// </summary>
        private void QR__Read_All_Properties(bool Supress_Error_Alert = false)
        {
            //returns length of required parameters
            int Get_QR_Parameters_Length()
            {
                // With no matching version, 82 words are requested. For example, 4.2 enters case 4
                // but fails the 4.3 test and stays at 82.
                int Rslt = 41 * 2; //0 - 40
                // The integer part picks the case and the exact version is tested inside it: 4.3
                // and 6.1 give 165 words, and 7.0 gives 168.
                switch ((int)firmwareVersion)
                {
                    case 4:
                        if (firmwareVersion == 4.3)
                        {
                            Rslt = 165;
                        }
                        break;
                    case 6:
                        if (firmwareVersion == 6.1)
                        {
                            Rslt = 165;
                        }
                        break;
                    case 7:
                        if (firmwareVersion == 7.0)
                        {
                            Rslt = 42 * 4; //0 - 41
                        }
                        break;
                    default:
                        break;
                }

                return Rslt;
            } //Get_QR_Parameters_Length

            // This throw comes before the try block, so it reaches the caller without the
            // method-name prefix added at End.
            if (!QuadRaw_supported)
            {
                if ((int)firmwareVersion != 6)
                {
                    throw new Exception(String.Format("QR__Read_All_Properties() must be called only for FW QR or 6. EncoderFW is {0:N1}.{1}", firmwareVersion, firmwareRevision));
                }
            }
            string errStr = null;
            string attentionStr = null;

            int Pld_Par_Length = Get_QR_Parameters_Length();
            uint Tx_length = 7; //even in case of errors.
            // The reply is 2 header bytes, 4 bytes per word and 1 checksum byte: 82 words give 331
            // bytes and 165 words give 663.
            uint Rx_length = (uint)(2 + Pld_Par_Length * 4 + 1);

            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            // Request layout: frame id, command, word count high byte then low byte, two zero
            // bytes, and the checksum of bytes 0-5 at index 6. For example, 165 is sent as 0x00,
            // 0xA5.
            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = (byte)Commands.QuadRaw_ReadParameterS;
            TransmitBuffer[2] = (byte)((Pld_Par_Length & 0xff00) >> 8);  //expected length
            TransmitBuffer[3] = (byte)(Pld_Par_Length & 0xff);  //expected length
            TransmitBuffer[4] = 0;
            TransmitBuffer[5] = 0;
            TransmitBuffer[Tx_length - 1] = Buffer_Checksum(TransmitBuffer, Tx_length - 1);

            try
            {
                // Firmware with major number 6 takes its timeouts from class fields instead of
                // these defaults.
                int Send_timeout = 100;
                int Receive_timeout = 500;
                if ((int)firmwareVersion == 6)
                {
                    Send_timeout = _FW_6_Send_timeout;
                    Receive_timeout = _FW_6_Receive_timeout;
                }
                
                int Rslt = SendWithResponse((int)Tx_length, (int)Rx_length, Send_timeout, Receive_timeout);

                // The snapshot is taken before ParseResponse and Validate_Response, so it is
                // replaced on every attempt, failed ones included. The name-based
                // QR__Get_Parameter__UINT reads this copy.
                _QR_ParametersBuffer = (byte[])ReceiveBuffer.Clone(); //Quad Raw. Save for later use
                // When the response is rejected here, errStr stays null, so the thrown message
                // holds only the method prefix.
                if (!ParseResponse(Rslt))
                {
                    goto End;
                }
            }
            catch (Exception e)
            {
                errStr = String.Format("SendWithResponse() failed with exception {0}", e.Message);
                goto End;
            }
            
            // Must run while TransmitBuffer still holds this request, because the frame id and
            // command byte of the reply are compared against it.
            if (!Validate_Response(Rx_length))
            {
                errStr = "Wrong response.";
                goto End;
            }

            //Update object properties from buffer          

            coarseSineOffset = QR__Get_Parameter__INT(0);
            // This read and every read below index the ReceiveBuffer that still holds the reply:
            // word n sits at bytes 2+4n to 5+4n. No command may reuse the buffer until the last
            // word is read.
            coarseCosineOffset = QR__Get_Parameter__INT(1);
            coarseECR = QR__Get_Parameter__UINT(2);

            fineSineOffset = QR__Get_Parameter__INT(3);
            fineCosineOffset = QR__Get_Parameter__INT(4);
            fineECR = QR__Get_Parameter__UINT(5);
            lanleBex = QR__Get_Parameter__INT(6);

            UZP = QR__Get_Parameter__UINT(7);

            hysteresisInRegisterTerms = QR__Get_Parameter__UINT(8);
            resolutionInRegisterTerms = QR__Get_Parameter__UINT(9);
            _QR__ADC_type = QR__Get_Parameter__UINT((byte)QR_Parameters.ADC_type);

            uint sn = QR__Get_Parameter__UINT(12);
            // The value is zero-padded to nine digits, so 1234 becomes "000001234". Longer values
            // print in full.
            serialNumber = sn.ToString("000000000");

            identifier = QR__Get_Parameter__UINT(13);
            // When the version is exactly 5.0, word 15 is not read and reverseRotationEnabled
            // keeps its previous value.
            if (firmwareVersion != 5.0)
            {
                uint param = QR__Get_Parameter__UINT(15);
                // attentionStr starts null, and C# concatenation of null with a string gives that
                // string, so the first append works. A value over 1 is reported, but the flag
                // still comes from param == 1, so 2 gives false.
                if (param > 1)
                {
                    attentionStr += String.Format("\tReverseRotation: read 0x{0:X}, must be 0 or 1\n", param);
                }
                reverseRotationEnabled = 1 == param;
            }

            {
                uint param = QR__Get_Parameter__UINT(16);
                // After reporting, only the low 8 bits are kept, so 0x1FF becomes 0xFF.
                if (param > 255)
                {
                    attentionStr += String.Format("\tBIT Map: read 0x{0:X}, must be less then {1}\n", param, byte.MaxValue);
                }
                bitMap = (byte)(param & 0xff);
            }

            fHRL = QR__Get_Parameter__UINT(17);
            fLRL = QR__Get_Parameter__UINT(18);
            cHRL = QR__Get_Parameter__UINT(19);
            cLRL = QR__Get_Parameter__UINT(20);
            cFEL = QR__Get_Parameter__UINT(21);

            //--------------------
            if (QR__AutoCalibration__Supported)
            {
                // These flag words are read only when the matching Supported property is true;
                // otherwise the previous values remain.
                QR__AutoCalibration_Flags = QR__Get_Parameter__UINT((byte)QR_Parameters.AUTO_CALIBRATION_FLAGS);               
            }

            uUTrevision = QR__Get_Parameter__INT(23);

            dF_minmax = QR__Get_Parameter__UINT(24);
            if (QR__AUTO_CALIBRATION_FLAGS__02__Supported)
            {
                QR__AutoCalibration_Flags__02 = QR__Get_Parameter__UINT((byte)QR_Parameters.AUTO_CALIBRATION_FLAGS__02); //2nd index
            }

            dF1F2 = QR__Get_Parameter__UINT(26);
            nM_Trials = QR__Get_Parameter__UINT(27);
            minZoneLimit_cnt = QR__Get_Parameter__UINT(28);
            maxZoneLimit_cnt = QR__Get_Parameter__UINT(29);

            // Words 34 to 37 are joined in order, stopping at the first zero word. If word 35 is
            // zero, words 36 and 37 are ignored even when non-zero. If word 34 is zero, the string
            // stays null.
            uint nonActualSN1 = QR__Get_Parameter__UINT(34);
            uint nonActualSN2 = QR__Get_Parameter__UINT(35);
            uint nonActualSN3 = QR__Get_Parameter__UINT(36);
            uint nonActualSN4 = QR__Get_Parameter__UINT(37);
            _QR__SN_string = null;
            if (nonActualSN1 != 0)
            {
                _QR__SN_string = Functions.num2str(nonActualSN1);
                if (nonActualSN2 != 0)
                {
                    _QR__SN_string += Functions.num2str(nonActualSN2);
                    if (nonActualSN3 != 0)
                    {
                        _QR__SN_string += Functions.num2str(nonActualSN3);
                        if (nonActualSN4 != 0)
                        {
                            _QR__SN_string += Functions.num2str(nonActualSN4);
                        }
                    }
                }
            }

            mediumSineOffset = QR__Get_Parameter__INT(40);
            mediumCosineOffset = QR__Get_Parameter__INT(41);
            mAA = QR__Get_Parameter__INT(42);
            mediumECR = QR__Get_Parameter__UINT(43);

            //--------------------
            {
                uint param = QR__Get_Parameter__UINT(44);
                if (param > 1)
                {
                    attentionStr += String.Format("\tTriSpeedMode: read 0x{0:X}, must be 0 or 1\n", param);
                }
                triSpeedMode = 1 == param;
            }

            {
                uint param = QR__Get_Parameter__UINT(45);
                // Only the low 16 bits are kept after reporting, so 0x1ABCD becomes 0xABCD.
                if (param > ushort.MaxValue)
                {
                    attentionStr += String.Format("\tBIT mask: read 0x{0:X}, must be less then {1}\n", param, ushort.MaxValue);
                }
                bitMask = (ushort)(param & 0xffff);
            }

            mHRL = QR__Get_Parameter__UINT(46);
            mLRL = QR__Get_Parameter__UINT(47);

            switchDelta = QR__Get_Parameter__UINT(48);

            // The fourteen calibration limits are read only when QR__AutoCalibrationCfg__Supported
            // is true.
            if (QR__AutoCalibrationCfg__Supported)
            {
                QR__AutoCalibration_FINE_JITTER_TEST_MAX_COUNTS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_FINE_JITTER_TEST_MAX_COUNTS);
                QR__AutoCalibration_MEDIUM_JITTER_TEST_MAX_COUNTS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_MEDIUM_JITTER_TEST_MAX_COUNTS);
                QR__AutoCalibration_COARSE_JITTER_TEST_MAX_COUNTS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_COARSE_JITTER_TEST_MAX_COUNTS);
                QR__AutoCalibration_FINE_MAX_RADIUS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_FINE_MAX_RADIUS);
                QR__AutoCalibration_FINE_MIN_RADIUS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_FINE_MIN_RADIUS);
                QR__AutoCalibration_MEDIUM_MAX_RADIUS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_MEDIUM_MAX_RADIUS);
                QR__AutoCalibration_MEDIUM_MIN_RADIUS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_MEDIUM_MIN_RADIUS);
                QR__AutoCalibration_COARSE_MAX_RADIUS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_COARSE_MAX_RADIUS);
                QR__AutoCalibration_COARSE_MIN_RADIUS = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_COARSE_MIN_RADIUS);
                QR__AutoCalibration_FINE_MAX_OFFSET = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_FINE_MAX_OFFSET);
                QR__AutoCalibration_MEDIUM_MAX_OFFSET = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_MEDIUM_MAX_OFFSET);
                QR__AutoCalibration_COARSE_MAX_OFFSET = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_COARSE_MAX_OFFSET);
                //---
                QR__AutoCalibration_MAX_INTERCHANNEL_ERROR_1 = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_MAX_INTERCHANNEL_ERROR_1);
                QR__AutoCalibration_MAX_INTERCHANNEL_ERROR_2 = QR__Get_Parameter__UINT((byte)QR_Parameters.CALIBRATION_MAX_INTERCHANNEL_ERROR_2);
            }

            _protocol  = QR__Get_Parameter__INT(64);
            _specialFlagsForOblenix = QR__Get_Parameter__INT(65);
            _potentiometerValues = QR__Get_Parameter__INT(66);

            {
                uint param = QR__Get_Parameter__UINT(67);
                if (param > 1)
                {
                    attentionStr += String.Format("\truntimeBITSticky: read 0x{0:X}, must be 0 or 1\n", param);
                }
                runtimeBITSticky = 1 == param;
            }

            uint masterT = QR__Get_Parameter__UINT(70);
            uint masterI = QR__Get_Parameter__UINT(71);
            uint masterH = QR__Get_Parameter__UINT(72);
            uint masterLeft = QR__Get_Parameter__UINT(73);
            _QR__MASTER_type = Functions.Generate_CAT_name(masterT, masterI, masterH, masterLeft);

            {
                uint param = QR__Get_Parameter__UINT(74);
                // Enum.GetValues returns the values sorted by unsigned magnitude, so Last() is the
                // largest. Anything above it falls back to APMode.O without an attention note.
                // Values within range are cast as they are, even if no member has that value.
                if (param > (uint)Enum.GetValues(typeof(APMode)).Cast<APMode>().Last())
                {
                    param = (uint)APMode.O;
                }
                aPMode = (APMode)param;
            }

            aPModeShift = QR__Get_Parameter__INT(75);

            {
                uint param = QR__Get_Parameter__UINT(77);
                if (param > 1)
                {
                    attentionStr += String.Format("\thiSpeed_ReduceResolution_To_WholeBitResolution: read 0x{0:X}, must be 0 or 1\n", param);
                }
                hiSpeed_ReduceResolution_To_WholeBitResolution = 1 == param;
            }

            {
                uint param = QR__Get_Parameter__UINT(79);
                if (param > 1)
                {
                    attentionStr += String.Format("\tAqB_enabled: read 0x{0:X}, must be 0 or 1\n", param);
                }
                aqB_enabled = 1 == param;
            }

            catalog_Num_Postfix__1 = QR__Get_Parameter__UINT(80);
            catalog_Num_Postfix__2 = QR__Get_Parameter__UINT(81);

            //--------------------

            if (0xFFFFFFFF == fineECR)
            {
                // An all-ones word is replaced with a default and noted: fine ECR becomes 32,
                // medium 8, coarse 3, and hysteresis and resolution 0. These replacements happen
                // after all the reads, so they override what was read.
                fineECR = 32;
                attentionStr += String.Format("\tFine ECR: read 0xFFFFFFFF, set to {0}\n", fineECR);
            }
            if (0xFFFFFFFF == mediumECR)
            {
                mediumECR = 8;
                attentionStr += String.Format("\tMedium ECR: read 0xFFFFFFFF, set to {0}\n", mediumECR);
            }
            if (0xFFFFFFFF == coarseECR)
            {
                coarseECR = 3;
                attentionStr += String.Format("\tCoarse ECR: read 0xFFFFFFFF, set to {0}\n", coarseECR);
            }
            if (0xFFFFFFFF == hysteresisInRegisterTerms)
            {
                hysteresisInRegisterTerms = 0;
                attentionStr += String.Format("\tHysteresis in register terms: read 0xFFFFFFFF, set to {0}\n", hysteresisInRegisterTerms);
            }
            if (0xFFFFFFFF == resolutionInRegisterTerms)
            {
                resolutionInRegisterTerms = 0;
                attentionStr += String.Format("\tResolution in register terms: read 0xFFFFFFFF, set to {0}\n", resolutionInRegisterTerms);
            }

            // Only the success path gets here. The alert is modal, so it blocks the caller until
            // it is closed. Errors never show it.
            if ((null != attentionStr) && !Supress_Error_Alert)
            {
                MessageBox.Show(attentionStr + "\nPlease burn profile.", "Quad Raw");
            }

            // errStr is set only just before a goto, so normal flow always returns here, and End
            // is reached only by those jumps.
            if (null == errStr)
            {
                return;
            }

            // Every error path throws one plain Exception whose message starts with the method
            // name.
            End:
            errStr = "QR__Read_All_Properties():\n" + errStr;
            throw new Exception(errStr);
        } //QR__Read_All_Properties

        //--------------------------
        int QR__Get_Parameter__INT(byte Parameter_Idx)
        {
            // Word n starts at byte 2+4n, most significant byte first, so index 3 reads bytes 14
            // to 17. The bytes FF FF FF FE give 0xFFFFFFFE, which the unchecked cast turns into
            // -2.
            int Rng_offset = 2 + (Parameter_Idx * 4); //plus two reserved bytes.
            uint Rslt = (uint)ReceiveBuffer[Rng_offset + 3] |
                       ((uint)ReceiveBuffer[Rng_offset + 2] << 8) |
                       ((uint)ReceiveBuffer[Rng_offset + 1] << 16) |
                       ((uint)ReceiveBuffer[Rng_offset + 0] << 24);
            return unchecked((int)Rslt);
        } //QR__Get_Parameter__INT

        /// <summary>
        /// Same layout as the signed reader but returned unsigned. It reads the live ReceiveBuffer,
        /// so it is only meaningful while that buffer holds a parameter-block reply.
        /// </summary>
        uint QR__Get_Parameter__UINT(byte Parameter_Idx)
        {
            int Rng_offset = 2 + (Parameter_Idx * 4); //plus two reserved bytes.
            uint u32 = (uint)ReceiveBuffer[Rng_offset + 3] |
                      ((uint)ReceiveBuffer[Rng_offset + 2] << 8) |
                      ((uint)ReceiveBuffer[Rng_offset + 1] << 16) |
                      ((uint)ReceiveBuffer[Rng_offset + 0] << 24);
            return u32;
        } //QR__Get_Parameter__UINT

        /// <summary>
        /// Looks up the word index for the name under the current firmwareVersion and returns null
        /// when that version has no such name. It reads the snapshot rather than ReceiveBuffer, so
        /// it still works after later commands, but QR__Read_All_Properties must have run first.
        /// The ushort index allows words beyond 255, limited only by the snapshot length.
        /// </summary>
        internal Nullable<uint> QR__Get_Parameter__UINT(string Parameter_name)
        {
            Nullable<ushort> Address = QR__ParametersProcessor.Get_Parameter_Address(firmwareVersion, Parameter_name);
            if (!Address.HasValue)
            {
                return null;
            }

            ushort Parameter_Idx = Address.Value;

            int Rng_offset = 2 + (Parameter_Idx * 4); //plus two reserved bytes.
            uint u32 = (uint)_QR_ParametersBuffer[Rng_offset + 3] |
                      ((uint)_QR_ParametersBuffer[Rng_offset + 2] << 8) |
                      ((uint)_QR_ParametersBuffer[Rng_offset + 1] << 16) |
                      ((uint)_QR_ParametersBuffer[Rng_offset + 0] << 24);

            return u32;
        } //QR__Get_Parameter__UINT
        #endregion //QR methods

        #region Private
        private void Clear_TransmitBuffer()
        {
            // Clears the first _buffer_Length bytes, so bytes left from a longer earlier frame
            // cannot leak into a new payload or checksum.
            Array.Clear(TransmitBuffer, 0, _buffer_Length);
        }

        private void Clear_ReceiveBuffer()
        {
            Array.Clear(ReceiveBuffer, 0, _buffer_Length);
        }

        /// <summary>
        /// A reply passes only if it echoes the request's frame id and command byte and its last
        /// byte equals Buffer_Checksum over the preceding Rx_length - 1 bytes. For a 331-byte
        /// reply, bytes 0 to 329 are summed into the value checked at 330.
        /// </summary>
        private bool Validate_Response(uint Rx_length)
        {
            if (ReceiveBuffer[0] != TransmitBuffer[0])
            {
                //wrong frame ID
                return false;
            }

            if (ReceiveBuffer[1] != TransmitBuffer[1])
            {
                //wrong command ID.
                return false;
            }

            //verify CRC
            byte msgCRC = Buffer_Checksum(ReceiveBuffer, Rx_length - 1);
            if (ReceiveBuffer[Rx_length - 1] != msgCRC)
            {
                //bad CRC or wrong response format.
                return false;
            }

            return true;
        }
        #endregion //Private

        #region Potentiometer limits
        /// <summary>
        /// Returns the resolution byte and the step through the out parameter. It returns null for
        /// unsupported firmware or any failed exchange; exceptions from the exchange are caught and
        /// never escape.
        /// </summary>
        public Nullable<byte> QuadRaw__ReadPotentiometerResolution(out byte step)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            // Pending port data is dropped so a stale reply cannot be taken as the answer to this
            // request.
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            // step is set before the version gate so the out parameter always has a value, 1, when
            // null is returned.
            step = 1;
            //check versions
            switch (firmwareVersion)
            {
                // Supported versions are 4.3 from revision 6 up, 5.0 at revision 2 only, and 5.3
                // at any revision. Anything else returns before sending, though the buffers and
                // port have already been cleared.
                case 4.3:
                    if (firmwareRevision < 6)
                    {
                        return null;
                    }
                    break;

                case 5.0:
                    if (firmwareRevision != 2)
                    {
                        return null;
                    }
                    break;

                case 5.3:
                    break;

                default:
                    return null;
            }

            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 40;//0x28;
            //checksum should be calculated on transmit message and not data ^checksum because otherwise there will be ^^checksum (like twice)
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]); //0x98;

            byte potentiometerResolution;
            try
            {
                // The request is 3 bytes and the reply 5: byte 2 holds the resolution and byte 3
                // the step.
                int Rslt = SendWithResponse(3, 5, 1000, 500);
                if (!ParseResponse(Rslt))
                {
                    goto Err;
                }

                potentiometerResolution = ReceiveBuffer[2];
                step = ReceiveBuffer[3];
            }
            catch (Exception)
            {
                // If the failure comes before byte 3 is read, step stays at 1.
                goto Err;
            }

            return potentiometerResolution;

        Err:
            return null;
        } //QuadRaw__ReadPotentiometerResolution
        #endregion //Potentiometer limits

        #region Sub_Command_04_Parameters
        /// <summary>
        /// The helper builds a 72-byte frame with selector 3. Only the receive buffer is cleared
        /// here, because clearing TransmitBuffer would wipe the frame. The 4-byte reply is not
        /// checked.
        /// </summary>
        internal void Set_SubCommand_04_Parameters(SubCommand_04_Parameters Parameters)
        {
            Set_Subcommand_03_Parameters__To_TransmitBuffer(Parameters);

            //Send payload to the QuadRaw device.
            Clear_ReceiveBuffer();
            
            uint Tx_length = 72;
            uint Rx_length = 4;
            _ = SendWithResponse((int)Tx_length, (int)Rx_length, 500, 2000);
        } //Set_SubCommand_04_Parameters

        /// <summary>
        /// Read-modify-write: reads the 64-byte block with selector 4, then writes it back with
        /// selector 3 after clearing three bits of its first word.
        /// </summary>
        internal void Temporary_Disable_Noise_Test()
        {
            #region Set_configuration change flag

            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            uint Rx_length;
            uint Tx_length;
            
            Tx_length = 8;
            Rx_length = 68;
            // The 8-byte read request carries selector 4 at index 6 and the checksum at index 7.
            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 4;
            TransmitBuffer[Tx_length - 1] = Buffer_Checksum(TransmitBuffer, Tx_length - 1);
            // The 68-byte reply is 3 header bytes, 64 payload bytes and a checksum, so the payload
            // is at ReceiveBuffer[3..66]. Without it nothing is written back.
            if (SendWithResponse((int)Tx_length, (int)Rx_length, 500, 2000) != Rx_length)
                throw new Exception("Temporary_Disable_Noise_Test: the subcommand 4 parameters were not read.");

            #endregion //Set_configuration change flag

            //Send a message again with a flag
            Clear_TransmitBuffer();

            // The write frame is 72 bytes: the same header with selector 3, payload at bytes 7 to
            // 70 and checksum at 71. Only TransmitBuffer was cleared, because the payload is still
            // copied out of ReceiveBuffer.
            Tx_length = 72;
            Rx_length = 4;
            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 3;
            TransmitBuffer[7] = ReceiveBuffer[3];
            TransmitBuffer[8] = ReceiveBuffer[4];
            TransmitBuffer[9] = ReceiveBuffer[5];
            // ReceiveBuffer[6] is payload byte 3, the low byte of the first big-endian word, which
            // the decoder maps to auto_calibration_flags. The mask clears bits 1 to 3, so 0x0F
            // becomes 0x01.
            TransmitBuffer[10] = (byte)(ReceiveBuffer[6] & 0b11110001); //reset bits: fine, medium and coarse
            // The remaining 60 payload bytes, from 7 to 66, go unchanged to bytes 11 to 70.
            Array.Copy(ReceiveBuffer, 7, TransmitBuffer, 11, 60);
            TransmitBuffer[Tx_length - 1] = Buffer_Checksum(TransmitBuffer, Tx_length - 1);
            // The receive buffer is cleared only after the copies; clearing it earlier would send
            // a zeroed payload.
            Clear_ReceiveBuffer();
            _ = SendWithResponse((int)Tx_length, (int)Rx_length, 2000, 500);

            //EEPROM and processing is taking time, so no verification
        } //Temporary_Disable_Noise_Test

        /// <summary>
        /// Same read-modify-write as Temporary_Disable_Noise_Test, but it replaces the three jitter
        /// test limit words and keeps the other payload words as read.
        /// </summary>
        internal void Set_Temporary_Jitter_Limits(uint Fine_Jitter_Limit, uint Medium_Jitter_Limit, uint Coarse_Jitter_Limit)
        {
            #region Set_configuration change flag

            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 4;
            TransmitBuffer[7] = Buffer_Checksum(TransmitBuffer, 7);
            if (SendWithResponse(8, 68, 500, 2000) != 68)
                throw new Exception("Set_Temporary_Jitter_Limits: the subcommand 4 parameters were not read.");

            #endregion //Set_configuration change flag

            //Send a message again with a flag

            byte[] srcBuf = new byte[64];
            // The payload starts after the 3 header bytes of the 68-byte reply.
            Array.Copy(ReceiveBuffer, 3, srcBuf, 0, 64);
            byte[] targetBuf = new byte[64];
            // Offsets 4, 8 and 12 are words 1, 2 and 3, which the decoder maps to the fine, medium
            // and coarse jitter test max counts. Each is written most significant byte first, so
            // 0x00000123 becomes 00 00 01 23.
            Array.Copy(srcBuf, targetBuf, 64);

            //big endian format. MSByte first
            targetBuf[0 + 4] = (byte)((Fine_Jitter_Limit & 0xff000000) >> 24);
            targetBuf[1 + 4] = (byte)((Fine_Jitter_Limit & 0x00ff0000) >> 16);
            targetBuf[2 + 4] = (byte)((Fine_Jitter_Limit & 0x0000ff00) >> 8);
            targetBuf[3 + 4] = (byte)(Fine_Jitter_Limit & 0x000000ff);

            // With TriSpeedMode off, Medium_Jitter_Limit is ignored and the medium word goes back
            // as the device reported it.
            if (TriSpeedMode)
            {
                targetBuf[0 + 8] = (byte)((Medium_Jitter_Limit & 0xff000000) >> 24);
                targetBuf[1 + 8] = (byte)((Medium_Jitter_Limit & 0x00ff0000) >> 16);
                targetBuf[2 + 8] = (byte)((Medium_Jitter_Limit & 0x0000ff00) >> 8);
                targetBuf[3 + 8] = (byte)(Medium_Jitter_Limit & 0x000000ff);
            }

            targetBuf[0 + 12] = (byte)((Coarse_Jitter_Limit & 0xff000000) >> 24);
            targetBuf[1 + 12] = (byte)((Coarse_Jitter_Limit & 0x00ff0000) >> 16);
            targetBuf[2 + 12] = (byte)((Coarse_Jitter_Limit & 0x0000ff00) >> 8);
            targetBuf[3 + 12] = (byte)(Coarse_Jitter_Limit & 0x000000ff);

            Clear_TransmitBuffer();

            uint Rx_length;
            uint Tx_length;

            Tx_length = 72;
            Rx_length = 4;
            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 3;

            // The payload fills bytes 7 to 70, which leaves index 71 for the checksum.
            Array.Copy(targetBuf, 0, TransmitBuffer, 7, 64);

            TransmitBuffer[Tx_length - 1] = Buffer_Checksum(TransmitBuffer, Tx_length - 1);
            Clear_ReceiveBuffer();
            _ = SendWithResponse((int)Tx_length, (int)Rx_length, 2000, 500);
        } //Set_Temporary_Jitter_Limits

        /// <summary>
        /// Only builds the write frame with selector 3 and sends nothing; the caller sends it and
        /// must not clear TransmitBuffer first. The serializer always returns 64 bytes, so
        /// Tx_length is 7 + 64 + 1 = 72.
        /// </summary>
        internal void Set_Subcommand_03_Parameters__To_TransmitBuffer(SubCommand_04_Parameters Parameters)
        {
            byte[] dataBuffer;
            dataBuffer = SubCommand_04_Parameters__2__Byte_array(Parameters);

            //POST
            _ = Byte_array__2__SubCommand_04_Parameters(dataBuffer);

            uint pldLength = (uint)dataBuffer.Length;

            Clear_TransmitBuffer();

            uint Tx_length;
            Tx_length = 7 + pldLength + 1;
            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 3;

            Array.Copy(dataBuffer, 0, TransmitBuffer, 7, pldLength);

            TransmitBuffer[Tx_length - 1] = Buffer_Checksum(TransmitBuffer, Tx_length - 1);
        } //Set_Subcommand_03_Parameters__To_TransmitBuffer


        /// <summary>
        /// Sends a 72-byte write with selector 3 and checks none of the 4-byte reply.
        /// </summary>
        internal void Set_Subcommand_03_Parameters(SubCommand_04_Parameters Parameters)
        {
            MessageBox.Show("THIS CODE IS WRONG (Marshal)");
            int size = Marshal.SizeOf(typeof(SubCommand_04_Parameters));
            byte[] dataBuffer = new byte[size];

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(Parameters, ptr, true);
                Marshal.Copy(ptr, dataBuffer, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            //POST
            Byte_array__2__SubCommand_04_Parameters(dataBuffer);

            //----------------------------------------------------------------
            //Create and Export Data Package Byte[]
            dataBuffer = SubCommand_04_Parameters__2__Byte_array(Parameters);
            //----------------------------------------------------------------

            Clear_TransmitBuffer();

            // The bytes copied into the frame below come from
            // SubCommand_04_Parameters__2__Byte_array, which replaced dataBuffer above, so they
            // are in big-endian wire order.
            uint Rx_length;
            uint Tx_length;
            Tx_length = 72;
            Rx_length = 4;
            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 3;

            Array.Copy(dataBuffer, 0, TransmitBuffer, 7, 64);

            TransmitBuffer[Tx_length - 1] = Buffer_Checksum(TransmitBuffer, Tx_length - 1);
            Clear_ReceiveBuffer();
            _ = SendWithResponse((int)Tx_length, (int)Rx_length, 2000, 500);
        } //Set_Subcommand_03_Parameters

        /// <summary>
        /// Decodes sixteen big-endian words: field k comes from bytes 4k to 4k+3 in declaration
        /// order. For example, Data[60..63] = 00 00 01 00 gives auto_calibration_flags_2 = 256.
        /// Data shorter than 64 bytes throws IndexOutOfRangeException.
        /// </summary>
        internal SubCommand_04_Parameters Byte_array__2__SubCommand_04_Parameters(byte[] Data)
        {
            SubCommand_04_Parameters Rslt =
               new SubCommand_04_Parameters
               {
                   auto_calibration_flags = (uint)Data[0] << 24 | (uint)Data[1] << 16 | (uint)Data[2] << 8 | Data[3],
                   calibration_fine_jitter_test_max_counts = (uint)Data[4] << 24 | (uint)Data[5] << 16 | (uint)Data[6] << 8 | Data[7],
                   calibration_medium_jitter_test_max_counts = (uint)Data[8] << 24 | (uint)Data[9] << 16 | (uint)Data[10] << 8 | Data[11],
                   calibration_coarse_jitter_test_max_counts = (uint)Data[12] << 24 | (uint)Data[13] << 16 | (uint)Data[14] << 8 | Data[15],
                   calibration_fine_max_radius = (uint)Data[16] << 24 | (uint)Data[17] << 16 | (uint)Data[18] << 8 | Data[19],
                   calibration_fine_min_radius = (uint)Data[20] << 24 | (uint)Data[21] << 16 | (uint)Data[22] << 8 | Data[23],
                   calibration_medium_max_radius = (uint)Data[24] << 24 | (uint)Data[25] << 16 | (uint)Data[26] << 8 | Data[27],
                   calibration_medium_min_radius = (uint)Data[28] << 24 | (uint)Data[29] << 16 | (uint)Data[30] << 8 | Data[31],
                   calibration_coarse_max_radius = (uint)Data[32] << 24 | (uint)Data[33] << 16 | (uint)Data[34] << 8 | Data[35],
                   calibration_coarse_min_radius = (uint)Data[36] << 24 | (uint)Data[37] << 16 | (uint)Data[38] << 8 | Data[39],
                   calibration_fine_max_offset = (uint)Data[40] << 24 | (uint)Data[41] << 16 | (uint)Data[42] << 8 | Data[43],
                   calibration_medium_max_offset = (uint)Data[44] << 24 | (uint)Data[45] << 16 | (uint)Data[46] << 8 | Data[47],
                   calibration_coarse_max_offset = (uint)Data[48] << 24 | (uint)Data[49] << 16 | (uint)Data[50] << 8 | Data[51],
                   calibration_max_interchannel_error_1 = (uint)Data[52] << 24 | (uint)Data[53] << 16 | (uint)Data[54] << 8 | Data[55],
                   calibration_max_interchannel_error_2 = (uint)Data[56] << 24 | (uint)Data[57] << 16 | (uint)Data[58] << 8 | Data[59],
                   auto_calibration_flags_2 = (uint)Data[60] << 24 | (uint)Data[61] << 16 | (uint)Data[62] << 8 | Data[63]
               };

            return Rslt;
        } //Byte_array__2__SubCommand_04_Parameters

        /// <summary>
        /// Marshals the struct to native bytes, then reverses each 4-byte group. For example,
        /// 0x12345678 stored as 78 56 34 12 becomes 12 34 56 78. The result is always 64 bytes; a
        /// marshalled size under 64 throws, and any bytes beyond 64 are dropped.
        /// </summary>
        internal byte[] SubCommand_04_Parameters__2__Byte_array(SubCommand_04_Parameters Parameters)
        {
            int size = Marshal.SizeOf(typeof(SubCommand_04_Parameters));
            byte[] nativeBytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(Parameters, ptr, true);
            Marshal.Copy(ptr, nativeBytes, 0, size);
            Marshal.FreeHGlobal(ptr);

            //Little to Big endian
            byte[] arrBigEndian = new byte[64];
            for (int i = 0; i < 64; i += 4)
            {
                arrBigEndian[i + 0] = nativeBytes[i + 3];
                arrBigEndian[i + 1] = nativeBytes[i + 2];
                arrBigEndian[i + 2] = nativeBytes[i + 1];
                arrBigEndian[i + 3] = nativeBytes[i + 0];
            }

            return arrBigEndian;
        } //SubCommand_04_Parameters__2__Byte_array

        /// <summary>
        /// Sends the selector-4 read and accepts the reply only if exactly 68 bytes come back. It
        /// then decodes the payload at ReceiveBuffer[3..66] without checking the echo or checksum.
        /// </summary>
        internal SubCommand_04_Parameters Get_Subcommand_04_Parameters()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 21;
            TransmitBuffer[2] = 1;
            TransmitBuffer[3] = 2;
            TransmitBuffer[4] = 3;
            TransmitBuffer[5] = 4;
            TransmitBuffer[6] = 4;
            TransmitBuffer[7] = Buffer_Checksum(TransmitBuffer, 7);
            if (SendWithResponse(8, 68, 500, 2000) != 68)
                throw new Exception("Get_Subcommand_04_Parameters: the subcommand 4 parameters were not read.");

            byte[] srcBuf = new byte[64];
            Array.Copy(ReceiveBuffer, 3, srcBuf, 0, 64);

            return Byte_array__2__SubCommand_04_Parameters(srcBuf);
        }
        #endregion //Sub_Command_04_Parameters
    }
}
