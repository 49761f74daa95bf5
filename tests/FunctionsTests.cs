using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using QuateTec;
using Xunit;

namespace Tests
{
    public class FunctionsTests
    {
        /// <summary>
        /// Job 19: whole versions compare as numbers, the part after the dot as the integer written
        /// there (4.12 is after 4.9); the resolution-bit rules hold only on their own versions.
        /// </summary>
        [Fact]
        public void FirmwareComparisons()
        {
            Assert.True(Functions.FW_A__More_Than__FW_B(5.0, 4.9));
            Assert.False(Functions.FW_A__More_Than__FW_B(3.8, 4.3));
            Assert.True(Functions.FW_A__More_Than__FW_B(4.12, 4.9));
            Assert.False(Functions.FW_A__More_Than__FW_B(4.0, 4.1));
            Assert.False(Functions.FW_A__More_Than__FW_B(4.3, 4.3));
            Assert.True(Functions.FW_A__More_Or_Equal__FW_B(4.3, 4.3));
            Assert.False(Functions.FW_A__More_Or_Equal__FW_B(4.2, 4.3));

            Assert.True(Functions.is_386_AdditionalResolutionBits_supported(3.8, 6));
            Assert.True(Functions.is_386_AdditionalResolutionBits_supported(3.8, 990));
            Assert.False(Functions.is_386_AdditionalResolutionBits_supported(3.8, 991));
            Assert.False(Functions.is_386_AdditionalResolutionBits_supported(3.9, 6));
            Assert.True(Functions.is_QR_AdditionalResolutionBits_supported(4.3, 3));
            Assert.False(Functions.is_QR_AdditionalResolutionBits_supported(4.3, 2));
            Assert.False(Functions.is_QR_AdditionalResolutionBits_supported(4.4, 5));
        }

        /// <summary>
        /// Job 19: a quarter turn at 4096 counts is 1024 counts and back; a full turn of counts is
        /// out of range; K volts per count gives millivolts.
        /// </summary>
        [Fact]
        public void CountAndDegreeConversions()
        {
            Assert.Equal(1024.0, Functions.degrees_2_doublecounts(90, 4096));
            Assert.Equal(90.0, Functions.counts_2_degrees(1024u, 4096));
            Assert.Equal(180.0439453125, Functions.counts_2_degrees(2048.5, 4096));
            Assert.Throws<Exception>(() => Functions.counts_2_degrees(4096u, 4096));
            Assert.Throws<Exception>(() => Functions.counts_2_degrees(4096.0, 4096));
            Assert.Equal(1500.0, Functions.cnt_2_mV(3, 0.5));
            Assert.Equal(-750.0, Functions.cnt_2_mV(-1.5, 0.5));
        }

        /// <summary>
        /// Job 19: halves round away from zero; the unsigned form refuses negatives and the signed
        /// form values beyond int.
        /// </summary>
        [Fact]
        public void DoubleToNearest_RoundsHalvesAwayFromZero()
        {
            Assert.Equal(0, Functions.DoubleToNearestSignedInt(0.0));
            Assert.Equal(3, Functions.DoubleToNearestSignedInt(2.5));
            Assert.Equal(2, Functions.DoubleToNearestSignedInt(2.4));
            Assert.Equal(-3, Functions.DoubleToNearestSignedInt(-2.5));
            Assert.Equal(-1, Functions.DoubleToNearestSignedInt(-1.4));
            Assert.Throws<OverflowException>(() => Functions.DoubleToNearestSignedInt(3e9));

            Assert.Equal(3u, Functions.DoubleToNearestUnsignedInt(2.5));
            Assert.Equal(2u, Functions.DoubleToNearestUnsignedInt(2.4));
            Assert.Throws<Exception>(() => Functions.DoubleToNearestUnsignedInt(-1.0));
        }

        /// <summary>
        /// Job 19: 10000 counts at 4096 a turn are 2 turns and 1808 counts, 158.90625 degrees.
        /// </summary>
        [Fact]
        public void Parse_MT_counts_SplitsTurnsFromSingleTurn()
        {
            Functions.Parse_MT_counts(10000, 4096, out uint turns, out uint single, out double degrees);

            Assert.Equal(2u, turns);
            Assert.Equal(1808u, single);
            Assert.Equal(158.90625, degrees);
        }

        /// <summary>
        /// Job 19: up to four characters pack one byte each, first character highest; the catalog
        /// name joins the unpacked parts with dashes, skipping zeros, and a second postfix without
        /// a first is refused.
        /// </summary>
        [Fact]
        public void CatalogName_PacksAndUnpacksCharacters()
        {
            Assert.Equal(0x4142u, Functions.str2num("AB"));
            Assert.Equal(0x41533339u, Functions.str2num("AS39"));
            Assert.Equal("AS39", Functions.num2str(0x41533339));
            Assert.Equal("AB", Functions.num2str(0x00410042));
            Assert.Null(Functions.num2str(0));

            Assert.Equal("AS39-AB-X", Functions.Generate_CAT_name("AS39", Functions.str2num("AB"), Functions.str2num("X")));
            Assert.Equal("AS39", Functions.Generate_CAT_name("AS39", 0, 0));
            Assert.Throws<ArgumentException>(() => Functions.Generate_CAT_name("AS39", 0, 5));
            Assert.Equal("BLUE-X", Functions.Generate_CAT_name(Functions.str2num("BLUE"), 0, Functions.str2num("X"), 0));
            Assert.Null(Functions.Generate_CAT_name(0, 0, 0, 0));
        }

        /// <summary>
        /// Job 19: the shipped App.config sets ZeroTo360, so the angle shows as it is, with more
        /// decimals for more resolution bits.
        /// </summary>
        [Fact]
        public void AngleText_UnderShippedConfig_ShowsZeroTo360WithDecimalsByResolution()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("1,234.568", Functions.AP_degreess__2__Text_presentation(1234.56789, 18));
                Assert.Equal("1,234.5679", Functions.AP_degreess__2__Text_presentation(1234.56789, 21));
                Assert.Equal("1,234.56789", Functions.AP_degreess__2__Text_presentation(1234.56789, 22));
                Assert.Equal("1,234.567890", Functions.AP_degreess__2__Text_presentation(1234.56789, 23));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        /// <summary>
        /// Job 19: only the first NumberOfBytes bytes, in hex, tab between them.
        /// </summary>
        [Fact]
        public void Buffer_2_String_JoinsHexBytesWithTabs()
        {
            Assert.Equal("A\tFF", Functions.Buffer_2_String(new byte[] { 0x0A, 0xFF, 0x01 }, 2));
        }

        /// <summary>
        /// Job 19: a log written over a longer one replaces it, one "key\tvalue" line per entry.
        /// </summary>
        [Fact]
        public void Create_Log_ReplacesAnOlderLongerLog()
        {
            MethodInfo createLog = typeof(Functions).GetMethod("Create_Log", BindingFlags.Static | BindingFlags.NonPublic,
                null, new[] { typeof(string), typeof(List<KeyValuePair<string, object>>) }, null);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            try
            {
                createLog.Invoke(null, new object[] { file, new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("SerialNumber", 123456),
                    new KeyValuePair<string, object>("Identifier", 10905),
                } });
                createLog.Invoke(null, new object[] { file, new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("A", 1),
                } });

                Assert.Equal("A\t1\n", File.ReadAllText(file));
            }
            finally { File.Delete(file); }
        }
    }
}
