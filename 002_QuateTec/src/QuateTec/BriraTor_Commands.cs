/*
 * Sends single commands to a device through encoderBridge and decodes the short binary replies.
 * Most methods follow the same path: clear TransmitBuffer, ReceiveBuffer and the bridge's in/out
 * buffers, build a frame of header 0xb0, a command byte, any payload and a trailing checksum, call
 * SendWithResponse with send length, expected reply length and transmit/receive timeouts, then
 * check byte count, ParseResponse and the reply checksum before returning a value or updating
 * shared state such as currentMode or the error flag fields. The bool-returning commands turn
 * exceptions into false. The QR__ methods instead throw with a message, or report it through an
 * out string. Several commands are gated on firmwareVersion, firmwareRevision, aPMode or
 * triSpeedMode.
 */
using ObroLin;
using System;
using System.Windows.Forms;

namespace QuateTec
{
    public partial class BriraTor
    {
        /// <summary>
        /// Sends [0xb0, 0x04, 0xb4] and expects a 5-byte reply whose bytes 2-3 hold a big-endian
        /// signed 16-bit index. For example, reply bytes 0x01 0x2C at offsets 2-3 give Index = 300.
        /// </summary>
        public bool NMAlgorithm(out Int32 Index)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            // Index is set before the mode check, so every false return leaves it at -1.
            Index = -1;

            // In FineOnly mode nothing is sent, and the result is false.
            if (aPMode == APMode.FineOnly)
                return false;

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = 04;							// cmd
            // The checksum is the XOR of all preceding frame bytes, here 0xb0 ^ 0x04 = 0xb4; every
            // frame in this class ends this way.
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                // Arguments are bytes to send, bytes expected, transmit timeout and receive
                // timeout in ms. This command gets a long 1600 ms receive window.
                int bytesReceived = SendWithResponse(3, 5, 100, 1600);

                if (5 == bytesReceived && ParseResponse(bytesReceived))
                {
                    // The last reply byte must equal the XOR of the four bytes before it, or the
                    // index is not read.
                    if (ReceiveBuffer[4] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3]))
					{
                        // BitConverter reads the two bytes in host order, and NetworkToHostOrder
                        // swaps them so the big-endian value comes out on either host byte order.
                        Index = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 2));
						return true;
					}
                }
            }
            catch (Exception)
            {
                // Any exception, including a receive timeout, ends in false with Index still -1.
                return false;
            }

            return false;
        }
        /// <summary>
        /// Command 0x05 expects a 3-byte acknowledgement whose byte 2 is the XOR of bytes 0 and 1.
        /// </summary>
        public bool ChangeToCoarse()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            // FineOnly mode blocks the request before anything is sent.
            if (aPMode == APMode.FineOnly)
                return false;

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = 0x05;							// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 3, 100, 450);

                if (3 == bytesReceived && ParseResponse(bytesReceived))
                {
                    if (ReceiveBuffer[2] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1]))
					{
						// currentMode changes only after a checked acknowledgement, so a failed or
						// timed-out request keeps the previous mode string.
						currentMode = "Coarse";
						return true;
					}
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Same frame and reply shape as ChangeToCoarse but with command 0x06; it is also refused
        /// in FineOnly mode.
        /// </summary>
        public bool ChangeToFine()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            if (aPMode == APMode.FineOnly)
                return false;

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = 0x06;							// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 3, 100, 450);

                if (3 == bytesReceived && ParseResponse(bytesReceived))
                {
                    if (ReceiveBuffer[2] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1]))
					{
                        // Set only after the reply checksum matches.
                        currentMode = "Fine";
						return true;
					}
                }
            }
            catch (Exception)
            {
                return false;
            }
			return false;
        }
        /// <summary>
        /// Command 0x07 is sent only when triSpeedMode is on and aPMode is not FineOnly; otherwise
        /// false is returned without traffic.
        /// </summary>
        public bool ChangeToMedium()
        {
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            if (!triSpeedMode)
			{
				return false;
			}
			if (aPMode == APMode.FineOnly)
				return false;

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = 0x07;							// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 3, 100, 450);

                if (3 == bytesReceived && ParseResponse(bytesReceived))
                {
                    if (ReceiveBuffer[2] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1]))
					{
						// As with the other mode changes, currentMode moves only after a valid
						// 3-byte reply.
						currentMode = "Medium";
						return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <returns>'true' on functionality success, 'false' on any other case: programming fail or non-supported FW etc</returns>
        public bool SpecialSoftwareReset_Only_QQQQQ(out CommandStatus CommandStatus, out string StatusMessage, out uint ErrorFlags)
        {
			// All three out values get defaults first, so every early return leaves them defined.
			CommandStatus = CommandStatus.Undefined;
			ErrorFlags = 0;
			StatusMessage = null;
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

			int bytesReceived = 0;
			uint bytesToSend = 4;
			TransmitBuffer[0] = 0xb0;
			TransmitBuffer[1] = 9;
			// The payload byte is 0 when _FW_3_8_5_Functionality__Supported is true and 1
			// otherwise.
			TransmitBuffer[2] = _FW_3_8_5_Functionality__Supported ? (byte)0 : (byte)1;

            // Functions.Buffer_Checksum is computed over the first three bytes and stored in byte
            // 3, making a 4-byte frame.
            TransmitBuffer[bytesToSend - 1] = Functions.Buffer_Checksum(TransmitBuffer, bytesToSend - 1);

            uint bytesToReceive = 3;
            int txTimeout = 50;

            int rxTimeout = 90;

			try
			{
                // Unlike the other commands, this one calls the bridge directly with the class
                // buffers and short 50/90 ms timeouts.
                bytesReceived = encoderBridge.SendWithResponse(TransmitBuffer, (int)bytesToSend, ReceiveBuffer, txTimeout, rxTimeout, (int)bytesToReceive);
            }
            catch (USBDisconnectedException ex)
			{
                // A USB disconnect gets its own status so callers can tell it apart from other
                // exceptions; both keep the exception text.
                CommandStatus = CommandStatus.USBDisconnectedException;
                StatusMessage = ex.Message;
                return false;
            }
			catch (Exception ex)
			{
                CommandStatus = CommandStatus.Excepted;
                StatusMessage = ex.Message;
                return false;
            }
			finally
			{
                // The bridge buffers are discarded on every path, including after a normal reply,
                // before the reply is examined.
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();
            }

            // When the firmware major is 6, the exact reply b0 09 b9 (b9 = 0xb0 ^ 0x09) counts as
            // success right away. CommandStatus then stays Undefined.
            if (6 == (int)firmwareVersion && bytesReceived >= 3 &&
				ReceiveBuffer[0] == 0xb0 &&
				ReceiveBuffer[1] == 0x09 &&
				ReceiveBuffer[2] == 0xb9)
			{
				return true;	// Success
			}


			byte commandID__Expected = 9;

			// ParseResponse__RALROTRA sorts the reply against command id 9 and an expected length
			// of 3 into success, an EE error response, an over-long reply, or none of these.
			ParseResponse__RALROTRA(
				commandID__Expected,
				bytesToReceive,
				bytesReceived,

                out bool success,
                out bool EE_response,
                out ErrorFlags,
                out bool Receive_bytes_more_than_expected,
                out string Other_response_as_string
				);


			if (success)
			{
				CommandStatus = CommandStatus.Succeed;
				return true;	// Success
			}
			// An EE response still returns true. The error flags are put into StatusMessage so the
			// caller can show them.
			if (EE_response)
			{
				CommandStatus = CommandStatus.EE_response;
				StatusMessage = String.Format("error flags {0}", ErrorFlags);
				return true;	// Success - error flags may be displayed
			}
			if (Receive_bytes_more_than_expected)
			{
				// An over-long reply is a failure, with the raw reply text appended to the
				// message.
				CommandStatus = CommandStatus.InvalidResponse;
				StatusMessage = "Invalid response " + Other_response_as_string;
				return false;
			}

			// If no case matched, a debug message box is shown and false is returned with
			// CommandStatus still Undefined.
			MessageBox.Show("SpecialSoftwareReset_Only_QQQQQ()", "DEBUG TRAP");
			return false;
		}

        /// <summary>
        /// Sends a 4-byte GeneralCommand frame carrying the chosen option as payload.
        /// </summary>
        public bool ServiceMode(ServiceModeOptions Value)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = (byte)Commands.GeneralCommand;
            TransmitBuffer[2] = (byte)Value;
            // With three payload bytes, the checksum covers bytes 0-2 and sits in byte 3.
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);

			// Saving offsets and LANLEBEX to backup memory gets 4000 ms to respond; all other options
			// get 1000 ms.
			int Delay_ms = ServiceModeOptions.SaveOffsetsAndLANLEBEXToBackUpMemory == Value ? 4000 : 1000;

            // For the two BIT mask options the reply content is not parsed. A timeout counts as
            // success, any other exception fails, and a reply count other than 3 fails.
            if (ServiceModeOptions.BITErrorMaskDisable == Value || ServiceModeOptions.BITErrorMaskEnable == Value)
            {
                try
                {
					if (SendWithResponse(4, 3, 100, Delay_ms) != 3)
					{
						return false;
					}
				}
				catch (TimeoutException)
				{
					// a timeout is accepted here
				}
				catch (Exception)
				{
					return false;
				}
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();
				// bITErrorMaskEnabled mirrors the requested option: true for Enable, false for
				// Disable.
				bITErrorMaskEnabled = (Value == ServiceModeOptions.BITErrorMaskEnable);
				return true;
            }
            try
            {
                // Other options use a 500 ms transmit timeout and the option-dependent receive
                // delay.
                int bytesReceived = SendWithResponse(4, 3, 500, Delay_ms);
                if (!ParseResponse(bytesReceived))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            byte checksum = (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1]);
            // The reply is accepted when byte 2 equals the XOR of bytes 0 and 1.
            if (ReceiveBuffer[2] == checksum)
            {
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();
				// After a confirmed service option the cached properties are reloaded through
				// SetAllProperties.
				SetAllProperties();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends a 7-byte frame: header, command, the fixed bytes 25, 9 and 4, then the requested
        /// level and the checksum. A valid reply is 4 bytes that echo the level.
        /// </summary>
        public bool SetPermissionLevel(byte PermissionLevel, bool OnlySendRequest = false)
        {
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = (byte)Commands.SetPermissionLevel;							// cmd
            TransmitBuffer[2] = 25;
            TransmitBuffer[3] = 9;
            TransmitBuffer[4] = 4;
            TransmitBuffer[5] = PermissionLevel;
            TransmitBuffer[6] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2] ^ TransmitBuffer[3] ^ TransmitBuffer[4] ^ TransmitBuffer[5]);	// CS only

            int bytesReceived = 0;
            try
            {
                // Transmit timeout 500 ms, receive timeout 100 ms, expecting 4 bytes.
                bytesReceived = SendWithResponse(7, 4, 500, 100);
				// With OnlySendRequest, true is returned right after the send. A timeout during
				// that send also returns true through the catch below.
				if (OnlySendRequest)
					return true; // only the request is sent, the response is not parsed

                if (!ParseResponse(bytesReceived))
                {
                    // A parse failure clears doISampleThisEncoder but does not return; the echo
                    // check below still decides the result.
                    doISampleThisEncoder = false;
                }
            }
            catch (TimeoutException)		// in update we accept this since the reset will wipe this command out
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            // Success needs exactly 4 bytes, byte 2 equal to the requested level, and byte 3 equal
            // to the XOR of bytes 0-2.
            if (bytesReceived == 4 &&
                ReceiveBuffer[2] == PermissionLevel &&
                ReceiveBuffer[3] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2]))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Repeats the 7-byte request (command 19 with payload 88, 55, 37, 1) until the device
        /// answers or maxTimeToTry has passed. Each round flushes the bridge, waits 200 ms after
        /// the first attempt, and accepts up to 1024 reply bytes within 600 ms.
        /// </summary>
        public bool EnterNCPMode(TimeSpan maxTimeToTry)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            TransmitBuffer[0] = 0xb0;
            TransmitBuffer[1] = 19;
            TransmitBuffer[2] = 88;
            TransmitBuffer[3] = 55;
            TransmitBuffer[4] = 37;
            TransmitBuffer[5] = 1;
            TransmitBuffer[6] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2] ^ TransmitBuffer[3] ^ TransmitBuffer[4] ^ TransmitBuffer[5]);

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

            Int32 RequestCounter = -1;
            // The time limit is checked only at the top of each round, so the last attempt can run
            // past maxTimeToTry by up to one sleep plus one receive timeout.
            while (sw.Elapsed <= maxTimeToTry)
            {
                encoderBridge.DiscardInBuffer();
                encoderBridge.DiscardOutBuffer();
                RequestCounter++;
                if (RequestCounter > 0)
                {
                    // Works OK with no delay (except several first 'Send Failed', fine)
                    // But to reduce burden on communication channel, relax a little:
                    System.Threading.Thread.Sleep(200);
                }
                int bytesReceived = 0;
                try
                {
                    bytesReceived = SendWithResponse(7, 1024, 100, 600);
                }
                catch (TimeoutException)
                {
                    // Timeouts and replies shorter than 3 bytes lead to another round. Any other
                    // exception aborts with false.
                    continue;
                }
                catch
                {
                    return false;
                }
                if (bytesReceived == 0)
                {
                    continue;
                }
                if (bytesReceived < 3)
                {
                    continue;
                }

				// BitConverter.ToString gives uppercase hex pairs joined by dashes, so reply bytes
				// B0 13 A3 become "B0-13-A3" and can be matched by text anywhere in the reply.
				string ReceiveBufferString = BitConverter.ToString(ReceiveBuffer, 0, bytesReceived);

                // "B0-13-A3" is an acknowledgement of command 0x13, since 0xb0 ^ 0x13 = 0xa3. If
                // it appears anywhere, the method returns true.
                if (ReceiveBufferString.Contains("B0-13-A3"))
                {
                    // When the reply ends with the frame B0 EE 5E (0x5e = 0xb0 ^ 0xee), a cleanup
                    // sequence runs before returning. It sends permission level 3 without waiting
                    // for a reply, enables the BIT error mask, reads the errors, strips one flag
                    // bit, and resets errors with the alert suppressed.
                    if (ReceiveBufferString.EndsWith("B0-EE-5E"))
                    {
                        bool Supress_MessageBox_Alert = true;
                        SetPermissionLevel(3, true);	// To stop fast massages if any exist

                        System.Threading.Thread.Sleep(100 /*ms*/);
                        ServiceMode(ServiceModeOptions.BITErrorMaskEnable);		// To stop WRITE_PARAM in PowerUpTest
                        ReadErrorAndUpdateTheErrorFlagsProperty();
                        // ever occured error flag "RWW = 1 set in NCP-mode" should NOT be displayed
                        uint RWW_set_in_NCP_mode = 0x10;
                        if ((ErrorFlags__Occured_LastTime & RWW_set_in_NCP_mode) == RWW_set_in_NCP_mode)
                        {
                            // then should filter it out of all 3 error register
                            errorFlags &= (uint.MaxValue - RWW_set_in_NCP_mode);
                            errorFlags__Occured_FromBegin &= (uint.MaxValue - RWW_set_in_NCP_mode);
                            errorFlags__Occured_LastTime &= (uint.MaxValue - RWW_set_in_NCP_mode);
                        }
                        // ResetError runs after the filtering, with message box alerts suppressed.
                        ResetError(Supress_MessageBox_Alert);

						System.Threading.Thread.Sleep(100 /*ms*/);
                    }
					return true;    //  Yes, we have already changed mode
                }
                // Encoder may responce with 'Articulation Error' 
                if (bytesReceived >= 6)
                {
                    // checked makes integer overflow throw instead of wrapping. The XOR of bytes
                    // stays within 0-255, so the byte cast never throws here.
                    checked // according to https://www.dotnetperls.com/checked we need enable-disable checking like this
                    {
                        // The upper bound keeps i + 5 inside the received bytes. For example, 8
                        // received bytes give starting offsets 0, 1 and 2.
                        for (int i = 0; i <= bytesReceived - 6; i++)
						{
                            byte CS = (byte)(ReceiveBuffer[i] ^ ReceiveBuffer[i + 1] ^ ReceiveBuffer[i + 2] ^ ReceiveBuffer[i + 3] ^ ReceiveBuffer[i + 4]);
                            if (ReceiveBuffer[i] == 0xb0 &&                 // B0 Msg ID
                                ReceiveBuffer[i + 1] == 0xee &&             // EE Rsp ID
                                ReceiveBuffer[i + 5] == CS)                 // Expected CRC
                            {
                                Parse_ErrorResponse(
                                    ReceiveBuffer[i + 2], // ArtErrorFlag1
                                    ReceiveBuffer[i + 3], // ArtErrorFlag2
                                    ReceiveBuffer[i + 4]  // ArtWarFlags
                                    );
                                // This flag records that the error flags were taken from an EE
                                // response; the method then returns true, treating the mode change
                                // as done.
                                _is_ErrorResponse_Contains_ErrorDescription = true;
                                return true;    //  Yes, we have already changed mode
                            }
                        }
					}									
				}

            }
            // Reached only when maxTimeToTry runs out without an acknowledgement or an EE frame.
            return false;
        }
        public bool RestoreFactoryDefaults()
        {
            // Warning: power on reset will occur within 250ms from cmd response.
            // if preceding cmd was EEPROM write any ongoing eeprom write will be terminated.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            // Frame is [0xb0, 20, 0xa4], since 0xb0 ^ 0x14 = 0xa4.
            TransmitBuffer[0] = 0xb0;								// B0
            TransmitBuffer[1] = 20;								// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 3, 100, 400);
                // The ParseResponse failure is checked before the length, so a rejected reply
                // returns false without the checksum check.
                if (!ParseResponse(bytesReceived))
                {
                    return false;
                }
                if (3 == bytesReceived &&
                    ReceiveBuffer[2] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1]))
                {
					// The cached properties are reloaded only after a valid 3-byte
					// acknowledgement.
					SetAllProperties();
                    return true;
				}
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Command 0x1a returns 7 bytes: two big-endian unsigned 16-bit readings at offsets 2-3
        /// (Vref) and 4-5 (Vcc) and an XOR checksum in byte 6. Both outputs are raw counts and stay
        /// -1 on failure.
        /// </summary>
        public bool ReadVrefAndVcc(out double Vref, out double Vcc)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            Vref = -1;
            Vcc = -1;

            TransmitBuffer[0] = (byte)0xb0;							// B0
            TransmitBuffer[1] = 0x1a;							// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 7, 100, 200);
                if (!ParseResponse(bytesReceived))
                {
                    return false;
                }
                if (7 == bytesReceived && ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
				{
                    // Reversing the pair in place and reading with BitConverter turns big-endian
                    // into the value on a little-endian host. For example, 0x01 0xF4 becomes 500.
                    // ReceiveBuffer is left holding the swapped bytes.
                    Array.Reverse(ReceiveBuffer, 2, 2);
					Vref = (double)BitConverter.ToUInt16(ReceiveBuffer, 2);

                    Array.Reverse(ReceiveBuffer, 4, 2);
                    Vcc = (double)BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }

            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }
        /// <summary>
        /// Command 0x1c expects a 3-byte checksummed acknowledgement. A bad checksum or an
        /// exception shows a message box, but a ParseResponse failure returns false silently.
        /// </summary>
        public bool EnterBurningMode()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = 0x1c;
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 3, 100, 100);
                if (!ParseResponse(bytesReceived))
                {
                    return false;
                }
                if ((3 != bytesReceived) ||
                    (ReceiveBuffer[2] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1])))
                {
                    MessageBox.Show("Wrong responce checksum", "NCP: Set HW to update mode");
                    return false;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Reading request failed", "NCP: Set HW to update mode");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Command 0x1f expects a 3-byte acknowledgement. The non-3.7 path uses a 1000 ms receive
        /// timeout and shows a message box on every failure.
        /// </summary>
        public bool CleanEEPROM()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            string TestComment = "NCP: Clean EEPROM";
            TransmitBuffer[0] = (byte)0xb0;
            TransmitBuffer[1] = 0x1f;
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            // On firmware exactly 3.7 the command is sent twice, and the second send also runs if
            // the first throws; a failure of the first is ignored, only the second reply is
            // checked, and ParseResponse is not called on this path.
            if (FirmwareVersion == 3.7)
			{
				try
				{
					int bytesReceived = 0;
					try
					{
						// Both sends on the 3.7 path allow 10000 ms for the reply.
						bytesReceived = SendWithResponse(3, 3, 100, 10000);
					}
					catch (Exception)
					{
						// A failed first request is left to the second one.
					}
					finally
					{
						// Intentionally add another CleanEEPROM request 
						bytesReceived = SendWithResponse(3, 3, 100, 10000);
					}
                    if ((3 != bytesReceived) ||
						(ReceiveBuffer[2] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1])))
					{
						MessageBox.Show("Wrong responce checksum", TestComment);
						return false;
					}
				}
				catch (Exception)
				{
					// An exception from the second send, the one in finally, lands here and
					// returns false without a message box.
					return false;
				}
                return true;
			}



			try
            {
                // On this path ParseResponse is checked before the length and checksum.
                int bytesReceived = SendWithResponse(3, 3, 100, 1000);
                if (!ParseResponse(bytesReceived))
                {
                    MessageBox.Show("Reading request failed", TestComment);
                    return false;
                }
                if ((3 != bytesReceived) ||
                    (ReceiveBuffer[2] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1])))
                {
                    MessageBox.Show("Wrong responce checksum", TestComment);
                    return false;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Reading request failed", TestComment);
                return false;
            }




            return true;
        }
        /// <summary>
        /// Sends command 0x21 with a channel and an action. Each must be 0, 1 or 2, and the
        /// firmware must be above 3.7, or exactly 3.7 with revision 37 or higher.
        /// </summary>
        public bool Potentiometer_ChangeAnalogAmplitude(byte Channel, byte Action)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            // The input check runs after the bridge buffers are flushed, so even rejected calls
            // discard pending bridge data.
            if (!((Channel == 0 || Channel == 1 || Channel == 2) && 
					 (Action == 0 || Action == 1 || Action == 2)))
			{
                MessageBox.Show(String.Format("Illegal input parameters in function Potentiometer_ChangeAnalogAmplitude({0}, {1})",	// DEBUG TRAP
				Channel, Action));
                return false;
			}

			if (firmwareVersion < 3.7)
			{
                MessageBox.Show("Call Potentiometer_ChangeAnalogAmplitude() for pre- 3.7 FW", "DEBUG TRAP");   //	since v3.7 the first protocol versions, where FW_Version from EEPROM=255
                return false;
			}
			if (firmwareVersion == 3.7 &&
				firmwareRevision < 37)
			{
				MessageBox.Show(String.Format("Function Potentiometer_ChangeAnalogAmplitude() does not support in FW {0}.{1}",
					firmwareVersion, firmwareRevision));
				return false;
			}
			TransmitBuffer[0] = 0xb0;
			TransmitBuffer[1] = 0x21;
			TransmitBuffer[2] = Channel;
            TransmitBuffer[3] = Action;
			// Example: channel 1 and action 2 give the checksum 0xb0 ^ 0x21 ^ 0x01 ^ 0x02 = 0x92.
			TransmitBuffer[4] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2] ^ TransmitBuffer[3]);


            try
            {
                int bytesReceived = SendWithResponse(5, 3, 100, 100);
                if (!ParseResponse(bytesReceived))
                {
                    return false;
                }
				byte checksum = (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1]);

				// The reply must echo the request's header and command byte, and byte 2 must be
				// their XOR.
				if (ReceiveBuffer[0] != TransmitBuffer[0] || ReceiveBuffer[1] != TransmitBuffer[1]  ||ReceiveBuffer[2] != checksum)
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
		/// <summary>
		/// Command 0x22 returns 5 bytes with a big-endian signed 16-bit temperature at offsets 2-3.
		/// The reply checksum is not compared, and Themperature changes only on success.
		/// </summary>
		public bool ReadTemperature(ref double Themperature)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = (byte)0xb0;							// B0
            TransmitBuffer[1] = 0x22;							// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 5, 100, 50);
                if (!ParseResponse(bytesReceived))
                {
                    return false;
                }
                else if (5 != bytesReceived)
                {
                    return false;
                }
                // Workaround to convert ARM into x86.
                Array.Reverse(ReceiveBuffer, 2, 2);
                // After the in-place reversal, reply bytes 0xFF 0xF6 read as 0xFFF6, which is -10.
                Int16 temp = (BitConverter.ToInt16(ReceiveBuffer, 2)); // as of 8.1.0 temp is now signed. was before UInt16

                Themperature = (double)temp;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
		/// <summary>
		/// Decides from firmwareVersion, and for some versions firmwareRevision, whether the
		/// temperature command can be used. The major version is found by truncating to int.
		/// </summary>
		public bool is_ReadTemperature_Supported_InThisFWversion()
        {
			int fw = (int)firmwareVersion;
            switch (fw)
            {
                case 3:
                    return false;
                case 4:
                    // Versions are compared as exact double values, so a version such as 4.8
                    // matches none of these branches and reaches the throw below.
                    if (firmwareVersion == 4.0d || firmwareVersion == 4.1d)
                    {
                        return true;
                    }
                    if (firmwareVersion == 4.2d)
                    {
                        // For example, 4.3 with revision 6 gives true and revision 5 gives false.
                        return (firmwareRevision > 1);
                    }
                    if (firmwareVersion == 4.3d)
                    {
                        return (firmwareRevision > 5);
                    }
                    if (firmwareVersion == 4.4d)
                    {
                        return true;
                    }
                    if (firmwareVersion == 4.5d ||
                        firmwareVersion == 4.6d ||
                        firmwareVersion == 4.7d)
                    {
                        return true;
                    }
                    throw new Exception(String.Format("BriraTor: non-supported FW {0:N1}.{1} in the function is_ReadTemperature_Supported_InThisFWversion()", firmwareVersion, firmwareRevision));
                case 5:
                    return false;
                case 6:
                    // Exactly 6 needs revision 906 or higher; any 6.x above 6, such as 6.1, is
                    // accepted whatever the revision.
                    return (firmwareVersion == 6 && firmwareRevision >= 906) || firmwareVersion > 6;
                case 7:
                    return false;
                case 9:
                    return false;
                default:
                    // Majors not listed, for example 8, throw instead of returning false.
                    throw new Exception(String.Format("BriraTor: non-supported FW {0:N1}.{1} in the function is_ReadTemperature_Supported_InThisFWversion()", firmwareVersion, firmwareRevision));

            }
        }
        /// <summary>
        /// Returns null without traffic when firmwareVersion is 4 or more, or when
        /// _FW_3_8_5_Functionality__Supported is false. Otherwise it requests command 0x23 and
        /// builds an int from the 4 reply bytes at offsets 2-5.
        /// </summary>
        public int? Get__CPLD_version()
        {
            if (firmwareVersion >= 4)
			{
				return null;   // Since FW v3.0, we can simply read this parameter from EEPROM.
			}

            if(! _FW_3_8_5_Functionality__Supported)
            {
				return null;	//'this function is intended to check CPLD version in FW versions earlier than V03.08.05
			}

            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = (byte)0xb0;							// B0
            TransmitBuffer[1] = 0x23;							// cmd
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse(3, 7, 100, 50);
                if (!ParseResponse(bytesReceived))
                {
                    return null;
                }

                byte checksum = Buffer_Checksum(ReceiveBuffer, 6);
                // The reply must echo header and command, and byte 6 must match Buffer_Checksum
                // over bytes 0-5.
                if (ReceiveBuffer[6] != checksum ||
					ReceiveBuffer[0] != TransmitBuffer[0] ||
					ReceiveBuffer[1] != TransmitBuffer[1])
				{
                    return null;
                }

                byte byte3 = ReceiveBuffer[5];
                byte byte2 = ReceiveBuffer[4];
                byte byte1 = ReceiveBuffer[3];
                byte byte0 = ReceiveBuffer[2];

                // Byte 2 is most significant. For example, bytes 01 02 03 04 give 0x01020304, and
                // a byte 2 of 0x80 or more makes the result negative.
                int result = byte3 | (byte2 << 8) | (byte1 << 16) | (byte0 << 24);
                return result;
            }
			catch (Exception)
			{
                return null;
            }
        }
        /// <summary>
        /// Reads a 14-byte reply with two signed 16-bit values, a 32-bit AP value and three error
        /// flag bytes. Failure throws instead of returning false.
        /// </summary>
        public void QR__EEE_Read(out Int16 Sine, out Int16 Cosine, out UInt32 AP, out UInt32 Error_flags)
        {
            Sine = Cosine = 0;
            AP = Error_flags = 0;

            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();


            string errorMessage = null;
            bool failed = false;
            
            uint bytesToSend = 3;
            uint bytesToReceive = 14;


            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            TransmitBuffer[0] = 0xb0;
			TransmitBuffer[1] = (byte)Commands.QR__EEE_Read;
			TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);

            try
            {
                int bytesReceived = SendWithResponse((int)bytesToSend, (int)bytesToReceive, /*Transmit time out */ 500, /*Receive time out */ 400);


				// A ParseResponse failure sets failed without a message, so the exception thrown
				// below then has a null message.
				if (!ParseResponse(bytesReceived))
				{
                    failed = true;
				}
                else if (!Validate_Response(bytesToReceive))
				{
                    errorMessage = "QR__EEE_Read:\nWrong response.";
                    failed = true;
				}
                else
                {
                    // Byte 0: B0
                    // Byte 1: 27
                    // Bytes: 2-3, SINE
                    // Bytes: 4-5, COSINE
                    // Bytes: 6-9, AP
                    // Bytes: 10-12, error flags

                    Sine = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 2));
                    Cosine = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 4));
				
				    // AP is assembled most significant byte first. For example, 00 01 86 A0 gives
				    // 100000.
				    AP = ((uint)(ReceiveBuffer[6])) << 24;
				    AP |= ((uint)(ReceiveBuffer[7])) << 16;
                    AP |= ((uint)(ReceiveBuffer[8])) << 8;
                    AP |= ((uint)(ReceiveBuffer[9]));
				
				    // The flag bytes go to Parse_ErrorResponse, which handles them on the class
				    // side; the Error_flags out value is not assigned from them here.
				    Parse_ErrorResponse(
                           ReceiveBuffer[10], // ArtErrorFlag1
                           ReceiveBuffer[11], // ArtErrorFlag2
                           ReceiveBuffer[12]  // ArtWarFlags

					    );
                }

			}
			catch (Exception ex)
			{
                errorMessage = "QR__EEE_Read failed:\n" + ex.Message;
                failed = true;
            }

            if (failed)
            {
                // Every failure path, including a caught exception, ends in this throw, so callers
                // must catch.
                throw new Exception(errorMessage);
            }

        }
        /// <summary>
        /// BitConverter.GetBytes yields the value's bytes in host order; the private overload packs
        /// them into the frame.
        /// </summary>
        public void QR__Burn_Parameter(byte Parameter, UInt32 Value, bool UpdateRAM = false)
        {
            byte[] value_4_bytes_LSB_order = BitConverter.GetBytes(Value);
            QR__Burn_Parameter(Parameter, value_4_bytes_LSB_order, UpdateRAM);
        }
        /// <summary>
        /// Turns a value of bool, byte, UInt16, Int32 or UInt32 into BitConverter bytes, so the
        /// array length depends on the runtime type. Other types throw before anything is sent.
        /// </summary>
        public void QR__Burn_Parameter<T>(byte Parameter, T Value, bool UpdateRAM = false)
        {
            byte[] value_4_bytes_LSB_order;
            Type T_type = Value.GetType();
            if (Value.GetType().Equals(typeof(bool)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToBoolean(Value));
            }
            else if (Value.GetType().Equals(typeof(byte)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToByte(Value));
            }
            else if (Value.GetType().Equals(typeof(UInt16)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToUInt16(Value));
            }
            else if (Value.GetType().Equals(typeof(Int32)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToInt32(Value));
            }
            else if (Value.GetType().Equals(typeof(UInt32)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToUInt32(Value));
            }
            else
            {
                throw new Exception(String.Format("Burning of parameter 0x{0:X} failed: wrong type {1}", Parameter, T_type));
            }

            QR__Burn_Parameter(Parameter, value_4_bytes_LSB_order, UpdateRAM);
        }



        /// <summary>
        /// Builds a 9-byte burn frame: header, command 0x0a, parameter address, a 4-byte value most
        /// significant first, the fixed byte 0x01, then the checksum. It throws on any failure.
        /// </summary>
        private void QR__Burn_Parameter(byte Parameter, byte[] ValueBytes_From_BitConverter, bool UpdateRAM = false)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            string errorMessage = null;
            bool failed = false;
            uint bytesToSend = 9;
            uint bytesToReceive = 3;

            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            TransmitBuffer[0] = 0xb0;					// B0
            TransmitBuffer[1] = 0x0a;					// cmd
            TransmitBuffer[2] = Parameter;				// byte to burn

            Int32 Length_of_4_byte_value = ValueBytes_From_BitConverter.Length;

            // Bytes missing from shorter arrays stay 0. For example, UInt16 0x1234 ([34 12] on a
            // little-endian host) fills bytes 3-6 with 00 00 12 34.
            TransmitBuffer[3] = TransmitBuffer[4] = TransmitBuffer[5] = (byte)0;        // consider all extra bytes of uint32 equal to 0
            
            // Byte 0 of the array goes to frame byte 6 and later array bytes move toward byte 3.
            // This reverses BitConverter's little-endian order into big-endian on the wire.
            TransmitBuffer[6] = ValueBytes_From_BitConverter[0];
            if (Length_of_4_byte_value > 1) { TransmitBuffer[5] = ValueBytes_From_BitConverter[1]; }
            if (Length_of_4_byte_value > 2) { TransmitBuffer[4] = ValueBytes_From_BitConverter[2]; }
            if (Length_of_4_byte_value > 3) { TransmitBuffer[3] = ValueBytes_From_BitConverter[3]; }


            TransmitBuffer[7] = 0x01;   // Do burn, not just update RAM
            TransmitBuffer[bytesToSend - 1] = Buffer_Checksum(TransmitBuffer, bytesToSend - 1);

            try
            {
                int bytesReceived = SendWithResponse((int)bytesToSend, (int)bytesToReceive,   /*Transmit time out */ 100, /*Receive time out */ 200); // delay >2080 us
                if (!ParseResponse(bytesReceived))
                {
                    failed = true;
				}
                else if (!Validate_Response(bytesToReceive))
				{
                    errorMessage = String.Format("QR__Burn_Parameter(0x{0:X}):\nWrong response.", Parameter);
                    failed = true;
				}
                else
                {
				    // Since v8.0.0 update all properties, successful function execution
				    if (UpdateRAM)
				    {
					    // Reached only after a valid reply. UpdateRAM re-reads every property;
					    // byte 7 of the frame is 0x01 whatever UpdateRAM is.
					    QR__Read_All_Properties(Supress_Error_Alert: false);
				    }
                }

            }
			catch (Exception ex)
			{
                errorMessage = String.Format("QR__Burn_Parameter(0x{0:X}) failed:\n{1}", Parameter, ex.Message);
                failed = true;
            }

            if (failed)
            {
                throw new Exception(errorMessage);
            }



        }
        /// <summary>
        /// Finds the parameter address by name for the current firmwareVersion and reports problems
        /// through Error_msg instead of throwing. An unknown name returns with Error_msg still null
        /// and nothing sent.
        /// </summary>
        public void QR__Burn_Parameter<T>(string Parameter_name, T Value, out string Error_msg, bool UpdateRAM = false)
        {
            Error_msg = null;

            var Parameter_address_ = QR__ParametersProcessor.Get_Parameter_Address(firmwareVersion, Parameter_name);
            if (! Parameter_address_.HasValue)
			{
                return;
            }
            byte[] value_4_bytes_LSB_order;
            if (Value.GetType().Equals(typeof(bool)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToBoolean(Value));
            }
            else if (Value.GetType().Equals(typeof(byte)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToByte(Value));
            }
            else if (Value.GetType().Equals(typeof(UInt16)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToUInt16(Value));
            }
            else if (Value.GetType().Equals(typeof(Int32)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToInt32(Value));
            }
            else if (Value.GetType().Equals(typeof(UInt32)))
            {
                value_4_bytes_LSB_order = BitConverter.GetBytes(Convert.ToUInt32(Value));
            }
            else
            {
                Error_msg = "Burning of " + Parameter_name + " failed: wrong type";
                return;
            }

            try
            {
                // The address is cast to byte, and an exception from the burn is turned into
                // Error_msg.
                QR__Burn_Parameter((byte)Parameter_address_.Value, value_4_bytes_LSB_order, UpdateRAM);
            }
            catch (Exception ex)
            {
                Error_msg = "Burning of " + Parameter_name + " failed: " + ex.Message;
            }

        }
        /// <summary>
        /// Forwards to QR__Read_All_Properties with the same alert suppression flag.
        /// </summary>
        public void QR__ReadParametersToRAM(bool Supress_Error_Alert = false)
        {
            QR__Read_All_Properties(Supress_Error_Alert);
        }

    }
}
