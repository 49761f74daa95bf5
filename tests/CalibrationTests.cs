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
    }
}
