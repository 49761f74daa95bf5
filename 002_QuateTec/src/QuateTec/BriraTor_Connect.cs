/*
 * Manages the serial dialogue with an encoder through an IEncoderBridge. Connect__RALROTRA runs a
 * start-up handshake: it polls the error flags, sets a permission level, enables BIT error
 * masking, resets errors, reads the firmware version and revision, and then reads the property set
 * that fits that firmware. Every exchange builds a frame in the shared TransmitBuffer (header
 * 0xB0, a property byte, optional data, then a checksum byte). It clears ReceiveBuffer and the
 * port buffers, sends the frame, and checks the reply with ParseResponse, which tests the echo and
 * the checksum and decodes 0xEE error frames into errorFlags. Error flags are OR-ed into
 * errorFlags__Occured_FromBegin and errorFlags__Occured_LastTime, and DisplayErrorMessageBox
 * reports from the latter. The firmware version found during connect decides which way
 * ParseResponse handles error replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using ObroLin;
using System.Threading;
using System.Net;

namespace QuateTec
{
    public partial class BriraTor
    {
        #region Private Variables

        /// <summary>
        /// When true, each failed echo, checksum or property check in ParseResponse clears
        /// doISampleThisEncoder. The constructor sets it to true.
        /// </summary>
        private bool ShouldTheDoISampleThisEncoderEverBeSet = true;

        /// <summary>
        /// Gates the "Error ID #3496" pop-up in the older-firmware error branch of ParseResponse.
        /// The constructor turns it off, so that box stays silent unless something sets this flag
        /// again.
        /// </summary>
        private bool shouldPopUpMessagesDuringReadShouldBeEnabled = true;
        private readonly int _FW_6_Send_timeout = 10000;
        private readonly int _FW_6_Receive_timeout = 10000;

        /// <summary>
        /// All exchanges build their request in TransmitBuffer and receive into ReceiveBuffer.
        /// Because these buffers are shared, two exchanges must not overlap. Each exchange calls
        /// Clear_TransmitBuffer and Clear_ReceiveBuffer first so that bytes left over from an
        /// earlier, longer frame are not mixed into the new one.
        /// </summary>
        private byte[] TransmitBuffer = new byte[700];
        private byte[] TempTransmitBuffer = new byte[700];
        private byte[] ReceiveBuffer = new byte[700];

        //This variable is for securing the flow of the program if creation of BriraTor class object has failed.
        private Boolean doISampleThisEncoder = true;

        private String currentMode = "Fine";

        private string serialNumber = "0";

        private int _ADC_bits = 12;
        private String resolutionMode = "Binary";

        private UInt16 dM_minmax = ushort.MaxValue;
        private UInt16 dC_minmax = ushort.MaxValue;

        private double sineTagOffset = -1, cosineTagOffset = -1;
        private double coarseGain = -1, mediumGain = -1, fineGain = -1;
        private double coarsek3 = -1;
        private double coarseSineTheta = -1, coarseCosineTheta = -1;
        private double mediumk3 = -1;
        private double mediumSineTheta = -1, mediumCosineTheta = -1;
        private double finek3 = -1;
        private double fineSineTheta = -1, fineCosineTheta = -1;

        /// <summary>
        /// 8192 is 2 to the 13th power. 8000 is the decimal value beside it.
        /// </summary>
        private readonly uint _EA_Resolution__Binary = 8192;
        private readonly uint _EA_Resolution__Decimal = 8000;

        private string bITType = "";

        #endregion

        #region [01. CONSTRUCTOR]
        /// <summary>
        /// Stores the bridge that carries all traffic, turns the Error ID pop-up off and lets
        /// ParseResponse failures clear doISampleThisEncoder. No port traffic happens here; the
        /// handshake starts in Connect__RALROTRA.
        /// </summary>
        public BriraTor(IEncoderBridge encoderBridge)
        {
            this.encoderBridge = encoderBridge;
            shouldPopUpMessagesDuringReadShouldBeEnabled = false;
            ShouldTheDoISampleThisEncoderEverBeSet = true;
        }

        /// <summary>
        /// Hands disconnection to the bridge; no field of this class is changed.
        /// </summary>
        public void Disconnect()
        {
            encoderBridge.Disconnect();
        }

        /// <summary>
        /// Returns true at once when the link is alive, without reconnecting. Otherwise it returns
        /// the bridge's own Reconnect result.
        /// </summary>
        private bool Reconnect()
        {
            if (encoderBridge.isAlive())
                return true;

            return encoderBridge.Reconnect();
        }
        #endregion

        #region [02. Connect]
        /// <summary>
        /// Runs the start-up steps in a fixed order with short pauses between them: error-flag poll
        /// (up to four tries), permission level 3, a second error read, BIT error mask enable,
        /// reset error, firmware version and revision, a shaft-movement check, then the property
        /// reads. A failed step returns false. With _Use_Exception_Instead_MessageBox set, most
        /// failures throw instead of showing a box. Alert_About_StartUp_Errors only controls the
        /// final warning box.
        /// </summary>
        public bool Connect__RALROTRA(bool Alert_About_StartUp_Errors = true)
        {
            Functions.Echo("BriraTor.Connect with (" + encoderBridge.getConnectionDescription() + ")");

            // The return value of Reconnect is not checked here; the retry loop below runs either
            // way.
            if (!encoderBridge.isAlive())
            {
                encoderBridge.Reconnect();
            }

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            Clear_TransmitBuffer();

            int buffer_size;
            int Receive_quantity;

            uint Send_quantity;
            Int32 Send_timeout;

            //======================================
            // Read Error Flag Property
            //======================================
            Int32 retVal = -1;
            int current_try;
            int tries_quantity = 4;

            // Seven-byte request: header 0xB0, property 0x13, four data bytes, then the checksum
            // computed by Buffer_Checksum over bytes 0 to 5.
            Send_quantity = 7;
            TransmitBuffer[0] = 0xB0;  // Command
            TransmitBuffer[1] = 0x13;  // Property
            TransmitBuffer[2] = 0x58;  // Data
            TransmitBuffer[3] = 0x37;  // Data
            TransmitBuffer[4] = 0x25;  // Data
            TransmitBuffer[5] = 0x01;  // Data

            // Builds checksum in the last element 
            TransmitBuffer[Send_quantity - 1] = Buffer_Checksum(TransmitBuffer, Send_quantity - 1);


            // Each try starts from empty receive and port buffers, so a partial reply from the
            // last try is not parsed again. The loop ends early on a boot-stage echo or on any
            // well-formed error frame, even one whose flags are all zero. If no try succeeds, the
            // loop ends with current_try at 5 and the check after it returns false. An exception
            // on any try ends the method at once, with no further tries.
            for (current_try = 1; current_try <= tries_quantity; current_try++)
            {
                Clear_ReceiveBuffer();
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();

                retVal = -1;
                buffer_size = -1;

                try
                {
                    buffer_size = 1024;  // A size of the output buffer.
                    Receive_quantity = 100;
                    Send_timeout = 1200;

                    // The bridge returns the number of bytes received. If the call throws, retVal
                    // keeps the -1 set just above.
                    retVal = encoderBridge.SendWithResponse(this.TransmitBuffer, (Int32)Send_quantity, this.ReceiveBuffer, Receive_quantity, Send_timeout, buffer_size);
                }
                catch (System.Exception ex)
                {
                    string msg;
                    string title = "Connection";

                    // The message depends on how much was received: -1 points at the port, 0 at an
                    // empty reply, and any other count is reported against buffer_size.
                    if (retVal == -1)
                        msg = ex.Message + "\n\nLooks like bad connection.\nPlease validate COM port is correct.";
                    else if (retVal == 0)
                        msg = ex.Message + "\n\nEncoder response is empty.";
                    else
                        msg = string.Format("{0}\n\nReceived {1} from {2}.", ex.Message, retVal, buffer_size);

                    // In exception mode the caller gets the composed text without the "Press OK"
                    // line. Otherwise the user sees a box and the method returns false.
                    if (_Use_Exception_Instead_MessageBox)
                    {
                        throw new Exception(msg);
                    }
                    msg += "\n\nPress OK to continue";

                    MessageBox.Show(msg, title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

                    return false;
                }


                // Parse received information
                if (retVal >= 3)
                {
                    // BitConverter.ToString renders bytes as uppercase hex pairs joined by
                    // hyphens. Each pair starts at a multiple of three characters, so "B0-13-A3"
                    // can only match three consecutive received bytes, wherever they sit in the
                    // reply.
                    string text = BitConverter.ToString(ReceiveBuffer, 0, retVal);

                    //The sensor is on the boot stage of self tests
                    if (text.Contains("B0-13-A3"))
                        break;

                    if (retVal >= 6)
                    {
                        // The frame is taken from the last six received bytes, so an error frame
                        // preceded by other bytes still parses. The header check then confirms
                        // that those six bytes really start with B0 EE.
                        if (text.Contains("B0-EE"))
                        {
                            byte C = ReceiveBuffer[retVal - 1];
                            byte D = ReceiveBuffer[retVal - 2];
                            byte E = ReceiveBuffer[retVal - 3];
                            byte F = ReceiveBuffer[retVal - 4];
                            byte P = ReceiveBuffer[retVal - 5];
                            byte Q = ReceiveBuffer[retVal - 6];

                            // B0-EE-XX-XX-XX-CS -> 6 bytes

                            // Validate header
                            if (0xB0 == Q && 0xEE == P)
                            {
                                // Validate Checksum
                                byte checksum = (byte)(Q ^ P ^ F ^ E ^ D);

                                // Example reply B0 EE 00 10 00 4E: 0xB0 ^ 0xEE = 0x5E, and 0x5E ^
                                // 0x10 = 0x4E, so the checksum matches.
                                if (checksum == C)
                                {
                                    // Error flags are (F., E., D) = 3 bytes
                                    errorFlags = (uint)(D | (E << 8) | (F << 16));

                                    // The first data byte is the most significant: F=0x00, E=0x10,
                                    // D=0x00 gives 0x001000, the bit tested later for shaft
                                    // movement. Non-zero flags are OR-ed into both accumulators;
                                    // zero flags leave them unchanged. Either way the loop ends.
                                    if (errorFlags != 0)
                                    {
                                        errorFlags__Occured_FromBegin |= errorFlags;
                                        errorFlags__Occured_LastTime |= errorFlags;

                                        break;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // The 200 ms pause happens only when a reply of six or more bytes held no
                        // valid error frame. Replies under three bytes, or three to five bytes
                        // without the boot echo, are retried immediately.
                        Thread.Sleep(200);
                    }
                }
            }

            // After a break, current_try is at most 4; only running out of tries leaves it at 5.
            if (current_try > tries_quantity)
            {
                return false;
            }

            Thread.Sleep(100);

            //============================================================

            try
            {
                // The frame carries the SetPermissionLevel property, three fixed data bytes, level
                // 3 in byte 5 and the checksum in byte 6. It is sent without waiting for a reply.
                byte permission_level = 3;

                Clear_TransmitBuffer();
                Clear_ReceiveBuffer();
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();

                Send_quantity = 7;
                TransmitBuffer[0] = 0xB0;  // Command
                TransmitBuffer[1] = (byte)Commands.SetPermissionLevel;  // Property
                TransmitBuffer[2] = 0x19;  // Data
                TransmitBuffer[3] = 0x09;  // Data
                TransmitBuffer[4] = 0x04;  // Data
                TransmitBuffer[5] = permission_level;  // Data

                // Builds checksum in the last element 
                TransmitBuffer[Send_quantity - 1] = Functions.Buffer_Checksum(TransmitBuffer, Send_quantity - 1);

                Send_timeout = 500;
                encoderBridge.SendWithOutResponse(TransmitBuffer, (Int32)Send_quantity, Send_timeout);
            }
            catch (System.Exception ex)
            {
                // When message boxes are in use, a failure here is reported but the sequence
                // continues. The finally block still clears the buffers for the next step.
                if (_Use_Exception_Instead_MessageBox)
                {
                    throw new Exception("Set Permission Level: " + ex.Message);
                }
                System.Windows.Forms.MessageBox.Show(ex.Message, "Set Permission Level");

            }
            finally
            {
                Clear_TransmitBuffer();
                Clear_ReceiveBuffer();
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();
            }
            Thread.Sleep(100);

            //=======================================
            // Read Error Flag Console #2.
            //=========================
            ReadErrorAndUpdateTheErrorFlagsProperty();

            Thread.Sleep(100);

            //---------- Enter BIT Error Mask Mode ----------
            try
            {
                Clear_TransmitBuffer();
                Clear_ReceiveBuffer();
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();

                // Four bytes: header, GeneralCommand, the BITErrorMaskEnable option and the
                // checksum. bITErrorMaskEnabled is set only after the send returns without
                // throwing.
                Send_quantity = 4;

                TransmitBuffer[0] = 0xB0;  // Command    
                TransmitBuffer[1] = (byte)Commands.GeneralCommand;  // Property   
                TransmitBuffer[2] = (byte)ServiceModeOptions.BITErrorMaskEnable;  // Data            

                // Builds checksum in the last element 
                TransmitBuffer[Send_quantity - 1] = Buffer_Checksum(TransmitBuffer, Send_quantity - 1);
                Send_timeout = 100;

                encoderBridge.SendWithOutResponse(TransmitBuffer, (Int32)Send_quantity, Send_timeout);

                bITErrorMaskEnabled = true;
            }
            catch (System.Exception ex)
            {

                // Unlike the neighbouring steps, this failure always shows a box and returns
                // false, whether or not exception mode is on.
                MessageBox.Show(ex.Message);
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();

                return false;
            }

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            Thread.Sleep(100);

            //========================================================            

            //------ Write the Resolution Parameter - Verify the Encoder .------ 
            try
            {
                Clear_TransmitBuffer();
                Clear_ReceiveBuffer();
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();

                // Three-byte frame: header, the ResetError property and the checksum, with no data
                // bytes between them.
                Send_quantity = 3;

                TransmitBuffer[0] = 0xB0;  // Command    
                TransmitBuffer[1] = (byte)Commands.ResetError;  // Property                
                TransmitBuffer[Send_quantity - 1] = Buffer_Checksum(TransmitBuffer, Send_quantity - 1);

                Send_timeout = 500;
                encoderBridge.SendWithOutResponse(TransmitBuffer, (Int32)Send_quantity, Send_timeout);
            }
            catch (System.Exception ex)
            {
                if (_Use_Exception_Instead_MessageBox)
                {
                    throw new Exception(ex.Message);
                }
                MessageBox.Show(ex.Message);
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();

                return false;
            }

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            Thread.Sleep(100);


            //------ Find out Encoder's version ------ 
            if (false == GetFirmwareVersion())
            {
                if (_Use_Exception_Instead_MessageBox)
                {
                    throw new Exception("Unable to obtain FW version.");
                }
                System.Windows.Forms.MessageBox.Show("Unable to obtain FW version.");
                return false;
            }

            // Firmware 3.8 or later sends error replies that carry their flag bytes. This flag
            // makes ParseResponse decode those bytes in place instead of issuing a separate error
            // read.
            _is_ErrorResponse_Contains_ErrorDescription = Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8);

            Thread.Sleep(100);
            //------ Find out Encoder's Revision ------ 
            if (false == GetFirmwareRevision())
            {
                if (_Use_Exception_Instead_MessageBox)
                {
                    throw new Exception("Unable to obtain FW revision.");
                }
                System.Windows.Forms.MessageBox.Show("Unable to obtain FW revision.");
                return false;
            }

            //==========================
            //== BACKWARD compatiability issues
            Analyze__Backward_compatibility();

            // "Shaft movement was detected"
            if ((errorFlags & 0x001000) == 0x001000)
            {
                // errorFlags holds whatever the latest error read or parsed reply stored. With bit
                // 0x001000 set, the user is asked to stop the shaft and the method returns false
                // before any property is read. This box appears even in exception mode.
                System.Windows.Forms.MessageBox.Show(
                    "Shaft movement was detected.\n" +
                    "Please stop rotate the shaft, and press \"Connect\" button next time", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);

                return false;
            }

            Thread.Sleep(100);
            string ErrorMsg = null;

            // Quad Raw firmware, and any version whose integer part is 6 (6.2 casts to 6), uses
            // the QR reader. Everything else reads property by property, and 3.7 first reads its
            // extra set. Read failures are gathered into ErrorMsg and do not stop the connect.
            if (QuadRaw_supported || (int)firmwareVersion == 6)
            {
                try
                {
                    QR__Read_All_Properties(false);
                }
                catch (Exception ex)
                {
                    ErrorMsg = ErrorMsg + "\nQuad Raw issue: " + ex.Message;
                }
            }
            else
            {
                // The comparison is between doubles, so only a version exactly equal to 3.7 takes
                // this branch.
                if (firmwareVersion == 3.7)
                {
                    Read_37_Obsolete_Properties(ref ErrorMsg);
                }
                Read_All_Properties(ref ErrorMsg);
            }
            // Both read paths reach these updates.
            BITMap__Update_class_members();
            BITMask__Update_class_members();

            if (_FW_3_8_5_Functionality__Supported)
            {
                SpecialFlags_1__Update_class_members();
                Potentiometer__Update_class_members();
            }

            // The warning box appears only when flags are non-zero at this point and the caller
            // asked for alerts. The method returns true in both cases.
            if (errorFlags != 0)
            {
                if (Alert_About_StartUp_Errors)
                {
                    DisplayErrorMessageBox();
                }
            }
            return true;
        }
        #endregion

        #region ===[03. Setter Methods]==
        /// <summary>
        /// Builds one warning box from every customer error whose mask overlaps
        /// errorFlags__Occured_LastTime, which is OR-ed into and not cleared here. Each dictionary
        /// value needs a description at index 0 and details at index 1. Example: with flags
        /// 0x001000 and a key 0x001000, the text "\n&lt;desc&gt;:\n&lt;info&gt;\n" is added. When
        /// no key overlaps, nothing is shown.
        /// </summary>
        public void DisplayErrorMessageBox()
        {
            Boolean has_warning = false;
            string msgBitInfo = null;

            var NCP_Customer_Errors_Dic = NCP_protocol.CustomerErrors(firmwareVersion);
            foreach (var err in NCP_Customer_Errors_Dic)
            {
                uint error_mask = err.Key;
                if ((errorFlags__Occured_LastTime & error_mask) != 0)
                {
                    has_warning = true;
                    List<string> err_list = err.Value;

                    string str_Desc = err_list[0];
                    string str__INFO = err_list[1];

                    msgBitInfo = msgBitInfo + '\n' + str_Desc + ":\n" + str__INFO + '\n';

                }

            }

            if (has_warning)
            {
                MessageBox.Show("WARNING:\n\n" + msgBitInfo + "\n\n", "BIT Error",
                     MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }

        }

        #endregion

        #region [04. Read Firmware Versions]
        /// <summary>
        /// Two independent gates on firmwareRevision apply. Revisions below 37 read the calibration
        /// and mode properties listed first; revisions 27 to 39 read the core clock and SSI gap. So
        /// revision 30 runs both blocks, 38 only the second and 45 neither. Each failing getter
        /// appends a line and the later reads still run.
        /// </summary>
        private void Read_37_Obsolete_Properties(ref string ErrorMsg)
        {
            if (firmwareRevision < 37)
            {
                //3.7 version: Some properties moved here, because they appear only in version 3.7
                if (!GetResolutionMode()) { ErrorMsg += ("\nGetResolutionMode() failed"); }

                //New in version 3.7!
                if (!GetAZP()) { ErrorMsg += ("\nGetAZP() failed"); }
                if (!GetCFME()) { ErrorMsg += ("\nGetCFME() failed"); }
                if (!GetdC_minmax()) { ErrorMsg += ("\nGetdC_minmax() failed"); }
                if (!GetdM_minmax()) { ErrorMsg += ("\nGetdM_minmax() failed"); }

                if (!GetCoarseGain()) { ErrorMsg += ("\nGetCoarseGain() failed"); }
                if (!GetMediumGain()) { ErrorMsg += ("\nGetMediumGain() failed"); }
                if (!GetFineGain()) { ErrorMsg += ("\nGetFineGain() failed"); }
                if (!GetCoarsek3()) { ErrorMsg += ("\nGetCoarsek3() failed"); }
                if (!GetCoarseSineTheta()) { ErrorMsg += ("\nGetCoarseSineTheta() failed"); }
                if (!GetCoarseCosineTheta()) { ErrorMsg += ("\nGetCoarseCosineTheta() failed"); }
                if (!GetMediumk3()) { ErrorMsg += ("\nGetMediumk3() failed"); }
                if (!GetMediumSineTheta()) { ErrorMsg += ("\nGetMediumSineTheta() failed"); }
                if (!GetMediumCosineTheta()) { ErrorMsg += ("\nGetMediumCosineTheta() failed"); }
                if (!GetFinek3()) { ErrorMsg += ("\nGetFinek3() failed"); }
                if (!GetFineSineTheta()) { ErrorMsg += ("\nGetFineSineTheta() failed"); }
                if (!GetFineCosineTheta()) { ErrorMsg += ("\nGetFineCosineTheta() failed"); }
                if (!GetUseVref()) { ErrorMsg += ("\nGetUseVref() failed"); }
                if (!GetCorrect2ndHarmony()) { ErrorMsg += ("\nGetCorrect2ndHarmony() failed"); }
                if (!GetCorrect4thHarmony()) { ErrorMsg += ("\nGetCorrect4thHarmony() failed"); }

                // New in version 3.7!
                if (!GetUseSWQEP()) { ErrorMsg += ("\nGetUseSWQEP() failed"); }

                //New in version 3.7.6!
                if (!GetOversampling()) { ErrorMsg += ("\nGetOversampling() failed"); }
                if (!GetOversamplingDegree()) { ErrorMsg += ("\nGetOversamplingDegree() failed"); }
            }

            if (firmwareRevision >= 27 && firmwareRevision < 40)
            {
                try
                {
                    // new properties in version 3.7
                    GetCoreClock_and_SsiGap();
                }
                catch (Exception ex)
                {
                    ErrorMsg += "\nGetCoreClock_and_SsiGap() failed: " + ex.Message;
                }
            }

        }

        /// <summary>
        /// Reads the common property set in a fixed order. Getters that return false append
        /// "\n&lt;name&gt;() failed"; getters that throw are wrapped so their message is appended
        /// instead. One failure never stops the rest. Several reads are gated on firmwareVersion
        /// and firmwareRevision, so those must be read before this runs.
        /// </summary>
        private void Read_All_Properties(ref string ErrorMsg)
        {
            if (!GetCoarseSineOffset()) { ErrorMsg += ("\nGetCoarseSineOffset() failed"); }
            if (!GetCoarseCosineOffset()) { ErrorMsg += ("\nGetCoarseCosineOffset() failed"); }
            try { GetCoarseECR(); }
            catch (Exception ex) { ErrorMsg += "\nGetCoarseECR() failed: " + ex.Message; }

            if (!GetFineSineOffset()) { ErrorMsg += ("\nGetFineSineOffset() failed"); }
            if (!GetFineCosineOffset()) { ErrorMsg += ("\nGetFineCosineOffset() failed"); }
            try { GetFineECR(); }
            catch (Exception ex) { ErrorMsg += "\nGetFineECR() failed: " + ex.Message; }


            if (!GetLANLEBEX()) { ErrorMsg += ("\nGetLANLEBEX() failed"); }
            if (!GetUZP()) { ErrorMsg += ("\nGetUZP() failed"); }


            // Hysteresis is read on 3.8 or later, and on 3.7 except revisions 40 to 43. For
            // example, revision 41 skips it, while 39 and 44 read it.
            if (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8) ||
                (firmwareVersion == 3.7 && (firmwareRevision <= 39 || firmwareRevision >= 44)))
            {
                try
                {
                    GetHysteresis();
                }
                catch (Exception ex)
                {
                    ErrorMsg += "\nGetHysteresis() failed: " + ex.Message;
                }
            }

            try { GetResolution(); }
            catch (Exception ex) { ErrorMsg += "\nGetResolution() failed: " + ex.Message; }

            if (!GetSerialNumber()) { ErrorMsg += ("\nGetSerialNumber() failed"); }
            if (!GetIdentifier()) { ErrorMsg += ("\nGetIdentifier() failed"); }

            if (!GetReverseRotationStatus()) { ErrorMsg += ("\nGetReverseRotationStatus() failed"); }
            if (!GetBITMap()) { ErrorMsg += ("\nGetBITMap() failed"); }

            //==============
            if (!GetFHRL()) { ErrorMsg += ("\nGetFHRL() failed"); }
            if (!GetFLRL()) { ErrorMsg += ("\nGetFLRL() failed"); }
            if (!GetCHRL()) { ErrorMsg += ("\nGetCHRL() failed"); }
            if (!GetCLRL()) { ErrorMsg += ("\nGetCLRL() failed"); }
            if (!GetCFEL()) { ErrorMsg += ("\nGetCFEL() failed"); }
            if (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8))
            {
                try
                {
                    GetUUTrevision();
                }
                catch (Exception ex) { ErrorMsg += "\nGetUUTrevision() failed: " + ex.Message; }
            }
            if (!GetdF_minmax()) { ErrorMsg += ("\nGetdF_minmax() failed"); }

            if (!GetdF1F2()) { ErrorMsg += ("\nGetdF1F2() failed"); }

            // Readings after FW 3.8
            if (!GetNM_Trials()) { ErrorMsg += ("\nGetNM_Trials() failed"); }


            if (!GetMinZoneLimit()) { ErrorMsg += ("\nGetMinZoneLimit() failed"); }
            if (!GetMaxZoneLimit()) { ErrorMsg += ("\nFGetMaxZoneLimit() failed"); }


            // This is an exact match: only 3.9 reads the ADC bit count, so 3.8 and 4.0 do not.
            if (firmwareVersion == 3.9)
            {
                try
                {
                    Get__Number_of__ADC_bits();
                }
                catch (Exception ex) { ErrorMsg += "\nGet__Number_of__ADC_bits() failed: " + ex.Message; }
            }

            if (is__Amplitude_treshold__Supported())
            {
                try
                {
                    Get__Amplitude_Treshold();
                }
                catch (Exception ex)
                { ErrorMsg += "\nGet__Amplitude_Treshold() failed: " + ex.Message; }
            }

            //Medium: 
            if (!GetMediumSineOffset()) { ErrorMsg += ("\nGetMediumSineOffset() failed"); }
            if (!GetMediumCosineOffset()) { ErrorMsg += ("\nGetMediumCosineOffset() failed"); }
            if (!GetMAA()) { ErrorMsg += ("\nGetMAA() failed"); }

            try { GetMediumECR(); }
            catch (Exception ex) { ErrorMsg += "\nGetMediumECR() failed: " + ex.Message; }


            try
            {
                GetTriSpeedMode(false);
            }
            catch (Exception ex) { ErrorMsg += "\nGetTriSpeedMode() failed: " + ex.Message; }

            if (!GetBITMask()) { ErrorMsg += ("\nGetBITMask() failed"); }
            if (!GetMHRL()) { ErrorMsg += ("\nGetMHRL() failed"); }
            if (!GetMLRL()) { ErrorMsg += ("\nGetMLRL() failed"); }
            if (!GetSwitchDelta()) { ErrorMsg += ("\nGetSwitchDelta() failed"); }

            try { Get__Protocol(); }
            catch (Exception ex) { ErrorMsg += "\nGet__Protocol() failed: " + ex.Message; }

            if (_FW_3_8_5_Functionality__Supported)
            {
                try { Get__SpecialFlags(); }
                catch (Exception ex) { ErrorMsg += "\nGet__SpecialFlags() failed: " + ex.Message; }

                try { Get__DigitalPotentiometer_Values(); }
                catch (Exception ex) { ErrorMsg += "\nGet__DigitalPotentiometer_Values() failed: " + ex.Message; }
            }
            if (!GetRuntimeBITSticky()) { ErrorMsg += ("\nGetRuntimeBITSticky() failed"); }
            if (!GetAPMode()) { ErrorMsg += ("\nGetAPMode() failed"); }
            if (!GetAPModeShift()) { ErrorMsg += ("\nGetAPModeShift() failed"); }
            // VddLowLimit needs 3.8 or later, or 3.7 from revision 20 on.
            if (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8) ||
                (firmwareVersion == 3.7 && firmwareRevision >= 20))
            {
                try { GetVddLowLimit(); }
                catch (Exception ex) { ErrorMsg += "\nGetVddLowLimit() failed: " + ex.Message; }
            }
            if (!GetReduction()) { ErrorMsg += ("\nGetReduction() failed"); }

            // AqB enable needs 3.8 or later, or 3.7 from revision 27 on.
            if (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8) ||
                (firmwareVersion == 3.7 && firmwareRevision >= 27))
            {
                try { GetAqB_enable(); }
                catch (Exception ex) { ErrorMsg += "\nGetAqB_enable() failed: " + ex.Message; }
            }

            // The two catalog postfix reads happen only from 3.8 on.
            if (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8))
            {
                if (!Get__Catalog_Num_Postfix_1()) { ErrorMsg += "\nGet__Catalog_num_Postfix_1() failed"; }
                if (!Get__Catalog_Num_Postfix_2()) { ErrorMsg += "\nGet__Catalog_num_Postfix_2() failed"; }

            }

        }
        /// <summary>
        /// Re-reads the firmware version and revision, then the full property set, like the second
        /// half of Connect__RALROTRA but without the handshake. A failed version read does not stop
        /// the reads that follow. Here only QuadRaw_supported selects the QR reader, so firmware 6
        /// without that flag takes the property-by-property path. Read errors are collected in
        /// local strings.
        /// </summary>
        private Boolean SetAllProperties()
        {
            String ErrorMsg = null;

            if (!GetFirmwareVersion()) { ErrorMsg += ("\nGetFirmwareVersion() failed"); }
            if (!GetFirmwareRevision()) { ErrorMsg += ("\nGetFirmwareRevision() failed"); }

            //==========================
            //== BACKWARD compatiability issues
            Analyze__Backward_compatibility();

            if (QuadRaw_supported)
            {
                try
                {
                    QR__Read_All_Properties(false);
                }
                catch (Exception ex)
                {
                    ErrorMsg = ErrorMsg + "\nQuad Raw issue: " + ex.Message;
                }
            }
            else
            {
                string errMessages = null;
                if (firmwareVersion == 3.7)
                {
                    Read_37_Obsolete_Properties(ref errMessages);
                    if (!string.IsNullOrWhiteSpace(errMessages))
                    {
                        ErrorMsg += errMessages;
                    }
                }
                Read_All_Properties(ref errMessages);
                if (!string.IsNullOrWhiteSpace(errMessages))
                {
                    ErrorMsg += errMessages;
                }
            }
            BITMap__Update_class_members();

            BITMask__Update_class_members();

            if (_FW_3_8_5_Functionality__Supported)
            {
                SpecialFlags_1__Update_class_members();

                Potentiometer__Update_class_members();
            }

            return true;
        }
        #endregion

        #region [05. MR encoder: Send To & Read From: COM Port]

        /// <summary>
        /// Send a packet via the communications port and wait for a response to be received
        /// TransmitBuffer - The global shared transmit buffer
        /// SendQuantity - The number of bytes to send
        /// ReceiveBuffer - The shared global receive buffer
        /// ExpectedReadQuantity - The maximum number of bytes expected to receive
        /// ActualReadBytes - The actual number of bytes received
        /// ReadTimeout - The amount of time in mS to wait for a response
        /// Return: True if successfully sent and received, else false
        /// </summary>
        private Int32 SendWithResponse(int SendQuantity, int ExpectedReadQuantity, int SendTimeout, int ReceiveTimeout)
        {
            // The receive buffer and port buffers are cleared first so that earlier bytes are not
            // counted as part of this reply. Callers compare the returned count with the exact
            // frame length they expect.
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            return encoderBridge.SendWithResponse(this.TransmitBuffer, SendQuantity, this.ReceiveBuffer, SendTimeout, ReceiveTimeout, ExpectedReadQuantity);
        }

        /// <summary>
        /// A TimeoutException is reported as success and any other exception as false. The
        /// TimeoutException catch must stay before the general one.
        /// </summary>
        private Boolean SendWithoutResponse(int SendQuantity, int SendTimeout)
        {
            try
            {
                encoderBridge.SendWithOutResponse(this.TransmitBuffer, SendQuantity, SendTimeout);
                return true;
            }
            catch (System.TimeoutException)
            {
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        #endregion

        #region [06. Response]
        /// <summary>
        /// Validate the in-coming communications packet
        /// ActualReadBytes - The number of bytes to validate
        /// return True if the packet checksum and echo match, else false
        /// </summary>
        private Boolean ParseResponse(Int32 ActualReadBytes)
        {
            // Validates ReceiveBuffer against the request in TransmitBuffer. The first byte must
            // echo the request header, and the XOR of all bytes before the last must equal the
            // last byte. Example: for B0 01 00 01 02 03, the XOR is 0xB1, so a trailing B1 passes.
            Int32 cs = 0;

            // A zero count fails before any byte is read, so an empty reply never reaches the
            // checksum loop.
            if (ActualReadBytes == 0)
                return false;

            // Verify the command echo
            if (TransmitBuffer[0] != ReceiveBuffer[0])
            {
                if (ShouldTheDoISampleThisEncoderEverBeSet)
                    doISampleThisEncoder = false;
                return false;
            }

            for (int i = 0; i < ActualReadBytes - 1; i++)
            {
                cs ^= ReceiveBuffer[i];
            }

            // Verify the response checksum
            if (ReceiveBuffer[ActualReadBytes - 1] != (Byte)cs)
            {
                if (ShouldTheDoISampleThisEncoderEverBeSet)
                    doISampleThisEncoder = false;
                return false;
            }

            // On firmware 3.8 or later, a second byte of 0xEE marks an error reply with flags in
            // bytes 2 to 4 and a checksum in byte 5.
            if (_is_ErrorResponse_Contains_ErrorDescription == true)
            {
                if (0xEE == ReceiveBuffer[1])
                {
                    if (ReceiveBuffer[1] == 238)
                    {
                        if (ReceiveBuffer[5] !=
                            (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4]))
                        {
                            ResetError(false);
                            return false;
                        }

                        byte[] error_frame = new byte[6];

                        error_frame[0] = ReceiveBuffer[0];
                        error_frame[1] = ReceiveBuffer[1];
                        error_frame[2] = ReceiveBuffer[2];
                        error_frame[3] = ReceiveBuffer[3];
                        error_frame[4] = ReceiveBuffer[4];
                        error_frame[5] = ReceiveBuffer[5];

                        // Bytes 2 to 4 arrive most significant first. Reversing them and zeroing
                        // byte 5 lets ToUInt32 read bytes 2 to 5 as a little-endian value on a
                        // little-endian host. Example: B0 EE 00 10 00 becomes 00 10 00 00 at
                        // offsets 2 to 5, which gives 0x00001000.
                        Array.Reverse(error_frame, 2, 3);

                        error_frame[5] = 0;

                        errorFlags = BitConverter.ToUInt32(error_frame, 2);

                        errorFlags__Occured_FromBegin |= errorFlags;
                        errorFlags__Occured_LastTime |= errorFlags;

                        // The device error is reset after every decoded error frame, once the
                        // flags are stored.
                        ResetError(false);

                        //==============
                        var error_bit_masks = NCP_protocol.ErrorBitMask(firmwareVersion);
                        {
                            // The mask for the NM algorithm failure bit is looked up in the
                            // firmware's bit table. The reply is accepted only when that bit is
                            // the only flag set. With other flags, or without that bit, the method
                            // returns false.
                            if (error_bit_masks.ContainsValue(Constants.Error_bit__NM_algorithm_failure))
                            {
                                uint nm_algorithm_failure_mask = error_bit_masks.First(x => x.Value == Constants.Error_bit__NM_algorithm_failure).Key;

                                if ((nm_algorithm_failure_mask & errorFlags) == nm_algorithm_failure_mask)
                                {
                                    if (shouldIRaiseNotBITWarning)
                                        MessageBox.Show(@"Bit #14 was raised: NM Algorithm Error.", "Error!!!");

                                    if (nm_algorithm_failure_mask == errorFlags)
                                        return true;
                                }

                            }
                        }
                        //==============

                        return false;
                    }
                }
                else
                {
                    // A normal reply must start with 176 (0xB0) and echo the request property, and
                    // then the XOR is checked again. A property mismatch clears
                    // doISampleThisEncoder when that is enabled.
                    if (176 == ReceiveBuffer[0] && TransmitBuffer[1] == ReceiveBuffer[1])
                    {
                        uint xor_byte = 0;
                        for (int i = 0; i < ActualReadBytes - 1; i++)
                        {
                            xor_byte ^= ReceiveBuffer[i];
                        }
                        if ((byte)xor_byte != ReceiveBuffer[ActualReadBytes - 1])
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (ShouldTheDoISampleThisEncoderEverBeSet)
                            doISampleThisEncoder = false;
                        return false;
                    }

                }
            }
            else
            {
                // On older firmware, an 0xEE reply triggers a separate error read into errorFlags.
                // When bit 14 (mask 0x4000) is set, the error is reset and the method falls
                // through to true, whatever other bits are set. Otherwise it returns false.
                if (ReceiveBuffer[1] == 238)// getting 0xEE
                {
                    ReadErrorAndUpdateTheErrorFlagsProperty();
                    var nm_failure_bit = ((errorFlags >> 14) & 1);
                    if (nm_failure_bit == 1)
                    {
                        if (shouldIRaiseNotBITWarning)
                            MessageBox.Show(@"Bit #14 was raised: NM Algorithm Error.", "Error!!!");

                        ResetError(false);
                    }
                    else
                    {
                        if (shouldPopUpMessagesDuringReadShouldBeEnabled)
                        {
                            MessageBox.Show("NCP Error Response was received. Error ID #3496.", "Error!!!");
                        }

                        if (ShouldTheDoISampleThisEncoderEverBeSet)
                            doISampleThisEncoder = false;

                        return false;
                    }
                }
            }

            // Only accepted replies reach this point. The port buffers are emptied so the next
            // exchange starts clean.
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            return true;
        }
        #endregion

        #region [08. Read Actual Position Properties]
        /// <summary>
        /// Sends B0 01 with its checksum and expects exactly seven bytes: header, property, four
        /// position bytes (most significant first) and a checksum. Example: B0 01 00 01 02 03 B1
        /// yields 0x00010203 = 66051. A first position byte of 0x80 or more gives a negative
        /// result. On any failure the output stays -1 and false is returned, except a USB
        /// disconnect, which is passed on to the caller.
        /// </summary>
        public bool ReadAbsolutePosition(out Int32 AbsolutePosition)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            // -1 is the value the caller sees on every false return.
            AbsolutePosition = -1;
            TransmitBuffer[0] = 0xB0;  // Command
            TransmitBuffer[1] = 0x01;  // Property
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                Int32 timeout = 50;
                Int32 receiveTimeout = 60;
                Int32 recieved_bytes = SendWithResponse(3, 7, timeout, receiveTimeout);

                if (recieved_bytes == 7)
                {
                    if (ParseResponse(recieved_bytes))
                    {
                        if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^
                                                        ReceiveBuffer[2] ^ ReceiveBuffer[3] ^
                                                        ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                        {
                            byte lsB0 = ReceiveBuffer[5], msB0 = ReceiveBuffer[4];
                            byte lsB1 = ReceiveBuffer[3], msB1 = ReceiveBuffer[2];


                            AbsolutePosition = msB1 << 24 | lsB1 << 16 | msB0 << 8 | lsB0;
                            return true;
                        }
                    }
                }
            }
            catch (ObroLin.USBDisconnectedException ex)
            {
                throw ex;
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Uses the same exchange pattern with property 0x02 and a five-byte reply, whose bytes 2
        /// and 3 hold a signed 16-bit big-endian angle. The receive timeout is 150 ms, against 60
        /// ms for position.
        /// </summary>
        public bool ReadElectricAngle(out Int32 ElectricAngle)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();


            ElectricAngle = -1;
            TransmitBuffer[0] = 0xB0;  // Command
            TransmitBuffer[1] = 0x02;  // Property
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                Int32 bytes_received = SendWithResponse(3, 5, 50, 150);
                if (bytes_received == 5)
                {
                    if (ParseResponse(bytes_received))
                    {
                        if (ReceiveBuffer[4] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^
                                                        ReceiveBuffer[2] ^ ReceiveBuffer[3]))
                        {
                            // ToInt16 reads the two bytes in host order, and NetworkToHostOrder
                            // swaps them back into big-endian meaning. For example, bytes FF FE
                            // give -2 and 00 10 give 16.
                            ElectricAngle = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 2));
                            return true;
                        }
                    }
                }
            }
            catch (ObroLin.USBDisconnectedException ex)
            {
                throw ex;
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Property 0x03 returns seven bytes: sine in bytes 2 and 3 and cosine in bytes 4 and 5,
        /// each signed 16-bit big-endian. Both outputs stay -1 unless the whole frame is accepted.
        /// </summary>
        public bool ReadAnalogChannels(out Int32 Sine, out Int32 Cosine)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();


            Sine = -1;
            Cosine = -1;
            TransmitBuffer[0] = 0xB0;  // Command
            TransmitBuffer[1] = 0x03;  // Property
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                Int32 bytes_received = SendWithResponse(3, 7, 50, 150);

                if (bytes_received == 7)
                {
                    if (ParseResponse(bytes_received))
                    {
                        if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^
                                                        ReceiveBuffer[2] ^ ReceiveBuffer[3] ^
                                                        ReceiveBuffer[4] ^ ReceiveBuffer[5]))
                        {
                            Sine = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 2));
                            Cosine = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 4));
                            return true;
                        }
                    }
                }
            }
            catch (ObroLin.USBDisconnectedException ex)
            {
                throw ex;
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }
        #endregion
    }
}
