/*
 * Reads configuration, identity and firmware-version parameters from the firmware over
 * encoderBridge and stores each one in a class field. Most reads send the 4-byte frame 176, 11,
 * parameter ID, XOR checksum, and accept only a 7-byte reply whose last byte is the XOR of the
 * first six; the value sits in bytes 2 to 5. Every exchange reuses the shared TransmitBuffer and
 * ReceiveBuffer, so each reply must be decoded before the next read overwrites it. The bool
 * readers report failures as false, while ReadParameterValue and the Get__ helpers built on it
 * throw. Several readers compare firmwareVersion and firmwareRevision, so GetFirmwareVersion and
 * GetFirmwareRevision must run first for those checks to mean anything.
 */
using System;
using System.Windows.Forms;
using ObroLin;

namespace QuateTec
{
	public partial class BriraTor
	{
		/// <summary>
		/// Reads CFEL into cFEL. Returns false on a parse failure, a wrong reply length, a checksum
		/// mismatch or any exception, and leaves cFEL unchanged in those cases. The readers that
		/// follow repeat this request and decode pattern.
		/// </summary>
		private bool GetCFEL()
		{
			// Both shared buffers and the port's pending bytes are cleared so that leftover bytes
			// from an earlier exchange cannot be read as this reply.
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			// Request frame: 176, the read code 11, the parameter ID, then the XOR of those three
			// bytes. For example, 176 ^ 11 gives 187 before the ID is folded in.
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.CFEL;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				// The 4 and 7 match the request length and the reply length checked below. Most
				// readers here use the timeouts 100 and 80.
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					// The last reply byte must equal the XOR of bytes 0 to 5, so a single flipped
					// bit in the reply makes them differ.
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						// Bytes 2 to 5 hold the value with the most significant byte first.
						// Reversing them lets BitConverter read it on a little-endian host, so 00
						// 00 01 2C becomes 300.
						Array.Reverse(ReceiveBuffer, 2, 4);
						cFEL = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				// A short reply and a corrupt reply both end here, and the caller cannot tell them
				// apart.
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the 32-bit value is stored in dF_minmax.
		/// </summary>
		private bool GetdF_minmax()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.dF_minmax;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						dF_minmax = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the value goes to dF1F2.
		/// </summary>
		private bool GetdF1F2()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.dF1F2;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						dF1F2 = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the value goes to switchDelta.
		/// </summary>
		private bool GetSwitchDelta()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.SwitchDelta;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						switchDelta = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the raw count goes to minZoneLimit_cnt with no scaling.
		/// </summary>
		private bool GetMinZoneLimit()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.MinZoneLimit;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						minZoneLimit_cnt = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the raw count goes to maxZoneLimit_cnt with no scaling.
		/// </summary>
		private bool GetMaxZoneLimit()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.MaxZoneLimit;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						maxZoneLimit_cnt = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the value goes to nM_Trials.
		/// </summary>
		private bool GetNM_Trials()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.NM_Trials;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						nM_Trials = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads the mode as a 16-bit value instead of the full 32 bits.
		/// </summary>
		private bool GetAPMode()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.APMode;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						// Only bytes 4 and 5, the low half of the big-endian word, are used; bytes
						// 2 and 3 are ignored. The cast to APMode does not check that the number
						// is a defined member.
						Array.Reverse(ReceiveBuffer, 4, 2);
						aPMode = (APMode)BitConverter.ToUInt16(ReceiveBuffer, 4);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetAPMode, but the value is decoded as a signed number.
		/// </summary>
		private bool GetAPModeShift()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.APModeShift;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						// Read as a signed 16-bit value, so FF FE in bytes 4 and 5 gives -2.
						Array.Reverse(ReceiveBuffer, 4, 2);
						aPModeShift = BitConverter.ToInt16(ReceiveBuffer, 4);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Turns the 32-bit value into the reverseRotationEnabled flag.
		/// </summary>
		private bool GetReverseRotationStatus()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.ReverseRotation;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						// Only exactly 1 enables reverse rotation. A value of 0, 2 or anything
						// else stores false, and the method still returns true.
						if (BitConverter.ToUInt32(ReceiveBuffer, 2) == 1)
						{
							reverseRotationEnabled = true;
						}
						else
						{
							reverseRotationEnabled = false;
						}
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL, but the receive timeout is 500 instead of 80.
		/// </summary>
		private bool GetUZP()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.UZP;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 500);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						UZP = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Sends the read request and validates the reply. The raw 7 bytes stay in ReceiveBuffer
		/// for the caller to decode, and the method returns true only when the length and checksum
		/// are correct.
		/// </summary>
		private bool ReadParameterValue_To_ReceiveBuffer(byte ParameterID)
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = ParameterID;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int sendTimeout = 100;
				int receiveTimeout = 80;
				// The cast truncates, so any version from 6.0 up to but not including 7 takes the
				// _FW_6 timeouts.
				if ((int)firmwareVersion == 6)
				{
					sendTimeout = _FW_6_Send_timeout;
					receiveTimeout = _FW_6_Receive_timeout;
				}
				int bytesReceived = SendWithResponse(4, 7, sendTimeout, receiveTimeout);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						return true;
					}
				}
				// The message box appears only for a wrong length or a bad checksum. A parse
				// failure or an exception returns false without a message.
				MessageBox.Show($"Failed to read value of parameter 0x{ParameterID:X} from the FW", "BriraTor DEBUG");
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Decodes bytes 4 and 5 big-endian, so 01 F4 gives 500. ParameterValue is left untouched
		/// when the read fails.
		/// </summary>
		private bool ReadParameterValue_UINT16(byte ParameterID, ref ushort ParameterValue)
		{
			if (!ReadParameterValue_To_ReceiveBuffer(ParameterID))
			{
				return false;
			}
			Array.Reverse(ReceiveBuffer, 4, 2);
			ParameterValue = BitConverter.ToUInt16(ReceiveBuffer, 4);
			return true;
		}

		/// <summary>
		/// Throwing counterpart of ReadParameterValue_To_ReceiveBuffer: every failure raises an
		/// exception instead of returning false. Because of this, the Get__ helpers below pass any
		/// failed read on to their callers.
		/// </summary>
		public void ReadParameterValue(byte ParameterID, ref int ParameterValue)
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = ParameterID;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			int bytesReceived;
			try
			{
				int sendTimeout = 100;
				int receiveTimeout = 80;
				if ((int)firmwareVersion == 6)
				{
					sendTimeout = _FW_6_Send_timeout;
					receiveTimeout = _FW_6_Receive_timeout;
				}
				bytesReceived = SendWithResponse(4, 7, sendTimeout, receiveTimeout);
				if (!ParseResponse(bytesReceived))
				{
					// This exception is caught by the catch below and wrapped again. Callers
					// therefore see the outer message, with this exception as its inner exception.
					throw new Exception($"Parsing Error for SendWithResponse() of parameter 0x{ParameterID:X} from the FW");
				}
			}
			catch (Exception ex)
			{
				throw new Exception($"SendWithResponse() of parameter 0x{ParameterID:X} from the FW", ex);
			}
			// This check sits outside the try, so its exception reaches the caller unwrapped.
			if (bytesReceived != 7 || ReceiveBuffer[6] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
			{
				throw new Exception($"Bad checksum in the read response for value of parameter 0x{ParameterID:X} from the FW");
			}
			byte byte3 = ReceiveBuffer[5];
			byte byte2 = ReceiveBuffer[4];
			byte byte1 = ReceiveBuffer[3];
			// The shifts build the value big-endian on any host byte order. 00 00 01 2C gives 300,
			// and FF FF FF FF gives -1 because the top byte lands in the sign bit.
			ParameterValue = (ReceiveBuffer[2] << 24) | (byte1 << 16) | (byte2 << 8) | byte3;
		}

		/// <summary>
		/// Returns the four value bytes least significant first, so reply bytes 00 00 01 2C give
		/// Answer {2C, 01, 00, 00}. Answer is null on every false return.
		/// </summary>
		public bool ReadParameter(Parameter Parameter, out byte[] Answer)
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			Answer = null;
			// DERIVATIVE_ANGLE is refused before any request is sent, but the buffers and the port
			// have already been cleared by then.
			if (Parameter.DERIVATIVE_ANGLE == Parameter)
			{
				return false;
			}
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Answer = new byte[4];
						Answer[0] = ReceiveBuffer[5];
						Answer[1] = ReceiveBuffer[4];
						Answer[2] = ReceiveBuffer[3];
						Answer[3] = ReceiveBuffer[2];
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}
		/// <summary>
		/// Without protocol-parameter support the protocol is 0 and no query is sent. Otherwise the
		/// raw value is stored, and a value outside 0 to 1 then throws.
		/// </summary>
		private void Get__Protocol()
		{
			if (!_Protocol_parameter__Supported)
			{
				_protocol = 0;
				return;
			}
			byte parameterID = (byte)Parameter.Protocol;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			_protocol = ParameterValue;
			if (ParameterValue < 0 || ParameterValue > 1)
			{
				throw new Exception(string.Format("Illegal \"BiSS_Header\" value 0x{0:X}. May be only 0 or 1.", ParameterValue));
			}
		}

		/// <summary>
		/// Throws before any request when _FW_3_8_5_Functionality__Supported is false. It has to
		/// run before SpecialFlags_1__Update_class_members, which only reads the stored word.
		/// </summary>
		private void Get__SpecialFlags()
		{
			if (!_FW_3_8_5_Functionality__Supported)
			{
				throw new Exception("New 3.8.5 function was called for old FW");
			}
			byte parameterID = (byte)Parameter.SpecialflagsForValera;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			_specialFlagsForOblenix = ParameterValue;
		}

		/// <summary>
		/// Each boolean mirrors one bit of the stored word, bits 0 to 9; higher bits are ignored.
		/// For example, 0x250 sets bits 4, 6 and 9 and clears the rest.
		/// </summary>
		private void SpecialFlags_1__Update_class_members()
		{
			_specialFlags_bit_00__DigitalPotentiomer_Supported_OLD = (_specialFlagsForOblenix & 1) == 1;
			_specialFlags_bit_01__DigitalPotentiomer_Inversed = (_specialFlagsForOblenix & 2) == 2;
			_specialFlags_bit_02__LUT_was_corrected = (_specialFlagsForOblenix & 4) == 4;
			_specialFlags_bit_03__OPR_was_clean = (_specialFlagsForOblenix & 8) == 8;
			_specialFlags_bit_04__DigitalPotentiomer_Supported_NEW = (_specialFlagsForOblenix & 0x10) == 16;
			_specialFlags_bit_05__DigitalPotentiomer_Hide = (_specialFlagsForOblenix & 0x20) == 32;
			_specialFlags_bit_06__AdditionalResolutionBit_0 = (_specialFlagsForOblenix & 0x40) == 64;
			_specialFlags_bit_07__AdditionalResolutionBit_1 = (_specialFlagsForOblenix & 0x80) == 128;
			_specialFlags_bit_08__AdditionalResolutionBit_2 = (_specialFlagsForOblenix & 0x100) == 256;
			SpecialFlags_bit_09__OPR_correction = (_specialFlagsForOblenix & 0x200) == 512;
		}

		/// <summary>
		/// Stores the packed word for Potentiometer__Update_class_members to unpack. Like
		/// Get__SpecialFlags, it throws on firmware without the 3.8.5 support flag.
		/// </summary>
		private void Get__DigitalPotentiometer_Values()
		{
			if (!_FW_3_8_5_Functionality__Supported)
			{
				throw new Exception("New 3.8.5 function was called for old FW");
			}
			byte parameterID = (byte)Parameter.PotentiometerValues;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			_potentiometerValues = ParameterValue;
		}

		/// <summary>
		/// Splits the word into three bytes, so 0x00123456 gives coarse 0x12, medium 0x34 and fine
		/// 0x56. The masks keep each result within 0 to 255, so the checked casts cannot overflow;
		/// bits 24 to 31 are ignored.
		/// </summary>
		private void Potentiometer__Update_class_members()
		{
			checked
			{
				_potentiometer__Fine_value = (byte)(_potentiometerValues & 0xFF);
				_potentiometer__Medium_value = (byte)((_potentiometerValues & 0xFF00) >> 8);
				_potentiometer__Coarse_value = (byte)((_potentiometerValues & 0xFF0000) >> 16);
			}
		}

		/// <summary>
		/// Throws for versions below 3.9 before anything is sent. The message prints the version
		/// with one decimal place.
		/// </summary>
		private void Get__Number_of__ADC_bits()
		{
			if (firmwareVersion < 3.9)
			{
				throw new Exception($"New FW 3.9 function was called for FW {firmwareVersion:N1}.{firmwareRevision}");
			}
			byte parameterID = (byte)Parameter.ADC_bits;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			_ADC_bits = ParameterValue;
		}

		/// <summary>
		/// The support check comes from is__Amplitude_treshold__Supported and runs before the read.
		/// </summary>
		private void Get__Amplitude_Treshold()
		{
			if (!is__Amplitude_treshold__Supported())
			{
				throw new Exception($"Amplitude treshold does not supported by FW {firmwareVersion}.{firmwareRevision}");
			}
			byte parameterID = (byte)Parameter.AmplitudeTreshold;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			_amplitude_treshold = ParameterValue;
		}

		/// <summary>
		/// Only 3.7 firmware below revision 20 is rejected; every other version is read.
		/// </summary>
		private void GetVddLowLimit()
		{
			if (3.7 == firmwareVersion && firmwareRevision < 20u)
			{
				throw new Exception($"Error: GetVddLowLimit() called for FW {firmwareVersion}.{firmwareRevision}");
			}
			byte parameterID = (byte)Parameter.VddLowLimit;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			// FF FF FF FF decodes to -1. In that case vddLowLimit is reset to 0 before the
			// exception is thrown.
			if (-1 == ParameterValue)
			{
				vddLowLimit = 0u;
				throw new Exception($"Read illegal value 0x{ParameterValue:X} for parameter 0x{parameterID:X}. vddLowLimit was set to {vddLowLimit}");
			}
			// Any other negative value makes the checked cast throw OverflowException, which
			// leaves vddLowLimit unchanged.
			checked
			{
				vddLowLimit = (uint)ParameterValue;
			}
		}

		/// <summary>
		/// Only 3.7 firmware below revision 27 is rejected.
		/// </summary>
		private void GetAqB_enable()
		{
			if (3.7 == firmwareVersion && firmwareRevision < 27u)
			{
				throw new Exception($"Function GetAqB_enable() called for FW {firmwareVersion}.{firmwareRevision}");
			}
			byte parameterID = (byte)Parameter.AqB_enabled;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			// 0 maps to false and 1 maps to true. Any other value forces false and then throws.
			if (ParameterValue == 0)
			{
				aqB_enabled = false;
				return;
			}
			if (1 == ParameterValue)
			{
				aqB_enabled = true;
				return;
			}
			aqB_enabled = false;
			throw new Exception($"Read illegal value 0x{ParameterValue:X} for parameter 0x{parameterID:X}. AqB_enabled set to {aqB_enabled}");
		}

		/// <summary>
		/// Stores the raw value with no range check. A failed read throws from ReadParameterValue
		/// and leaves uUTrevision unchanged.
		/// </summary>
		private void GetUUTrevision()
		{
			byte parameterID = (byte)Parameter.UUTrevision;
			int ParameterValue = 0;
			ReadParameterValue(parameterID, ref ParameterValue);
			uUTrevision = ParameterValue;
		}

		/// <summary>
		/// Derives the parameters revision for 3.7 firmware from identifier, cFEL and
		/// switchingTest, so those must already be set. Unmatched cases return null.
		/// </summary>
		private string UUTRevision__Get__3_7_C__ParametersRevision()
		{
			if (3.7 != firmwareVersion)
			{
				MessageBox.Show("ERROR:\nBriraTor.UUTRevision__3_7_C__ParametersVersion() is called for non 3.7 FW", "DEBUG TRAP");
				return null;
			}
			// For identifier 10905, cFEL 50 gives "1.0" and 90 gives "2.0". Any other cFEL shows a
			// warning and returns null.
			if (identifier == 10905)
			{
				if (50 == cFEL)
				{
					return "1.0";
				}
				if (90 == cFEL)
				{
					return "2.0";
				}
				MessageBox.Show("WARNING:\nCFEL is " + cFEL, "BriraTor.UUTRevision__3_7_C__ParametersVersion");
				return null;
			}
			// Identifiers 10014 and 10049 skip this block and reach the switchingTest choice
			// below. 10062 always gives "1.02", and any other identifier gives null.
			if (10014 != identifier && 10049 != identifier)
			{
				if (10062 == identifier)
				{
					return "1.02";
				}
				return null;
			}
			// For 10014 or 10049, the result is "1.02" without the switching test and "1.01" with
			// it.
			if (!switchingTest)
			{
				return "1.02";
			}
			return "1.01";
		}

		/// <summary>
		/// Uses the 3.7 table, or for 3.8 and later the low byte of UUTrevision as decimal text;
		/// for example, 0x0105 gives "5". Any other version gives null.
		/// </summary>
		public string UUTRevision__Get__C__ParametersRevision()
		{
			// Exact double comparison works here because 370 / 100.0 and 3700 / 1000.0 both round
			// to the same double as the literal 3.7.
			if (3.7 == firmwareVersion)
			{
				return UUTRevision__Get__3_7_C__ParametersRevision();
			}
			if (Functions.FW_A__More_Or_Equal__FW_B(firmwareVersion, 3.8))
			{
				return (UUTrevision & 0xFF).ToString();
			}
			return null;
		}

		/// <summary>
		/// Uses a 3-byte frame, the ReadVersion command with no parameter ID, and shorter timeouts
		/// than the parameter readers.
		/// </summary>
		private bool GetFirmwareVersion()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = (byte)Commands.ReadVersion;
			// The checksum covers only the two header bytes.
			TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]);
			int bytesReceived = 0;
			try
			{
				bytesReceived = SendWithResponse(3, 7, 40, 50);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
			if (bytesReceived != 7)
			{
				return false;
			}
			if (ReceiveBuffer[6] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
			{
				return false;
			}
			Array.Reverse(ReceiveBuffer, 2, 4);
			firmwareVersion = BitConverter.ToUInt32(ReceiveBuffer, 2);
			// Raw numbers up to 999 carry two decimals and 1000 to 9999 carry three, so 385
			// becomes 3.85 and 3805 becomes 3.805.
			if (firmwareVersion <= 999.0)
			{
				firmwareVersion /= 100.0;
			}
			else
			{
				// Above 9999 the method returns false, but firmwareVersion already holds the raw
				// number at that point.
				if (!(firmwareVersion <= 9999.0))
				{
					return false;
				}
				firmwareVersion /= 1000.0;
			}
			return true;
		}

		/// <summary>
		/// Unlike the other readers, this one also checks that the reply echoes 176 and 11 in its
		/// first two bytes.
		/// </summary>
		private bool GetFirmwareRevision()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.FWRevision;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			int bytesReceived = 0;
			try
			{
				bytesReceived = SendWithResponse(4, 7, 40, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
			if (bytesReceived != 7)
			{
				return false;
			}
			if (ReceiveBuffer[6] != (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
			{
				return false;
			}
			checked
			{
				if (ReceiveBuffer[0] != 176)
				{
					return false;
				}
				if (ReceiveBuffer[1] != 11)
				{
					return false;
				}
				Array.Reverse(ReceiveBuffer, 2, 4);
				firmwareRevision = BitConverter.ToUInt32(ReceiveBuffer, 2);
			}
			return true;
		}

		/// <summary>
		/// Uses the short 40 and 50 timeouts, as GetFirmwareVersion does.
		/// </summary>
		private bool GetSerialNumber()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.SerialNumber;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			int bytesReceived = 0;
			try
			{
				bytesReceived = SendWithResponse(4, 7, 40, 50);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
			if (bytesReceived == 7)
			{
				if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
				{
					checked
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						// The number becomes a string padded to at least nine digits, so 12345
						// gives "000012345".
						serialNumber = BitConverter.ToUInt32(ReceiveBuffer, 2).ToString("000000000");
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reduces the reply to the runtimeBITSticky flag.
		/// </summary>
		private bool GetRuntimeBITSticky()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.RunTimeBITSticky;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			int bytesReceived = 0;
			try
			{
				bytesReceived = SendWithResponse(4, 7, 40, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
			if (bytesReceived == 7)
			{
				if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
				{
					Array.Reverse(ReceiveBuffer, 2, 4);
					// After the reversal, positions 2 and 3 hold original bytes 5 and 4. On a
					// little-endian host the 16-bit read therefore covers the low half of the
					// value, bit 0 is its least significant bit, and all other bits are ignored.
					if ((BitConverter.ToInt16(ReceiveBuffer, 2) & 1) == 1)
					{
						runtimeBITSticky = true;
					}
					else
					{
						runtimeBITSticky = false;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same exchange as GetCFEL; the value goes to identifier.
		/// </summary>
		private bool GetIdentifier()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.Identifier;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						// The round trip through decimal text returns the same number.
						identifier = Convert.ToUInt32(BitConverter.ToUInt32(ReceiveBuffer, 2).ToString());
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same exchange as GetCFEL; the value goes to catalog_Num_Postfix__1.
		/// </summary>
		private bool Get__Catalog_Num_Postfix_1()
		{
			Clear_TransmitBuffer();
			Clear_ReceiveBuffer();
			encoderBridge.DiscardInBuffer();
			encoderBridge.DiscardOutBuffer();
			TransmitBuffer[0] = 176;
			TransmitBuffer[1] = 11;
			TransmitBuffer[2] = (byte)Parameter.Catalog_Num_Postfix__1;
			TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]);
			try
			{
				int bytesReceived = SendWithResponse(4, 7, 100, 80);
				if (!ParseResponse(bytesReceived))
				{
					return false;
				}
				if (bytesReceived == 7)
				{
					if (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5]))
					{
						Array.Reverse(ReceiveBuffer, 2, 4);
						catalog_Num_Postfix__1 = BitConverter.ToUInt32(ReceiveBuffer, 2);
						return true;
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
