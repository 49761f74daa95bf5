/*
 * Reads the encoder's stored settings over encoderBridge, one value per request, and caches each
 * one in a field of BriraTor. A typical getter clears the shared TransmitBuffer and ReceiveBuffer,
 * discards anything pending in the bridge, and builds a short frame: header 0xb0, a function byte,
 * usually a parameter id, and an XOR checksum. It then hands the frame to SendWithResponse and
 * checks the answer with ParseResponse. A reply is accepted only when it is seven bytes long and
 * its last byte equals the XOR of the first six; the value is then taken from bytes 2 to 5, most
 * significant byte first, and stored. A failed check or a caught exception returns false and
 * leaves the field as it was; the exception is GetCoreClock_and_SsiGap, which goes through
 * ReadParameterValue and may throw. Every getter reuses the same two buffers, so calls have to run
 * one after another.
 */
namespace QuateTec
{
    using ObroLin;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net;
    using System.Windows.Forms;

    public partial class BriraTor
    {
        // Temporary Methods
        public bool ReadAnalogChannelsTag(out Int32 SineTag, out Int32 CosineTag)
        {
            // Function 0x15 carries no parameter id, unlike the 0x0b reads below, so this request
            // is three bytes long. The buffers and the bridge are reset before the firmware check,
            // so even a call that is turned away leaves them empty.
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            // The out values get -1 before any exit. A caller that receives false, whether from
            // the firmware gate, a bad reply or an exception, therefore always sees -1 for both.
            SineTag = -1;
            CosineTag = -1;

            // Only firmware from 3.23 up to but not including 3.40 is asked. For example, 3.22 and
            // 3.40 both return false at once and nothing is sent.
            if ((firmwareVersion < 3.23) || (firmwareVersion >= 3.40))
                return false;

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x15;//[function]
            // The checksum is the XOR of header and function, 0xb0 ^ 0x15 = 0xa5.
            TransmitBuffer[2] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1]); //[checksum8]

            try
            {
                // Three bytes are sent and a seven-byte reply is expected. Every getter in this
                // file passes the same last two arguments, 100 and 80.
                var responseLength = SendWithResponse(3, 7, 100, 80);
                // ParseResponse judges the received length first, and a false result from it is
                // returned unchanged. The length and checksum test below is made in addition to
                // it.
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    // Bytes 2-3 hold the sine tag, most significant first. NetworkToHostOrder puts
                    // the short read by BitConverter into host order on either byte order, so 0xFF
                    // 0x9C gives -100, which is then widened to Int32.
                    SineTag = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 2));
                    // Bytes 4-5 hold the cosine tag in the same layout; 0x00 0x64 gives 100.
                    CosineTag = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(ReceiveBuffer, 4));
                    return true;
                }
                // A reply of the wrong length, or one whose byte 6 is not the XOR of bytes 0 to 5,
                // ends here with both out values still -1.
                return false;
            }
            catch (Exception)
            {
                // Any exception from sending or parsing is swallowed and reported only as false.
                return false;
            }

        }

        // inner methods that perform a single variable operation
        private bool GetResolutionMode()
        {
            //
            bool response;
            // Parameter reads all use function 0x0b followed by one parameter id. This makes a
            // four-byte request whose checksum covers the first three bytes.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();
            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.Mode; // Resolution mode
            // Since 0xb0 ^ 0x0b = 0xbb, the checksum of any parameter read is 0xbb XORed with the
            // id.
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                // Four bytes go out here, one more than in ReadAnalogChannelsTag, because of the
                // parameter id; the reply is still seven bytes.
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                // A reply passes when byte 6 equals bytes 0 to 5 XORed together. For example, if
                // bytes 0 to 5 are 01 02 00 00 00 05, byte 6 must be 0x06, so the XOR of all seven
                // bytes is zero.
                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    //                 
                    switch (ReceiveBuffer[5])
                    {
                        // Only the last payload byte decides the mode, and bytes 2 to 4 are not
                        // looked at. A payload of 00 00 00 01 sets mode 1 and "Decimal", and so
                        // does 7F 00 00 01.
                        case 0:
                            // Here mode and resolutionMode are always written as a pair, so after
                            // a successful read the number and the text agree.
                            mode = 0;
                            resolutionMode = "Binary";
                            return true;
                        case 1:
                            mode = 1;
                            resolutionMode = "Decimal";
                            return true;
                        // Any other value in byte 5, such as 02, counts as a failed read, and both
                        // fields keep whatever they held before.
                        default:
                            return false;
                    }

                }
                // This is reached when ParseResponse accepted the reply but its length or checksum
                // did not match.
                return false;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Reads a full 32-bit unsigned value from all four payload bytes.
        /// </summary>
        private bool GetAZP()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt32_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            // Discarding both directions of the bridge means bytes left over from an earlier
            // exchange are not taken as part of this reply.
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.AZP;
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    /*
                     * reverse iniddices 2 to 5
                    **/
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // Array.Reverse has flipped bytes 2 to 5 in place, so on a little-endian host
                    // BitConverter reads them in the right order. Payload 00 01 00 2C becomes
                    // 0x0001002C, that is 65580. ReceiveBuffer no longer holds the bytes in the
                    // order they were received.
                    aZP = BitConverter.ToUInt32(ReceiveBuffer, 2);
                    // aZP is written only after every check has passed; each earlier exit leaves
                    // it unchanged.
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }



        // uni32_t 0x31
        private bool GetdM_minmax()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt32_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            // Same frame as GetAZP except for the id, so the checksum changes with it.
            TransmitBuffer[2] = (byte)Parameter.dM_minmax; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    /*
                     * reverse iniddices 2 to 5
                     * dM_minmax use the short
                    **/
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // After the four-byte reversal, bytes 2-3 hold the two least significant
                    // payload bytes, so ToUInt16 keeps the low 16 bits and drops the upper half.
                    // Payload 00 01 01 2C gives 300, not 65836.
                    dM_minmax = BitConverter.ToUInt16(ReceiveBuffer, 2);
                    // The value is stored as a 16-bit quantity even though the request and
                    // reversal are the same as for the 32-bit AZP read.
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }







        // uni32_t 0x19
        private bool GetdC_minmax()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt32_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            // The reset comes before the frame is built: Clear_TransmitBuffer would otherwise wipe
            // bytes written by a previous step.
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.dC_minmax; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    /*
                     * reverse iniddices 2 to 5
                     * dC_minmax use the short
                    **/
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // Decoded like dM_minmax: only the low 16 bits of the big-endian payload
                    // survive, so payload FF FF 00 0A gives 10.
                    dC_minmax = BitConverter.ToUInt16(ReceiveBuffer, 2);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the other getters, it returns nothing, catches no exceptions and leaves framing
        /// and checks to ReadParameterValue.
        /// </summary>
        private void GetCoreClock_and_SsiGap()
        {
            // Firmware 3.7 below revision 27 is refused with an exception naming the version, for
            // example 3.7 revision 26. Any other version, including 3.7 revision 27 or 3.6 with
            // any revision, goes on.
            if ((3.7 == firmwareVersion) && (firmwareRevision < 27))
                throw new Exception(String.Format("Function GetCoreClock_and_Ssi_Gap() called for FW {0}.{1}", firmwareVersion, firmwareRevision));
            byte address = (byte)Parameter.CoreClock_and_SsiGap; // Offset_Ssi_GAP2
            // data starts at 0 and is passed by reference, so whatever ReadParameterValue leaves
            // there is what gets stored.
            int data = 0;
            // Any return value of ReadParameterValue is not looked at, and the cast to uint below
            // runs whether or not the read succeeded.
            ReadParameterValue(address, ref data);
            // Core Clock Frequency - valid in 3.7 and 3.8
            coreClock_and_SsiGap = (uint)data;

        }
        // for L2011
        private bool GetCFME()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            // Same 0x0b parameter read as GetdM_minmax, with the id taken from Parameter.CFME.
            TransmitBuffer[2] = (byte)Parameter.CFME; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    /*
                     * reverse iniddices 2 to 5
                    **/
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // Only the low 16 bits are kept: payload 00 00 12 34 gives 0x1234, that is
                    // 4660, and a nonzero upper half is lost.
                    cFME = BitConverter.ToUInt16(ReceiveBuffer, 2);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }

        /// <summary>
        /// Asks for its parameter with the literal id 0x21 rather than through a member of
        /// Parameter.
        /// </summary>
        private bool GetSineDiffOffset()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)0x21; // 
            // For id 0x21 the checksum comes out as 0xbb ^ 0x21 = 0x9a.
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    // The full reversal of bytes 2 to 5 puts the two least significant payload
                    // bytes at 2 and 3, where the signed read below looks.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // The low 16 bits of the payload are read as signed and widened to double. For
                    // example, payload 00 00 FF 9C gives -100.
                    sineTagOffset = BitConverter.ToInt16(ReceiveBuffer, 2);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }

        /// <summary>
        /// Same as GetSineDiffOffset but with id 0x22, whose checksum is 0x99. It also writes a
        /// trace line on each call, which Debug.WriteLine emits only in builds where DEBUG is
        /// defined.
        /// </summary>
        private bool GetCosineDiffOffset()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            System.Diagnostics.Debug.WriteLine("GetCosineDiffOffset() call", "DEBUG");
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)0x22; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    // Signed 16 bits from the low half of the payload: 00 00 00 64 gives 100 and
                    // 00 00 80 00 gives -32768.
                    cosineTagOffset = BitConverter.ToInt16(ReceiveBuffer, 2);
                    return true;
                }
                // On this path cosineTagOffset keeps its earlier value, as it does after an
                // exception.
                return false;
            }
            catch (Exception)
            {
                return false;
            }


        }

        // unt16_t
        private bool GetCoarseGain()
        {
            /*
                * Operation 0x0b applies
                * Second byte is 6u16_t as big endian
            **/

            bool response;
            // The gain, k3 and theta getters that follow reverse only bytes 4 and 5 and read
            // there, so they see just the last two payload bytes. The result equals the low-16-bit
            // reads above, while bytes 2 and 3 stay as received.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.CoarseGain; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Bytes 4-5 are swapped into host order before the read: payload 00 00 03 E8
                    // gives 1000.
                    coarseGain = BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }
                // A wrong length or a checksum mismatch returns false with coarseGain unchanged.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetMediumGain()
        {
            /*
                * Operation 0x0b applies
                * Second byte is 6u16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.MediumGain; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Bytes 2 and 3 are never inspected, so a nonzero upper half such as 00 01 00
                    // 05 still yields 5.
                    mediumGain = BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetFineGain()
        {
            /*
                * Operation 0x0b applies
                * Second byte is 6u16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.FineGain; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // This is an unsigned read: FF FF in bytes 4-5 gives 65535, not -1.
                    fineGain = BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // The catch covers both SendWithResponse and ParseResponse, so any exception from
                // either shows up only as false.
                return false;
            }
        }

        // unt16_t
        private bool GetCoarsek3()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.CoarseK3; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Unsigned 16-bit read of bytes 4-5, as in the gain getters: 00 00 00 2A gives
                    // 42.
                    coarsek3 = BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetCoarseSineTheta()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.CoarseSineTheta; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // A signed read of the same two bytes: FF FE gives -2, where the unsigned
                    // getters would give 65534.
                    coarseSineTheta = BitConverter.ToInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }

        // unt16_t
        private bool GetCoarseCosineTheta()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.CoarseCosineTheta; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Decoded exactly like coarseSineTheta; 80 01 in bytes 4-5 gives -32767.
                    coarseCosineTheta = BitConverter.ToInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetMediumk3()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.MediumK3; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // The unsigned read means values from 0 to 65535 are possible; no range check
                    // is applied here.
                    mediumk3 = BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetMediumSineTheta()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.MediumSineTheta; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Signed, so bytes 4-5 of 7F FF give the largest value, 32767, and 80 00 the
                    // smallest, -32768.
                    mediumSineTheta = BitConverter.ToInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetMediumCosineTheta()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.MediumCosineTheta; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Same signed decoding as mediumSineTheta, so 00 10 in bytes 4-5 gives 16.
                    mediumCosineTheta = BitConverter.ToInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetFinek3()
        {
            /*
                * Operation 0x0b applies
                * Second byte is ummt16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.FineK3; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {

                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // The field is updated only after length and checksum both pass, like every
                    // getter in this file.
                    finek3 = BitConverter.ToUInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetFineSineTheta()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.FineSineTheta; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Signed 16-bit read: FF 9C in bytes 4-5 gives -100.
                    fineSineTheta = BitConverter.ToInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }

        // unt16_t
        private bool GetFineCosineTheta()
        {
            /*
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            **/

            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.FineCosineTheta; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Same signed decoding as fineSineTheta, so FF FF in bytes 4-5 gives -1.
                    fineCosineTheta = BitConverter.ToInt16(ReceiveBuffer, 4);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        //

        private bool GetUseVref()
        {
            /*
                * Our option is 0x3e: Obtains the Vref-Centering boolean parameter (Vref-centering on/off)
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            */
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.UseVref; // 
            // The id comes from Parameter.UseVref, and the checksum covers header, function and id
            // as in the other 0x0b reads.
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {


                    // Only bytes 4-5 decide the flag. Any nonzero value, such as 00 02, sets
                    // useVref to true, and only 00 00 sets it to false; bytes 2-3 are ignored.
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    //
                    if (BitConverter.ToUInt16(ReceiveBuffer, 4) == 0)
                        useVref = false;
                    else
                        useVref = true;
                    // The flag is written on both branches, so after a successful read it always
                    // reflects the device and not an earlier value.
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }


        /// <summary>
        /// Reads an on/off setting the same way as GetUseVref: a 16-bit value at bytes 4-5 reduced
        /// to zero or nonzero.
        /// </summary>
        private bool GetOversampling()
        {
            /*
                * Our option is 0x48: Obtains the Oversampling boolean parameter (Oversampling on/off).
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            */
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.Oversampling; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {


                    // Zero in bytes 4-5 gives false and any other value gives true, so 01 00 also
                    // means on.
                    Array.Reverse(ReceiveBuffer, 4, 2);
                    //
                    if (BitConverter.ToUInt16(ReceiveBuffer, 4) == 0)
                        oversampling = false;
                    else
                        oversampling = true;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }


        /// <summary>
        /// Unlike its neighbours, this getter keeps the number itself rather than reducing it to a
        /// flag.
        /// </summary>
        private bool GetOversamplingDegree()
        {
            /*
                * Our option is 0x49: Obtains the Oversampling Degree parameter of type uint16_t.
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            */
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            TransmitBuffer[2] = (byte)Parameter.OversamplingDegree; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {


                    Array.Reverse(ReceiveBuffer, 4, 2);
  
                    // Stored as the raw unsigned 16-bit value: payload 00 00 00 08 gives 8, and 00
                    // 00 00 00 gives 0 with no further check.
                    oversamplingDegree = BitConverter.ToUInt16(ReceiveBuffer, 4);
   
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }



        }

        // unt16_t
        private bool GetCorrect2ndHarmony()
        {
            /*
                * Our device uses the 0x3f: Obtains the boolean parameter related to the second harmonics need to be corrected or not (Correct 2nd Harmonics).
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            */
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            // Literal id 0x3f, for which the checksum is 0xbb ^ 0x3f = 0x84.
            TransmitBuffer[2] = (byte)0x3f; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {


                    Array.Reverse(ReceiveBuffer, 4, 2);

                    // The comparison with zero turns bytes 4-5 into the flag in one step, using
                    // the same rule as useVref.
                    correct2ndHarmony = BitConverter.ToUInt16(ReceiveBuffer, 4) != 0;

                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetCorrect4thHarmony()
        {
            /*
                * Our device uses the 0x40: Obtains the boolean parameter related to the fourth harmonics need to be corrected or not (Correct 4th Harmonics).
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            */
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            // Literal id 0x40, for which the checksum is 0xbb ^ 0x40 = 0xfb.
            TransmitBuffer[2] = (byte)0x40; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {

                    Array.Reverse(ReceiveBuffer, 4, 2);
                    // Same zero or nonzero rule: 00 00 in bytes 4-5 leaves correct4thHarmony false
                    // and anything else makes it true.
                    correct4thHarmony = BitConverter.ToUInt16(ReceiveBuffer, 4) != 0;

                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // unt16_t
        private bool GetUseSWQEP()
        {
            /*
                * Our device uses the 0x41: Obtains the value of the boolean parameter that indicates if the SWQEP algorithm is used or not.
                * Operation 0x0b applies
                * Second byte is int16_t as big endian
            */
            bool response;
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();
            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            //
            TransmitBuffer[0] = 0xb0; //[header]
            TransmitBuffer[1] = 0x0b;//[function]
            // Literal id 0x41, for which the checksum is 0xbb ^ 0x41 = 0xfa.
            TransmitBuffer[2] = (byte)0x41; // 
            TransmitBuffer[3] = (byte)(TransmitBuffer[0] ^ TransmitBuffer[1] ^ TransmitBuffer[2]); //[checksum8]

            try
            {
                var responseLength = SendWithResponse(4, 7, 100, 80);
                response = ParseResponse(responseLength);

                if (response == false)
                    return false;

                else if ((responseLength == 7) && (ReceiveBuffer[6] == (byte)(ReceiveBuffer[0] ^ ReceiveBuffer[1] ^ ReceiveBuffer[2] ^ ReceiveBuffer[3] ^ ReceiveBuffer[4] ^ ReceiveBuffer[5])))
                {


                    Array.Reverse(ReceiveBuffer, 4, 2);
  
                    // Only bytes 4-5 count, so payload 01 00 00 00 gives false, while 00 00 00 01
                    // gives true.
                    useSWQEP = BitConverter.ToUInt16(ReceiveBuffer, 4) != 0;

                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // As in every getter here, a thrown exception leaves useSWQEP as it was and is
                // reported only as false.
                return false;
            }



        }
    }

}
