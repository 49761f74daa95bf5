using System;
using QuateTec;
using Xunit;

namespace Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// Job 17: the offsets come back with the sign that moves the circle's centre to zero.
        /// </summary>
        [Fact]
        public void CalculateOffsets_FindsCentreAndRadiusOfDisplacedCircle()
        {
            const double sineCentre = 120, cosineCentre = -75, radius = 1000, finalStep = 0.01;
            var sine = new double[360];
            var cosine = new double[360];
            for (int i = 0; i < 360; i++)
            {
                sine[i] = sineCentre + radius * Math.Sin(i * Math.PI / 180);
                cosine[i] = cosineCentre + radius * Math.Cos(i * Math.PI / 180);
            }

            Assert.True(BriraTor.CalculateOffsets(sine, cosine, finalStep,
                out double sineOffset, out double cosineOffset, out double finalRadius));

            Assert.InRange(sineOffset, -sineCentre - finalStep, -sineCentre + finalStep);
            Assert.InRange(cosineOffset, -cosineCentre - finalStep, -cosineCentre + finalStep);
            Assert.InRange(finalRadius, radius - finalStep, radius + finalStep);
        }

        /// <summary>
        /// Electrical degrees of a channel of ecr cycles a turn at the samples 10i+3 mechanical
        /// degrees, where it reads error(i) mechanical degrees ahead.
        /// </summary>
        static double[] Turn(int n, double ecr, Func<int, double> error)
        {
            var ea = new double[n];
            for (int i = 0; i < n; i++)
            {
                ea[i] = (((i * 10 + 3) + error(i)) * ecr % 360 + 360) % 360;
            }
            return ea;
        }

        /// <summary>
        /// Job 17: at 200 degrees of a turn, fine cycle 17 at 280 electrical degrees (2800 of 3600
        /// counts) and coarse cycle 1 at 240 (480 of 720 counts).
        /// </summary>
        [Fact]
        public void IndexCalc_InCounts_FindsTheCyclesOfAnAngle()
        {
            BriraTor.IndexCalc(3600, 720, 32, 3, 2800, 480, out uint fineIndex, out uint coarseIndex);

            Assert.Equal(17u, fineIndex);
            Assert.Equal(1u, coarseIndex);
        }

        /// <summary>
        /// Job 17: a coarse reading a little off, across the fine cycle edge at 0/360 degrees, still
        /// gives the fine cycle the fine angle belongs to. At 0.1 degrees the coarse reads 359.7
        /// (its last cycle): fine cycle 0, not 31; at 359.9 it reads 0.6: fine cycle 31, not 0.
        /// </summary>
        [Fact]
        public void IndexCalc_InDegrees_WrapsTheFineCycleAtTheTurnEdge()
        {
            BriraTor.IndexCalc(32, 3, 3.2, 359.7, out uint fineIndex, out uint coarseIndex);
            Assert.Equal(0u, fineIndex);
            Assert.Equal(2u, coarseIndex);

            BriraTor.IndexCalc(32, 3, 356.8, 0.6, out fineIndex, out coarseIndex);
            Assert.Equal(31u, fineIndex);
            Assert.Equal(0u, coarseIndex);
        }

        /// <summary>
        /// Job 17: LANLEBEX is the coarse channel's offset in coarse electrical degrees. A steady
        /// offset comes out at once; one at the edge of the index step (5.625, samples +-0.4)
        /// needs trial offsets removed first; a coarse error spread over the whole step (0.625
        /// degrees apart) never settles and ends in overflow after a full turn of trials.
        /// </summary>
        [Fact]
        public void CalculateLANLEBEXUsingNM_FindsTheCoarseOffset()
        {
            double[] fineMA, coarseMA, before, after;
            bool overflow;
            double lanlebex, iterations;
            uint[] fineIndex, coarseIndex;
            double[] fine = Turn(36, 32, i => 0);

            BriraTor.CalculateLANLEBEXUsingNM(false, fine, Turn(36, 3, i => 2.0 / 3), out fineMA, out coarseMA,
                out before, out after, out overflow, out lanlebex, out fineIndex, out coarseIndex, 32, 3, 4096, 4096, out iterations);
            Assert.Equal(2.0, lanlebex, 9);
            Assert.Equal(0, iterations);
            Assert.False(overflow);
            Assert.Equal(2.0 / 3, before[20], 9);
            Assert.Equal(203.0, fineMA[20], 9);
            Assert.Equal(18u, fineIndex[20]);
            Assert.Equal(1u, coarseIndex[20]);

            // The same in counts: 4096 a fine cycle, 2048 a coarse one.
            double[] coarse = Turn(36, 3, i => (5.625 + (i % 2 == 0 ? 0.4 : -0.4)) / 3);
            for (int i = 0; i < 36; i++) { fine[i] *= 4096 / 360.0; coarse[i] *= 2048 / 360.0; }
            BriraTor.CalculateLANLEBEXUsingNM(true, fine, coarse, out fineMA, out coarseMA,
                out before, out after, out overflow, out lanlebex, out fineIndex, out coarseIndex, 32, 3, 4096, 2048, out iterations);
            Assert.Equal(5.625, lanlebex, 9);
            Assert.Equal(1, iterations);
            Assert.False(overflow);

            BriraTor.CalculateLANLEBEXUsingNM(false, Turn(36, 32, i => 0), Turn(36, 3, i => i % 6 * 0.625), out fineMA, out coarseMA,
                out before, out after, out overflow, out lanlebex, out fineIndex, out coarseIndex, 32, 3, 4096, 4096, out iterations);
            Assert.True(overflow);
            Assert.Equal(360, iterations);
        }

        /// <summary>
        /// Job 17: fine (32 cycles), medium (7) and coarse (3) in counts of their own resolutions;
        /// the medium channel is 0.5 mechanical degrees ahead, the coarse 2. MAA is the medium
        /// offset (3.5 medium electrical degrees), LANLEBEX the coarse one (6), and with both
        /// removed every sample resolves to its angle.
        /// </summary>
        [Fact]
        public void CalculateLANLEBEXAndMAAUsingNMTwice_FindsMediumAndCoarseOffsets()
        {
            double[] fine = Turn(36, 32, i => 0), medium = Turn(36, 7, i => 0.5), coarse = Turn(36, 3, i => 2);
            for (int i = 0; i < 36; i++) { fine[i] *= 4096 / 360.0; medium[i] *= 2048 / 360.0; coarse[i] *= 1024 / 360.0; }

            BriraTor.CalculateLANLEBEXAndMAAUsingNMTwice(true, fine, medium, coarse,
                out double[] fineMA, out double[] mediumMA, out double[] coarseMA,
                out double[] _, out double[] _, out double[] _, out double[] _,
                out bool overflowLANLEBEX, out bool overflowMAA, out double lanlebex, out double maa,
                out uint[] fineIndex, out uint[] mediumIndex, out uint[] coarseIndex,
                32, 7, 3, 4096, 2048, 1024, out double _, out double _);

            Assert.False(overflowLANLEBEX);
            Assert.False(overflowMAA);
            Assert.Equal(6.0, lanlebex, 9);
            Assert.Equal(3.5, maa, 9);
            for (int i = 0; i < 36; i++)
            {
                Assert.Equal(i * 10 + 3, fineMA[i], 9);
                Assert.Equal(i * 10 + 3, mediumMA[i], 9);
                Assert.Equal(i * 10 + 3, coarseMA[i], 9);
            }
            Assert.Equal(new uint[] { 18, 3, 1 }, new[] { fineIndex[20], mediumIndex[20], coarseIndex[20] });
        }
    }
}
