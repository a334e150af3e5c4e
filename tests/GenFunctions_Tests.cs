/*
 * Pins the behaviour of the GenFunctions_cls string and date helpers with fixed inputs. These
 * cover trimming and quote doubling, stripping characters, zero padding, the ISO-style translate
 * functions, and FormatDateTime with and without a type code.
 */
using System;
using System.IO;
using NorleLor;
using Xunit;

namespace NorleLor.Tests
{
    public class GenFunctions_Tests
    {
        /// <summary>
        /// The 5 milliseconds must show as ".005" in the millisecond form, zero-padded to three
        /// digits.
        /// </summary>
        private static readonly DateTime dtmSample = new DateTime(2024, 3, 7, 14, 5, 9, 5);

        [Fact]
        public void StringHelpers_TrimQuotePadAndStrip()
        {
            Assert.Equal("O''Neil", GenFunctions_cls.ReplaceStr1(" O'Neil "));
            // Letters, digits, dot and underscore stay; the hyphen, space and exclamation mark go.
            Assert.Equal("abc.t_xt", "a-b c.t_xt!".RemoveSpecialCharacters());
            Assert.Equal("07", GenFunctions_cls.MakeString("7", 2));
            // A value already longer than the length is returned whole, not cut.
            Assert.Equal("123", GenFunctions_cls.MakeString("123", 2));
            Assert.Equal(Directory.GetCurrentDirectory(), GenFunctions_cls.GetApplicationPath());
        }

        [Fact]
        public void Translate_FormatsDateTimeAndMilliseconds()
        {
            Assert.Equal("2024-03-07", GenFunctions_cls.TranslateDate(dtmSample));
            Assert.Equal("2024-03-07 14:05:09", GenFunctions_cls.TranslateDateTime("2024-03-07 14:05:09"));
            Assert.Equal("2024-03-07 14:05:09.005", GenFunctions_cls.TranslateDateTime_Millseconds(dtmSample));
        }

        [Fact]
        public void Translate_UnparsableGivesTodayAndNullGivesNull()
        {
            string strToday = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Equal(strToday, GenFunctions_cls.TranslateDate("not a date"));
            // Only the date part can be checked, since the time is taken when the call runs; the
            // millisecond form is checked by its shape alone.
            Assert.StartsWith(strToday + " ", GenFunctions_cls.TranslateDateTime("not a date"));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$", GenFunctions_cls.TranslateDateTime_Millseconds("not a date"));
            Assert.Null(GenFunctions_cls.TranslateDate(null));
            Assert.Null(GenFunctions_cls.TranslateDateTime(null));
            Assert.Null(GenFunctions_cls.TranslateDateTime_Millseconds(null));
        }

        /// <summary>
        /// With type "TT" the 12-hour patterns gain " PM" for 14:05, and "mm", which is not one of
        /// the listed time forms, gives the full 24-hour time.
        /// </summary>
        [Theory]
        [InlineData("HH:mm:ss", "14:05:09")]
        [InlineData("HH:mm", "14:05")]
        [InlineData("hh:mm:ss", "02:05:09 PM")]
        [InlineData("hh:mm", "02:05 PM")]
        [InlineData("HHmm", "1405")]
        [InlineData("HHmmss", "140509")]
        [InlineData("hhmm", "0205 PM")]
        [InlineData("hhmmss", "020509 PM")]
        [InlineData("mm", "14:05:09")]
        public void FormatDateTime_TimeOnlyPatterns(string strFormat, string strExpected)
        {
            Assert.Equal(strExpected, GenFunctions_cls.FormatDateTime(dtmSample, strFormat, "TT"));
        }

        [Fact]
        public void FormatDateTime_DateAndDateTime()
        {
            Assert.Equal("07/03/2024", GenFunctions_cls.FormatDateTime(dtmSample, "dd/MM/yyyy", "DT"));
            Assert.Equal("07.03.2024 14:05", GenFunctions_cls.FormatDateTime(dtmSample, "dd.MM.yyyy HH:mm"));
            Assert.Equal("2024-03-07 14:05:09", GenFunctions_cls.FormatDateTime(dtmSample, "yyyy-MM-dd HH:mm:ss", "DTS"));
            Assert.Equal("20240307", GenFunctions_cls.FormatDateTime(dtmSample, "yyyyMMdd", "DT"));
            Assert.Equal("20240307140509", GenFunctions_cls.FormatDateTime(dtmSample, "yyyyMMddHHmmss"));
        }

        [Fact]
        public void FormatDateTime_UnknownTypeOrBadInputGivesInputText()
        {
            // An unknown type code such as "XX" gives the input text back unchanged, even though
            // the text is a valid date.
            Assert.Equal("2024-03-07", GenFunctions_cls.FormatDateTime("2024-03-07", "dd/MM/yyyy", "XX"));
            Assert.Equal("not a date", GenFunctions_cls.FormatDateTime("not a date", "dd/MM/yyyy", "DT"));
            Assert.Null(GenFunctions_cls.FormatDateTime(null));
        }
    }
}
