#region

using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using ObroLin;

#endregion

namespace QuateTec
{
    public partial class BriraTor
    {
        /// <summary>
        /// Reads the Parameter.Catalog_Num_Postfix__2 parameter with request code 0x0B and stores
        /// bytes 2 to 5 of a valid 7-byte reply as a uint. Any exception, a reply ParseResponse
        /// rejects, or a bad length or checksum returns false and leaves catalog_Num_Postfix__2 as
        /// it was.
        /// </summary>
        private bool
            Get__Catalog_Num_Postfix_2() // I used two underscore characters since I know that it will not show up in catalog number
        {
            // Clearing both buffers and discarding the port's pending bytes first stops leftover
            // bytes from an earlier exchange from being read as this reply.
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0B;
            TransmitBuffer[2] = (byte)Parameter.Catalog_Num_Postfix__2;
            // The checksum is the XOR of every earlier frame byte, and replies are checked the
            // same way below.
            TransmitBuffer[3] = (byte)((TransmitBuffer[0]) ^ (TransmitBuffer[1]) ^ (TransmitBuffer[2]));

            try
            {
                // Sends 4 bytes and waits for 7. The last two arguments follow the order that
                // ResetError's constants label as inter-character timeout and send overhead time.
                int ActualReceiveBytes = SendWithResponse(4, 7, 100, 80);

                if (!ParseResponse(ActualReceiveBytes))
                {
                    return false;
                }

                // Byte 6 must equal the XOR of bytes 0 to 5. A short reply or a mismatch returns
                // false.
                if ((ActualReceiveBytes == 7) && (ReceiveBuffer[6] ==
                                                  ((ReceiveBuffer[0]) ^ (ReceiveBuffer[1]) ^ (ReceiveBuffer[2]) ^
                                                   (ReceiveBuffer[3]) ^ (ReceiveBuffer[4]) ^ (ReceiveBuffer[5]))))
                {
                    // The value arrives high byte first. Reversing bytes 2 to 5 in place lets
                    // BitConverter read it on a little-endian host, so ReceiveBuffer no longer
                    // holds the raw reply afterwards. Example: 00 00 01 2C becomes 2C 01 00 00 and
                    // reads as 300.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    catalog_Num_Postfix__2 = BitConverter.ToUInt32(ReceiveBuffer, 2);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Packs the three error bytes into a 24-bit value with Rx_E2 highest: E2 0x01, E1 0x00, E0
        /// 0x04 gives 0x010004. errorFlags always takes the new value, including zero. The two
        /// accumulated fields only gain bits by OR and are not cleared by this method.
        /// </summary>
        private void Parse_ErrorResponse(byte Rx_E2, byte Rx_E1, byte Rx_E0)
        {
            errorFlags = (uint)(Rx_E0 | (Rx_E1 << 8) | (Rx_E2 << 16));
            if (errorFlags != 0)
            {
                errorFlags__Occured_FromBegin |= errorFlags;
                errorFlags__Occured_LastTime |= errorFlags;
            }
        }

        /// <summary>
        /// Sends the 3-byte ReadError request and expects 6 bytes. Bytes 2, 3 and 4 carry the error
        /// bytes from most to least significant, and byte 5 is the XOR of bytes 0 to 4. Unlike the
        /// parameter reads, this method does not call ParseResponse. It returns true only when the
        /// flags were updated and leaves them unchanged on false.
        /// </summary>
        public bool ReadErrorAndUpdateTheErrorFlagsProperty()
        {
            Clear_ReceiveBuffer();
            Clear_TransmitBuffer();

            encoderBridge.DiscardOutBuffer();
            encoderBridge.DiscardInBuffer();

            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = (byte)Commands.ReadError;
            TransmitBuffer[2] = (byte)((TransmitBuffer[0]) ^ (TransmitBuffer[1]));

            int ActualReceiveBytes = 0;

            try
            {
                ActualReceiveBytes = SendWithResponse(3, 6, 40, 50);
            }
            catch (USBDisconnectedException e)
            {
                throw e;
            }
            catch (Exception)
            {
                return false;
            }

            if ((ActualReceiveBytes == 6) && (ReceiveBuffer[5] ==
                                              ((ReceiveBuffer[0]) ^ (ReceiveBuffer[1]) ^ (ReceiveBuffer[2]) ^
                                               (ReceiveBuffer[3]) ^ (ReceiveBuffer[4]))))
            {
                Parse_ErrorResponse(ReceiveBuffer[2], ReceiveBuffer[3], ReceiveBuffer[4]);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the ResetError command. With OnlySendRequest the frame is written without waiting,
        /// and the result is whatever SendWithoutResponse reports. Otherwise a 3-byte reply whose
        /// third byte is the XOR of the first two counts as success.
        /// </summary>
        public bool ResetError(bool OnlySendRequest = false)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = (byte)Commands.ResetError;
            TransmitBuffer[2] = (byte)((TransmitBuffer[0]) ^ (TransmitBuffer[1]));

            // These waits are larger than the 100 and 80 passed by the parameter reads in this
            // class.
            const int InterCharTimeout = 500;
            const int SendOverheadTime = 1000;

            // The buffers are cleared and discarded above, so both the send-only path and the
            // waiting path start from an empty port.
            if (OnlySendRequest)
            {
                return SendWithoutResponse(3, InterCharTimeout);
            }

            try
            {
                int ActualReceiveBytes = SendWithResponse(3, 3, InterCharTimeout, SendOverheadTime);
                // Success needs exactly 3 bytes and a matching XOR. Any exception from the send,
                // timeout or other, returns false, and nothing is rethrown.
                return ActualReceiveBytes == 3 && ReceiveBuffer[2] == (ReceiveBuffer[0] ^ ReceiveBuffer[1]);
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds which fine cycle and which coarse cycle a pair of count readings lies in, after
        /// turning counts into electrical degrees with count / resolution * 360. Each coarse cycle
        /// is tried as a mechanical angle, the fine cycle that angle implies is chosen, and the
        /// pair with the smallest wrapped coarse-minus-fine mechanical difference is kept.
        /// </summary>
        public static void IndexCalc(
            double FineResolution,
            double CoarseResolution,
            double FineECR,
            double CoarseECR,
            double RealFineElectric,
            double RealCoarseElectric,
            out uint FineIndex,
            out uint CoarseIndex)
        {
            // Twice the cycle count is out of range, so it stays as a marker when no candidate
            // beats MinError, for example when CoarseECR is 0 and the loop never runs. The cast
            // happens before the multiply: FineECR 64 gives 128.
            FineIndex = (uint)FineECR * 2;
            CoarseIndex = (uint)CoarseECR * 2;

            RealFineElectric = RealFineElectric / FineResolution * 360;
            RealCoarseElectric = RealCoarseElectric / CoarseResolution * 360;

            double SingleCoarseMA;
            double SingleSinToSingleFine;
            double ErrorAbsVal;
            // Starts at 360, above any wrapped difference, which is at most 180, so the first
            // candidate with a finite difference replaces it.
            double MinError = 360.0;

            for (int CoarseIndexLoop = 0; CoarseIndexLoop < CoarseECR; CoarseIndexLoop++)
            {
                // The CoarseIndex the function is currently trying
                // Calculate the single coarse MA:
                SingleCoarseMA = RealCoarseElectric / CoarseECR + CoarseIndexLoop * (360.0 / CoarseECR); // In degrees

                // Calculate single sine to single Fine
                double SingleSineToSingleFineEA = SingleCoarseMA * FineECR / 360.0; // In sine periods
                // The whole part of the mechanical angle in fine periods is the fine index. The
                // fraction times 360 is the fine electrical angle this coarse candidate predicts.
                int FineIndexLoop = (int)SingleSineToSingleFineEA;
                SingleSinToSingleFine =
                    (SingleSineToSingleFineEA - FineIndexLoop) * 360 -
                    RealFineElectric; // For 200 counts will be arround 0. range (-180:+180)

                // Check if the calculation is correct
                if (SingleSinToSingleFine > 180)
                {
                    // A difference above 180 means the measured fine angle lies just past the
                    // start of the next period. Example: predicted 350 and measured 10 give 340,
                    // so the index moves up one and wraps to 0 past the last period.
                    FineIndexLoop++;
                    if (FineIndexLoop > FineECR - 1)
                    {
                        FineIndexLoop = 0;
                    }
                }
                // Correction 04/08/2019 - only for 2 ANGLES when electrical angle is at the edge of the scale ("one angle only")
                else if (SingleSinToSingleFine < -180)
                {
                    // Below -180 the measured angle sits at the end of the previous period, so the
                    // index moves down and wraps to the last period.
                    FineIndexLoop--;
                    if (FineIndexLoop < 0)
                    {
                        FineIndexLoop = (int)FineECR - 1;
                    }
                }

                // Calculate the realFine MA and compare to SingleCoarseMA
                var SingleFineMA = FineIndexLoop * (360.0 / FineECR) + RealFineElectric / FineECR;
                // The coarse angle is shifted by a full turn when the two angles sit on opposite
                // sides of 0/360, so candidates near the wrap are judged by their short distance.
                ErrorAbsVal = SingleCoarseMA - SingleFineMA;
                if (ErrorAbsVal > 180)
                {
                    SingleCoarseMA -= 360;
                    ErrorAbsVal = SingleCoarseMA - SingleFineMA;
                }
                else if (ErrorAbsVal < -180)
                {
                    SingleCoarseMA += 360;
                    ErrorAbsVal = SingleCoarseMA - SingleFineMA;
                }

                ErrorAbsVal = Math.Abs(ErrorAbsVal);

                // Strict less-than keeps the lowest coarse index when two candidates tie.
                if (ErrorAbsVal < MinError)
                {
                    // We have a new minimal error
                    MinError = ErrorAbsVal;
                    FineIndex = (uint)FineIndexLoop;
                    CoarseIndex = (uint)CoarseIndexLoop;
                }
            }
        }

        /// <summary>
        /// Same search as the overload above, but both inputs are already electrical degrees.
        /// Example with FineECR 4, CoarseECR 1, coarse 100 and fine 350: mechanical 100 is 1.111
        /// fine periods, giving index 1 and predicted 40. Because 40 - 350 = -310 is below -180,
        /// the index drops to 0, the fine mechanical angle is 350 / 4 = 87.5, and the difference is
        /// 12.5. The outputs are FineIndex 0 and CoarseIndex 0.
        /// </summary>
        public static void IndexCalc(
            double FineECR,
            double CoarseECR,
            double RealFineElectric,
            double RealCoarseElectric,
            out uint FineIndex,
            out uint CoarseIndex)
        {
            FineIndex = (uint)FineECR * 2;
            CoarseIndex = (uint)CoarseECR * 2;

            double SingleCoarseMA;
            double SingleSinToSingleFine;
            double ErrorAbsVal;
            double MinError = 360.0;

            // With CoarseECR 1, as NMO passes, the loop runs once and the coarse value is used
            // directly as the mechanical angle.
            for (int CoarseIndexLoop = 0; CoarseIndexLoop < CoarseECR; CoarseIndexLoop++)
            {
                // The CoarseIndex the function is currently trying
                // Calculate the single coarse MA:
                SingleCoarseMA = RealCoarseElectric / CoarseECR + CoarseIndexLoop * (360.0 / CoarseECR); // In degrees

                // Calculate single sine to single Fine
                double SingleSineToSingleFineEA = SingleCoarseMA * FineECR / 360.0; // In sine periods
                int FineIndexLoop = (int)SingleSineToSingleFineEA;
                SingleSinToSingleFine =
                    (SingleSineToSingleFineEA - FineIndexLoop) * 360 -
                    RealFineElectric; // For 200 counts will be arround 0. range (-180:+180)

                // Check if the calculation is correct
                if (SingleSinToSingleFine > 180)
                {
                    FineIndexLoop++;
                    if (FineIndexLoop > FineECR - 1)
                    {
                        FineIndexLoop = 0;
                    }
                }
                // Correction 04/08/2019 - only for 2 ANGLES when electrical angle is at the edge of the scale ("one angle only")
                else if (SingleSinToSingleFine < -180)
                {
                    FineIndexLoop--;
                    if (FineIndexLoop < 0)
                    {
                        FineIndexLoop = (int)FineECR - 1;
                    }
                }

                // Calculate the realFine MA and compare to SingleCoarseMA
                var SingleFineMA = FineIndexLoop * (360.0 / FineECR) + RealFineElectric / FineECR;
                ErrorAbsVal = SingleCoarseMA - SingleFineMA;
                if (ErrorAbsVal > 180)
                {
                    SingleCoarseMA -= 360;
                    ErrorAbsVal = SingleCoarseMA - SingleFineMA;
                }
                else if (ErrorAbsVal < -180)
                {
                    SingleCoarseMA += 360;
                    ErrorAbsVal = SingleCoarseMA - SingleFineMA;
                }

                ErrorAbsVal = Math.Abs(ErrorAbsVal);

                if (ErrorAbsVal < MinError)
                {
                    // We have a new minimal error
                    MinError = ErrorAbsVal;
                    FineIndex = (uint)FineIndexLoop;
                    CoarseIndex = (uint)CoarseIndexLoop;
                }
            }
        }

        /// <summary>
        /// Works out fine, medium and coarse cycle indices for one sample in two steps. First it
        /// matches medium against coarse with IndexCalc, then fine against the resulting medium
        /// mechanical angle, treating that angle as a one-cycle coarse track. Only the "Blue" type
        /// is handled; any other type shows a modal message box and returns all three indices as
        /// 999.
        /// </summary>
        private static void
            NMO(string Type,
                bool IsEAInCounts,
                double FineECR,
                double MediumECR,
                double CoarseECR,
                double FineEAValue,
                double MediumEAValue,
                double CoarseEAValue,
                double FineResolution,
                double MediumResolution,
                double CoarseResolution,
                out uint FineIndex,
                out uint MediumIndex,
                out uint CoarseIndex)
        {
            FineIndex = 999;
            MediumIndex = 999;
            CoarseIndex = 999;

            if (Type != "Blue")
            {
                MessageBox.Show("Wrong NMO type!!!", "Error!!!");
                return;
            }

            double FineEA = 0;
            double MediumEA = 0;
            double CoarseEA = 0;

            // Resolutions are used only in this branch. With IsEAInCounts false the values are
            // taken as degrees and the resolutions are ignored.
            if (IsEAInCounts)
            {
                FineEA = FineEAValue / FineResolution * 360;
                MediumEA = MediumEAValue / MediumResolution * 360;
                CoarseEA = CoarseEAValue / CoarseResolution * 360;
            }
            else
            {
                FineEA = FineEAValue;
                MediumEA = MediumEAValue;
                CoarseEA = CoarseEAValue;
            }

            IndexCalc(MediumECR, CoarseECR, MediumEA, CoarseEA, out MediumIndex, out CoarseIndex);
            uint CoarseIndexPlaceHolder;
            // The medium mechanical angle comes from its cycle index and electrical angle:
            // MediumECR 8, MediumIndex 3 and MediumEA 90 give (3 + 0.25) * 360 / 8 = 146.25
            // degrees.
            var MediumMA = (MediumIndex + MediumEA / 360) * 360 / MediumECR;
            // With CoarseECR 1 the coarse index from this search carries no information and is
            // discarded.
            IndexCalc(FineECR, 1, FineEA, MediumMA, out FineIndex, out CoarseIndexPlaceHolder);
        }

        /// <summary>
        /// Fits a circle to the sine/cosine sample pairs by a step search and returns the shifts
        /// that centre it on the origin, plus its radius. Each pass scores seven options by the
        /// summed absolute gap between each point's distance from the origin and the current
        /// radius: no change, sine plus or minus step, cosine plus or minus step, and radius plus
        /// or minus step. It takes one move, or halves the step when none improves. It returns true
        /// unless it throws.
        /// </summary>
        public static bool CalculateOffsets(double[] SineSample, double[] CosineSample, double FinalStep, out double SineOffset, out double CosineOffset, out double FinalRadius)
        {
            int iteration = 0;
            // A non-blank Calibration_FinalStep app setting replaces the FinalStep argument. It is
            // parsed with the invariant culture, so a dot is the decimal mark on every locale, and
            // text that is not a number throws.
            string FinalStepTempString = ConfigurationManager.AppSettings["Calibration_FinalStep"];
            if (!string.IsNullOrWhiteSpace(FinalStepTempString))
            {
                FinalStep = Convert.ToDouble(FinalStepTempString, CultureInfo.InvariantCulture);
            }

            // Works on copies because the search shifts every sample as it moves the centre, so
            // the caller's arrays stay unchanged. CosineSample must be at least as long as
            // SineSample, since both are indexed by the sine length.
            double[] sineSample = new double[SineSample.Length];
            Array.Copy(SineSample, sineSample, SineSample.Length);

            double[] cosineSample = new double[CosineSample.Length];
            Array.Copy(CosineSample, cosineSample, CosineSample.Length);

            double center = 0;
            SineOffset = 0;
            CosineOffset = 0;

            // The first sample's magnitude seeds both the radius and the step, so an empty
            // SineSample throws here. If that sample sits at the origin, step starts at 0; with a
            // positive FinalStep the loop then never runs and the offsets stay 0.
            double orginalRadius = Math.Sqrt(Math.Pow(sineSample[0], 2) + Math.Pow(cosineSample[0], 2));

            double radius = orginalRadius;
            double min1 = 0;
            double center1_s = 0;
            double center1_2s = 0;
            double center2_s = 0;
            double center2_2s = 0;
            double radius_adap = 0;
            double radius_sad = 0;

            double step = radius; // the raduae is very close to zero. It can be shown so that for sure the centre is within radius distance from zero.
            // FinalStep must be positive: halving never takes the step below zero, so with
            // FinalStep 0 or less the loop ends only at the watchdog. Going from a start radius of
            // 1000 down to 0.001 takes 20 halvings, plus the accepted moves.
            while (step >= FinalStep)
            {
                min1 = 0;
                center1_s = 0;
                center1_2s = 0;
                center2_s = 0;
                center2_2s = 0;
                radius_adap = 0;
                radius_sad = 0;

                // min1 scores no change, and each other sum scores one move. The radius scores
                // reuse the unshifted distances and compare them with radius plus or minus step.
                for (int i = 0; i < sineSample.Length; i++)
                {
                    center = Math.Sqrt(Math.Pow(sineSample[i], 2) + Math.Pow(cosineSample[i], 2));
                    min1 += Math.Abs(center - radius);

                    center = Math.Sqrt(Math.Pow(sineSample[i] + step, 2) + Math.Pow(cosineSample[i], 2));
                    center1_s += Math.Abs(center - radius);

                    center = Math.Sqrt(Math.Pow(sineSample[i] - step, 2) + Math.Pow(cosineSample[i], 2));
                    center1_2s += Math.Abs(center - radius);

                    center = Math.Sqrt(Math.Pow(sineSample[i], 2) + Math.Pow(cosineSample[i] + step, 2));
                    center2_s += Math.Abs(center - radius);

                    center = Math.Sqrt(Math.Pow(sineSample[i], 2) + Math.Pow(cosineSample[i] - step, 2));
                    center2_2s += Math.Abs(center - radius);

                    center = Math.Sqrt(Math.Pow(sineSample[i], 2) + Math.Pow(cosineSample[i], 2));
                    radius_adap += Math.Abs(center - (radius + step));

                    center = Math.Sqrt(Math.Pow(sineSample[i], 2) + Math.Pow(cosineSample[i], 2));
                    radius_sad += Math.Abs(center - (radius - step));
                }

                // One move is taken per pass: a move wins when it beats no change and every move
                // listed after it in this chain, so earlier moves win ties with later ones.
                // Whenever any move beats no change, some branch is taken; otherwise the step
                // halves.
                if (center1_s < min1 && center1_s < center1_2s && center1_s < center2_s && center1_s < center2_2s && center1_s < radius_adap && center1_s < radius_sad)
                {
                    // SineOffset is the total added to the raw sine samples, so a circle centred
                    // at sine +5 ends with SineOffset near -5.
                    SineOffset += step;
                    for (int i = 0; i < sineSample.Length; i++)
                    {
                        sineSample[i] += step; // the offset needs to move with the moment we move the centre
                    }
                }
                else if (center1_2s < min1 && center1_2s < center2_s && center1_2s < center2_2s && center1_2s < radius_adap && center1_2s < radius_sad)
                {
                    SineOffset -= step;
                    for (int i = 0; i < sineSample.Length; i++)
                    {
                        sineSample[i] -= step;
                    }
                }
                else if (center2_s < min1 && center2_s < center2_2s && center2_s < radius_adap && center2_s < radius_sad)
                {
                    CosineOffset += step;
                    for (int i = 0; i < cosineSample.Length; i++)
                    {
                        cosineSample[i] += step;
                    }
                }
                else if (center2_2s < min1 && center2_2s < radius_adap && center2_2s < radius_sad)
                {
                    CosineOffset -= step;
                    for (int i = 0; i < cosineSample.Length; i++)
                    {
                        cosineSample[i] -= step;
                    }
                }
                else if (radius_adap < min1 && radius_adap < radius_sad)
                {
                    // Radius moves change only the reference radius, not the samples.
                    radius += step;
                }
                else if (radius_sad < min1)
                {
                    radius -= step;
                }
                else
                {
                    step /= 2;
                }

                iteration++;
                // After more than 100000 passes the method throws, with FinalStep and the pass
                // count in the message.
                if (iteration > 100000)
                {
                    throw new Exception($"BriraTor.CalculateOffsets() watchdog: FinalStep {FinalStep:N3}, Iteration counter {iteration}");
                }
            }

            FinalRadius = radius;
            return true;
        }

        /// <summary>
        /// Estimates the coarse-to-fine alignment offset (LANLEBEX). It removes a growing offset from
        /// the coarse angles in 1° steps until the coarse-minus-fine error spread across all
        /// samples falls below the threshold. If 360° is reached without success, it stops and sets
        /// WasOverFlowDetected.
        /// </summary>
        public static void CalculateLANLEBEXUsingNM(
            bool IsEAInCounts,
            double[] FineEAValue,
            double[] CoarseEAValue,
            out double[] FineMAOut,
            out double[] CoarseMAOut,
            out double[] CoarseToFineErrorArrayBeforeFix,
            out double[] CoarseToFineErrorArrayAfterFix,
            out bool WasOverFlowDetected,
            out double LANLEBEX,
            out uint[] FineIndexOut,
            out uint[] CoarseIndexOut,
            double FineECR,
            double CoarseECR,
            double FineResolution,
            double CoarseResolution,
            out double NumberOfIterations)
        {
            // This is the allowed spread before scaling. The loop compares against 0.8 * 360 /
            // (FineECR * CoarseECR), which is 4.5 degrees for FineECR 32 and CoarseECR 2.
            double ErrorThreshold = 0.8; // Degrees

            double[] FineEAValueInDegrees = new double[FineEAValue.Length];
            double[] CoarseEAValueInDegrees = new double[CoarseEAValue.Length];
            double[] CoarseEAValueInDegreesBeforeOverFlowCalc;
            uint[] FineIndex;
            uint[] CoarseIndex;

            double[] FineMA;
            double[] CoarseMA;
            double[] Error;
            double CurrentOffsetToRemoveFromCoarse;
            double CurrentOffsetStepCounter;
            double[] CurrentCoarseEAValueInDegrees;

            // Arrays are read by the fine length throughout, so CoarseEAValue must be at least as
            // long as FineEAValue. An empty input makes Error.Max() throw below. The input arrays
            // are only read.
            if (IsEAInCounts)
            {
                for (int i = 0; i < FineEAValue.Length; i++)
                {
                    FineEAValueInDegrees[i] = FineEAValue[i] / FineResolution * 360;
                    CoarseEAValueInDegrees[i] = CoarseEAValue[i] / CoarseResolution * 360;
                }
            }
            else
            {
                Array.Copy(FineEAValue, FineEAValueInDegrees, FineEAValue.Length);
                Array.Copy(CoarseEAValue, CoarseEAValueInDegrees, CoarseEAValue.Length);
            }

            CoarseEAValueInDegreesBeforeOverFlowCalc = new double[CoarseEAValueInDegrees.Length];
            Array.Copy(CoarseEAValueInDegrees, CoarseEAValueInDegreesBeforeOverFlowCalc,
                CoarseEAValueInDegrees.Length);

            CoarseToFineErrorArrayBeforeFix = new double[FineEAValueInDegrees.Length];
            CoarseToFineErrorArrayAfterFix = new double[FineEAValueInDegrees.Length];

            FineIndexOut = new uint[FineEAValueInDegrees.Length];
            CoarseIndexOut = new uint[FineEAValueInDegrees.Length];

            WasOverFlowDetected = false;
            LANLEBEX = Double.NaN;
            NumberOfIterations = 0;

            FineIndex = new uint[FineEAValueInDegrees.Length];
            CoarseIndex = new uint[FineEAValueInDegrees.Length];

            FineMA = new double[FineEAValueInDegrees.Length];
            CoarseMA = new double[CoarseEAValue.Length];
            Error = new double[FineEAValueInDegrees.Length];

            for (int i = 0; i < FineEAValueInDegrees.Length; i++)
            {
                // Degrees are turned back into counts for the counts overload of IndexCalc, which
                // converts them to degrees again. The resolution values cancel out and only need
                // to be nonzero.
                IndexCalc(FineResolution, CoarseResolution, FineECR, CoarseECR,
                    FineEAValueInDegrees[i] / 360 * FineResolution, CoarseEAValueInDegrees[i] / 360 * CoarseResolution,
                    out FineIndex[i], out CoarseIndex[i]);
                // Mechanical angles come from the cycle index and electrical angle: electrical 90
                // in cycle 3 with FineECR 32 gives (0.25 + 3) * 360 / 32 = 36.5625 degrees.
                FineMA[i] = (FineEAValueInDegrees[i] / 360 + FineIndex[i]) * (360.0 / FineECR);
                CoarseMA[i] = (CoarseEAValueInDegrees[i] / 360 + CoarseIndex[i]) * (360.0 / CoarseECR);
                // The difference is wrapped into -180..180 so that samples on either side of 0/360
                // compare by their short distance.
                Error[i] = CoarseMA[i] - FineMA[i];
                if (Error[i] < -180)
                {
                    Error[i] += 360;
                }
                else if (Error[i] > 180)
                {
                    Error[i] -= 360;
                }
            }

            Array.Copy(Error, CoarseToFineErrorArrayBeforeFix, Error.Length);

            CurrentOffsetToRemoveFromCoarse = 0.0;
            CurrentOffsetStepCounter = 1.0;
            CurrentCoarseEAValueInDegrees = new double[FineEAValueInDegrees.Length];
            Array.Copy(CoarseEAValueInDegrees, CurrentCoarseEAValueInDegrees, FineEAValueInDegrees.Length);
            // The loop leaves only by returning from inside, either when the spread falls within
            // the threshold or after a full turn of offsets. The code after the loop therefore
            // runs only when the unshifted errors already pass, and LANLEBEX then contains no
            // trial offset.
            while (Math.Abs(Error.Max() - Error.Min()) > ErrorThreshold * 360 / (FineECR * CoarseECR))
            {
                NumberOfIterations++;
                // The trial offset grows by 1 degree of coarse electrical angle per pass, so at
                // most 360 passes run.
                CurrentOffsetToRemoveFromCoarse += CurrentOffsetStepCounter;
                for (int i = 0; i < FineEAValueInDegrees.Length; i++)
                {
                    // Removing the offset wraps the angle back into 0..360: coarse 10 with offset
                    // 25 gives (10 - 25 + 360) % 360 = 345.
                    CurrentCoarseEAValueInDegrees[i] =
                        (CoarseEAValueInDegrees[i] - CurrentOffsetToRemoveFromCoarse + 360) % 360;
                    IndexCalc(FineResolution, CoarseResolution, FineECR, CoarseECR,
                        FineEAValueInDegrees[i] / 360 * FineResolution,
                        CurrentCoarseEAValueInDegrees[i] / 360 * CoarseResolution, out FineIndex[i],
                        out CoarseIndex[i]);
                    FineMA[i] = (FineEAValueInDegrees[i] / 360 + FineIndex[i]) * (360.0 / FineECR);
                    CoarseMA[i] = (CurrentCoarseEAValueInDegrees[i] / 360 + CoarseIndex[i]) * (360.0 / CoarseECR);
                    Error[i] = CoarseMA[i] - FineMA[i];
                    if (Error[i] < -180)
                    {
                        Error[i] += 360;
                    }
                    else if (Error[i] > 180)
                    {
                        Error[i] -= 360;
                    }
                }

                // After a full turn of trial offsets without convergence, the function returns the
                // centred error and sets the overflow flag. The LANLEBEX here leaves out the trial
                // offset.
                if (CurrentOffsetToRemoveFromCoarse >= 360)
                {
                    Array.Copy(CurrentCoarseEAValueInDegrees, CoarseEAValueInDegrees, FineEAValueInDegrees.Length);
                    double[] ErrorSorted = new double[Error.Length];
                    Array.Copy(Error, ErrorSorted, Error.Length);
                    Array.Sort(ErrorSorted);
                    for (int i = 0; i < Error.Length; i++)
                    {
                        // Errors are centred on the midrange of their smallest and largest values,
                        // so the smallest and largest after-fix errors are equal and opposite.
                        Error[i] = Error[i] - (ErrorSorted[0] + ErrorSorted[ErrorSorted.Length - 1]) / 2.0;
                    }

                    Array.Copy(Error, CoarseToFineErrorArrayAfterFix, CoarseToFineErrorArrayAfterFix.Length);
                    // The midrange is a mechanical-degree error, and multiplying by CoarseECR
                    // turns it into coarse electrical degrees. Example: errors from -1 to 3 give
                    // midrange 1, and CoarseECR 2 turns that into 2.
                    LANLEBEX = (ErrorSorted[0] + ErrorSorted[ErrorSorted.Length - 1]) / 2.0 * CoarseECR;
                    WasOverFlowDetected = true;

                    Array.Copy(FineIndex, FineIndexOut, FineIndex.Length);
                    Array.Copy(CoarseIndex, CoarseIndexOut, CoarseIndex.Length);
                    Array.Copy(CoarseEAValueInDegreesBeforeOverFlowCalc, CoarseEAValueInDegrees,
                        CoarseEAValueInDegrees.Length);
                    FineMAOut = new double[FineEAValueInDegrees.Length];
                    CoarseMAOut = new double[FineEAValueInDegrees.Length];
                    Array.Copy(FineMA, FineMAOut, FineMA.Length);
                    Array.Copy(CoarseMA, CoarseMAOut, CoarseMA.Length);
                    return;
                }

                double[] ErrorSortedArr = new double[Error.Length];
                Array.Copy(Error, ErrorSortedArr, Error.Length);
                Array.Sort(ErrorSortedArr);

                // This is the same spread test as the loop condition, run on a sorted copy; its
                // first and last entries give the same range as Min and Max.
                if ((Math.Abs(ErrorSortedArr[ErrorSortedArr.Length - 1] - ErrorSortedArr[0]) >
                           ErrorThreshold * 360 / (FineECR * CoarseECR)))
                {
                    // Sorting Error in place breaks its order against the samples. The loop
                    // condition reads only its range, and the next pass recomputes every entry.
                    Array.Sort(Error);
                    Array.Copy(CoarseEAValueInDegrees, CurrentCoarseEAValueInDegrees, FineEAValueInDegrees.Length);
                }
                else
                {
                    Array.Copy(CurrentCoarseEAValueInDegrees, CoarseEAValueInDegrees, FineEAValueInDegrees.Length);
                    double[] ErrorSorted = new double[Error.Length];
                    Array.Copy(Error, ErrorSorted, Error.Length);
                    Array.Sort(ErrorSorted);
                    for (int i = 0; i < Error.Length; i++)
                    {
                        Error[i] = Error[i] - (ErrorSorted[0] + ErrorSorted[ErrorSorted.Length - 1]) / 2.0;
                    }

                    Array.Copy(Error, CoarseToFineErrorArrayAfterFix, CoarseToFineErrorArrayAfterFix.Length);
                    // The trial offset already removed from the coarse angles is added back, so
                    // LANLEBEX covers the whole correction.
                    LANLEBEX = (ErrorSorted[0] + ErrorSorted[ErrorSorted.Length - 1]) / 2.0 * CoarseECR +
                                CurrentOffsetToRemoveFromCoarse;

                    // Index and angle outputs come from the last pass, the one that met the
                    // threshold.
                    Array.Copy(FineIndex, FineIndexOut, FineIndex.Length);
                    Array.Copy(CoarseIndex, CoarseIndexOut, CoarseIndex.Length);
                    Array.Copy(CoarseEAValueInDegreesBeforeOverFlowCalc, CoarseEAValueInDegrees,
                        CoarseEAValueInDegrees.Length);
                    FineMAOut = new double[FineEAValueInDegrees.Length];
                    CoarseMAOut = new double[FineEAValueInDegrees.Length];
                    Array.Copy(FineMA, FineMAOut, FineMA.Length);
                    Array.Copy(CoarseMA, CoarseMAOut, CoarseMA.Length);
                    return;
                }
            }

            // Reached only after zero passes, so Error still holds the first unshifted errors and
            // NumberOfIterations is 0.
            double[] ErrorSortedFinal = new double[Error.Length];
            Array.Copy(Error, ErrorSortedFinal, Error.Length);
            Array.Sort(ErrorSortedFinal);
            for (int i = 0; i < Error.Length; i++)
            {
                Error[i] = Error[i] - (ErrorSortedFinal[0] + ErrorSortedFinal[ErrorSortedFinal.Length - 1]) / 2.0;
            }

            Array.Copy(Error, CoarseToFineErrorArrayAfterFix, CoarseToFineErrorArrayAfterFix.Length);
            LANLEBEX = (ErrorSortedFinal[0] + ErrorSortedFinal[ErrorSortedFinal.Length - 1]) / 2.0 * CoarseECR;

            Array.Copy(FineIndex, FineIndexOut, FineIndex.Length);
            Array.Copy(CoarseIndex, CoarseIndexOut, CoarseIndex.Length);
            Array.Copy(CoarseEAValueInDegreesBeforeOverFlowCalc, CoarseEAValueInDegrees,
                CoarseEAValueInDegrees.Length);
            FineMAOut = new double[FineEAValueInDegrees.Length];
            CoarseMAOut = new double[FineEAValueInDegrees.Length];
            Array.Copy(FineMA, FineMAOut, FineMA.Length);
            Array.Copy(CoarseMA, CoarseMAOut, CoarseMA.Length);
        }

        /// <summary>
        /// Runs LANLEBEXUsingNM three times. First for coarse against medium to get LANLEBEX. Then again on
        /// the coarse angles with LANLEBEX removed, to get corrected medium/coarse indices. Then for
        /// medium against fine, treating the medium mechanical angle as a single-cycle coarse
        /// channel, to get MAA. Finally every sample is resolved with NMO using both offsets.
        /// </summary>
        public static void CalculateLANLEBEXAndMAAUsingNMTwice(
            bool IsEAInCounts,
            double[] FineEAValue,
            double[] MediumEAValue,
            double[] CoarseEAValue,
            out double[] FineMAOut,
            out double[] MediumMAOut,
            out double[] CoarseMAOut,
            out double[] CoarseToMediumErrorArrayBeforeFix,
            out double[] CoarseToMediumErrorArrayAfterFix,
            out double[] MediumToFineErrorArrayBeforeFix,
            out double[] MediumToFineErrorArrayAfterFix,
            out bool WasOverFlowDetectedLANLEBEX,
            out bool WasOverFlowDetectedMAA,
            out double LANLEBEX,
            out double MAA,
            out uint[] FineIndexOut,
            out uint[] MediumIndexOut,
            out uint[] CoarseIndexOut,
            double FineECR,
            double MediumECR,
            double CoarseECR,
            double FineResolution,
            double MediumResolution,
            double CoarseResolution,
            out double NumberOfIterationsLANLEBEX,
            out double NumberOfIterationsMAA)
        {
            // 1) Calcualte using fine medium and coarse what would be the offset (possible overflow)
            // 2) move const offset from the coarse angles and calculate correct coarse 
            // 3) Calcualting overflow again and offsetting according.

            double[] FineEAValueInDegrees = new double[FineEAValue.Length];
            // Every array is read by the fine length, so the medium and coarse inputs must be at
            // least as long as FineEAValue.
            double[] MediumEAValueInDegrees = new double[MediumEAValue.Length];
            double[] CoarseEAValueInDegrees = new double[CoarseEAValue.Length];
            double[] CoarseEAValueAdjustedForOverFlow;
            bool WasOverFlowDetectedLANLEBEXTempVar;
            double LANLEBEXTempVar;
            double NumberOfIterationsLANLEBEXTempVar;
            double[] CoarseToMediumErrorTempVar;
            double[] FineMATemp;
            double[] FineMAForMAACalc;
            uint[] FineIndexOutMAATemp;
            if (IsEAInCounts)
            {
                for (int i = 0; i < FineEAValue.Length; i++)
                {
                    FineEAValueInDegrees[i] = FineEAValue[i] / FineResolution * 360;
                    MediumEAValueInDegrees[i] = MediumEAValue[i] / MediumResolution * 360;
                    CoarseEAValueInDegrees[i] = CoarseEAValue[i] / CoarseResolution * 360;
                }
            }
            else
            {
                Array.Copy(FineEAValue, FineEAValueInDegrees, FineEAValue.Length);
                Array.Copy(MediumEAValue, MediumEAValueInDegrees, MediumEAValue.Length);
                Array.Copy(CoarseEAValue, CoarseEAValueInDegrees, CoarseEAValue.Length);
            }

            WasOverFlowDetectedLANLEBEX = false;
            WasOverFlowDetectedMAA = false;

            // Infinity marks unset values. The calls below overwrite both whenever they return.
            LANLEBEX = Double.PositiveInfinity;
            MAA = Double.PositiveInfinity;

            NumberOfIterationsLANLEBEX = 0;
            NumberOfIterationsMAA = 0;

            FineIndexOut = new uint[FineEAValue.Length];
            MediumIndexOut = new uint[MediumEAValue.Length];
            CoarseIndexOut = new uint[CoarseEAValue.Length];

            FineMAOut = new double[FineEAValueInDegrees.Length];
            MediumMAOut = new double[MediumEAValueInDegrees.Length];
            CoarseMAOut = new double[CoarseEAValueInDegrees.Length];

            CoarseToMediumErrorArrayBeforeFix = new double[FineEAValueInDegrees.Length];
            CoarseToMediumErrorArrayAfterFix = new double[FineEAValueInDegrees.Length];

            MediumToFineErrorArrayBeforeFix = new double[FineEAValueInDegrees.Length];
            MediumToFineErrorArrayAfterFix = new double[FineEAValueInDegrees.Length];


            // The copies in degrees are passed, with IsEAInCounts false.
            CalculateLANLEBEXUsingNM(false, MediumEAValueInDegrees, CoarseEAValueInDegrees, out MediumMAOut, out CoarseMAOut,
                out CoarseToMediumErrorArrayBeforeFix, out CoarseToMediumErrorArrayAfterFix,
                out WasOverFlowDetectedLANLEBEX, out LANLEBEX, out MediumIndexOut, out CoarseIndexOut, MediumECR, CoarseECR,
                MediumResolution, CoarseResolution, out NumberOfIterationsLANLEBEX);

            //Recalculate CoarseEaInCount :
            CoarseEAValueAdjustedForOverFlow = new double[CoarseEAValue.Length];
            // LANLEBEX from the first call, in coarse electrical degrees, is removed from every
            // coarse sample: coarse 10 with LANLEBEX 30 gives (10 - 30 + 360) % 360 = 340.
            for (int i = 0; i < CoarseEAValue.Length; i++)
            {
                // Removes LANLEBEX, in degrees.
                CoarseEAValueAdjustedForOverFlow[i] =
                    ((CoarseEAValueInDegrees[i] - LANLEBEX + 360) % 360);
            }

            // Repeats the search on the shifted coarse angles. Its medium indices feed the medium
            // mechanical angles below; its offset, flag, iteration count and before-fix errors go
            // into temporaries, and its other outputs are replaced later.
            CalculateLANLEBEXUsingNM(false, MediumEAValueInDegrees, CoarseEAValueAdjustedForOverFlow, out MediumMAOut, out CoarseMAOut,
                out CoarseToMediumErrorTempVar, out CoarseToMediumErrorArrayAfterFix,
                out WasOverFlowDetectedLANLEBEXTempVar, out LANLEBEXTempVar,
                out MediumIndexOut, out CoarseIndexOut, MediumECR, CoarseECR, MediumResolution, CoarseResolution,
                out NumberOfIterationsLANLEBEXTempVar);

            FineIndexOutMAATemp = new uint[FineEAValueInDegrees.Length];
            FineMATemp = new double[FineEAValueInDegrees.Length];
            FineMAForMAACalc = new double[FineEAValueInDegrees.Length];

            for (int i = 0; i < FineEAValueInDegrees.Length; i++)
            {
                // Gives the medium mechanical angle per sample, which becomes the coarse track of
                // the next call: electrical 90 in cycle 3 of MediumECR 8 gives 146.25 degrees.
                FineMATemp[i] = (MediumEAValueInDegrees[i] / 360 + MediumIndexOut[i]) * (360.0 / MediumECR);
                FineMAForMAACalc[i] = FineMATemp[i];
            }

            // Matches fine against the medium mechanical angle with CoarseECR 1, so the one-cycle
            // search in IndexCalc resolves only the fine index. MediumResolution in the coarse
            // slot only scales a counts round trip, and the angle and index outputs of this call
            // are overwritten in the final loop.
            CalculateLANLEBEXUsingNM(false, FineEAValueInDegrees, FineMAForMAACalc, out FineMAOut, out MediumMAOut,
                out MediumToFineErrorArrayBeforeFix, out MediumToFineErrorArrayAfterFix,
                out WasOverFlowDetectedMAA, out MAA, out FineIndexOut, out FineIndexOutMAATemp, FineECR, 1,
                FineResolution, MediumResolution, out NumberOfIterationsMAA);

            // The offset returned by the call above is scaled by the fine ECR (through the coarse
            // ECR of 1). It is then multiplied by MediumECR, and that result is carried into LANLEBEX
            // scaled by CoarseECR/MediumECR.
            MAA = MAA * MediumECR;
            // Worked numbers: MAA 0.5 from the call and MediumECR 8 give MAA 4, and with CoarseECR
            // 2 LANLEBEX then grows by 4 / 8 * 2 = 1.
            LANLEBEX += MAA / MediumECR * CoarseECR;

            // Phase etracting:
            for (int i = 0; i < FineEAValueInDegrees.Length; i++)
            {
                // Both offsets are removed with the same +360 modulo wrap before NMO resolves the
                // three indices for this sample. The type passed to NMO is fixed to "Blue", so its
                // error path is not taken.
                double MediumMA = (MediumEAValueInDegrees[i] - MAA + 360) % 360;
                double CoarseMA = (CoarseEAValueInDegrees[i] - LANLEBEX + 360) % 360;

                NMO("Blue", false, FineECR, MediumECR, CoarseECR, FineEAValueInDegrees[i], MediumMA, CoarseMA,
                    FineResolution, MediumResolution, CoarseResolution, out FineIndexOut[i], out MediumIndexOut[i],
                    out CoarseIndexOut[i]);
                // These mechanical angles replace those returned by the three calls above.
                FineMAOut[i] = (FineEAValueInDegrees[i] / 360 + FineIndexOut[i]) * (360.0 / FineECR);
                MediumMAOut[i] = (MediumMA / 360 + MediumIndexOut[i]) * (360.0 / MediumECR);
                CoarseMAOut[i] = (CoarseMA / 360 + CoarseIndexOut[i]) * (360.0 / CoarseECR);

                // After-fix errors are recomputed from the final angles and wrapped into
                // -180..180, replacing what the calls wrote. The before-fix arrays keep the values
                // from the first and third calls.
                CoarseToMediumErrorArrayAfterFix[i] = CoarseMAOut[i] - MediumMAOut[i];
                if (CoarseToMediumErrorArrayAfterFix[i] < -180)
                {
                    CoarseToMediumErrorArrayAfterFix[i] += 360;
                }
                else if (CoarseToMediumErrorArrayAfterFix[i] > 180)
                {
                    CoarseToMediumErrorArrayAfterFix[i] -= 360;
                }

                MediumToFineErrorArrayAfterFix[i] = MediumMAOut[i] - FineMAOut[i];
                if (MediumToFineErrorArrayAfterFix[i] < -180)
                {
                    MediumToFineErrorArrayAfterFix[i] += 360;
                }
                else if (MediumToFineErrorArrayAfterFix[i] > 180)
                {
                    MediumToFineErrorArrayAfterFix[i] -= 360;
                }
            }
        }

        /// <summary>
        /// Returns the XOR of the first Length bytes of Buffer, the same checksum each frame builds
        /// inline: 0xB0 ^ 0x0B = 0xBB. Length 0 gives 0, and a Length past the array end throws.
        /// </summary>
        private byte Buffer_Checksum(byte[] Buffer, uint Length)
        {
            uint ChksmCalc = 0;
            for (uint i = 0; i < Length; i++)
            {
                ChksmCalc = ChksmCalc ^ ((uint)Buffer[i]);
            }

            return (byte)(ChksmCalc & 0xFF);
        }

        /// <summary>
        /// Reads a signed 32-bit tacho value with command 0x16 and needs firmware 3.7 or later;
        /// older firmware shows a debug message box and returns false. Tacho is -1 on every
        /// failure, but -1 is also a valid reading, so the return value is the only success signal.
        /// </summary>
        public bool ReadTacho(out int Tacho)
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            Tacho = -1;
            if (firmwareVersion < 3.7)
            {
                MessageBox.Show("Call ReadTacho() for pre- 3.7 FW", "DEBUG TRAP");
                return false;
            }

            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x16;
            TransmitBuffer[2] = (byte)((TransmitBuffer[0]) ^ (TransmitBuffer[1]));

            try
            {
                int ActualReceiveBytes = SendWithResponse(3, 7, 100, 80);

                if (!ParseResponse(ActualReceiveBytes))
                {
                    return false;
                }


                // Handaling actual respose.
                if ((ActualReceiveBytes == 7) && (ReceiveBuffer[6] ==
                                                  ((ReceiveBuffer[0]) ^ (ReceiveBuffer[1]) ^ (ReceiveBuffer[2]) ^
                                                   (ReceiveBuffer[3]) ^ (ReceiveBuffer[4]) ^ (ReceiveBuffer[5]))))
                {
                    // Bytes 2 to 5 come high byte first and are read as Int32 after the in-place
                    // reverse, so FF FF FF FE gives -2.
                    Array.Reverse(ReceiveBuffer, 2, 4);
                    Tacho = BitConverter.ToInt32(ReceiveBuffer, 2);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes bitMap into flags. Only firmware exactly 3.7 with revision below 40 uses the
        /// five-bit layout; every other version maps bit 0 to bITEnabled and leaves the other four
        /// fields unchanged. Example in the old layout: bitMap 5 (bits 0 and 2) turns excitation
        /// on, BIT off, type CFME, and reset line and swap off.
        /// </summary>
        private void BITMap__Update_class_members()
        {
            if (3.7 == firmwareVersion && firmwareRevision < 40)
            {
                excitationEnabled = (bitMap & 1) == 1;
                bITEnabled = (bitMap & 2) == 2;
                bITType = ((bitMap & 4) == 4) ? "CFME" : "CFEL";
                resetLineEnabled = (bitMap & 8) == 8;
                swapCoarseAtNM = (bitMap & 16) == 16;
            }
            else
            {
                bITEnabled = (bitMap & 1) == 1;
            }
        }

        /// <summary>
        /// Reads Parameter.Bitmap and keeps only byte 5 of the 7-byte reply in bitMap. It does not
        /// decode the value, so BITMap__Update_class_members has to run afterwards.
        /// </summary>
        private bool GetBITMap()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0B;
            // Same request as the catalog read with a different parameter code.
            TransmitBuffer[2] = (byte)Parameter.Bitmap;
            TransmitBuffer[3] = (byte)((TransmitBuffer[0]) ^ (TransmitBuffer[1]) ^ (TransmitBuffer[2]));

            try
            {
                int ActualReceiveBytes = SendWithResponse(4, 7, 100, 80);

                if (!ParseResponse(ActualReceiveBytes))
                {
                    return false;
                }

                // Handaling actual respose.
                if ((ActualReceiveBytes != 7) || (ReceiveBuffer[6] !=
                                                  ((ReceiveBuffer[0]) ^ (ReceiveBuffer[1]) ^ (ReceiveBuffer[2]) ^
                                                   (ReceiveBuffer[3]) ^
                                                   (ReceiveBuffer[4]) ^ (ReceiveBuffer[5]))))
                {
                    return false;
                }

                bitMap = ReceiveBuffer[5];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the same parameter through ReadParameterValue_UINT16 and keeps only its low byte,
        /// so 0x0105 gives 5. bitMap is set only when that byte equals ExpectedValue; a failed read
        /// or a mismatch returns false and leaves bitMap as it was.
        /// </summary>
        private bool GetBITMap(byte ExpectedValue)
        {
            byte paramLocation = (byte)Parameter.Bitmap;
            byte RegValue = 0xFF;
            ushort Value = 0xFF;
            if (ReadParameterValue_UINT16(paramLocation, ref Value) == false)
            {
                return false;
            }

            RegValue = (byte)Value;

            if (RegValue != ExpectedValue)
            {
                return false;
            }

            bitMap = RegValue;
            return true;
        }

        /// <summary>
        /// Decodes bitMask into test flags. The layout for firmware 3.7 with revision below 40
        /// reads bits 0 to 7. Every other version ignores bit 2, forces shaftMovementTest on and
        /// leaves reportBITinSSiEna unchanged. Example in the old layout: bitMask 0x12 (bits 1 and
        /// 4) turns on only radiusTest and coarseToFineErrorTest.
        /// </summary>
        private void BITMask__Update_class_members()
        {
            if (3.7 == firmwareVersion && firmwareRevision < 40)
            {
                memoryInconsistencyTest = (bitMask & 1) == 1;
                radiusTest = (bitMask & 2) == 2;
                shaftMovementTest = (bitMask & 4) == 4;
                switchingTest = (bitMask & 8) == 8;
                coarseToFineErrorTest = (bitMask & 16) == 16;
                sectionTest = (bitMask & 32) == 32;
                vddTest = (bitMask & 64) == 64;
                reportBITinSSiEna = (bitMask & 128) == 128;
            }
            else
            {
                memoryInconsistencyTest = (bitMask & 1) == 1;
                radiusTest = (bitMask & 2) == 2;
                shaftMovementTest = true;
                switchingTest = (bitMask & 8) == 8;
                coarseToFineErrorTest = (bitMask & 16) == 16;
                sectionTest = (bitMask & 32) == 32;
                vddTest = (bitMask & 64) == 64;
            }
        }

        /// <summary>
        /// Reads Parameter.BITMask, where bytes 4 and 5 of the reply form the 16-bit mask high byte
        /// first, so 01 20 gives 0x0120. Like GetBITMap it stores only the raw value, and
        /// BITMask__Update_class_members decodes it.
        /// </summary>
        private bool GetBITMask()
        {
            Clear_TransmitBuffer();
            Clear_ReceiveBuffer();

            encoderBridge.DiscardInBuffer();
            encoderBridge.DiscardOutBuffer();

            TransmitBuffer[0] = 0xB0;
            TransmitBuffer[1] = 0x0B;
            TransmitBuffer[2] = (byte)Parameter.BITMask;
            TransmitBuffer[3] = (byte)((TransmitBuffer[0]) ^ (TransmitBuffer[1]) ^ (TransmitBuffer[2]));

            try
            {
                int ActualReceiveBytes = SendWithResponse(4, 7, 100, 80);

                if (!ParseResponse(ActualReceiveBytes))
                {
                    return false;
                }


                // Handaling actual respose.
                if ((ActualReceiveBytes != 7) || (ReceiveBuffer[6] !=
                                                  ((ReceiveBuffer[0]) ^ (ReceiveBuffer[1]) ^ (ReceiveBuffer[2]) ^
                                                   (ReceiveBuffer[3]) ^
                                                   (ReceiveBuffer[4]) ^ (ReceiveBuffer[5]))))
                {
                    return false;
                }

                Array.Reverse(ReceiveBuffer, 4, 2);
                bitMask = BitConverter.ToUInt16(ReceiveBuffer, 4);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets bitMask only when the value read through ReadParameterValue_UINT16 equals
        /// ExpectedValue. A failed read or a mismatch returns false and leaves bitMask unchanged.
        /// </summary>
        private bool GetBITMask(ushort ExpectedValue)
        {
            byte paramLocation = (byte)Parameter.BITMask;
            ushort Value = 0xFFFF;
            if (ReadParameterValue_UINT16(paramLocation, ref Value) == false)
            {
                return false;
            }

            if (Value != ExpectedValue)
            {
                return false;
            }

            bitMask = Value;
            return true;
        }
    }
}
