/*
 * Fixes the behaviour of the static helpers in dto and the encryption helpers in DSecurity. It
 * covers date strings and their invalid forms, number parsing that accepts a comma or a dot,
 * pattern formatting and clipped substrings, empty values for each type, converters,
 * language-dependent translation and exception message chains. The encryption round trips must
 * fail to give back the text when a key or password differs. dto.Language is static, so the
 * translation test puts it back in finally.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using CaldeVio;
using Xunit;

namespace AzGetOrders.Tests
{
    public class DtoTests
    {
        [Fact]
        public void DateTextRules()
        {
            DateTime d = new DateTime(2024, 2, 29, 13, 5, 59);
            // DToS writes yyyyMMddHHmmss, and SToD reads the same text back to the exact same
            // value.
            Assert.Equal("20240229130559", dto.DToS(d));
            Assert.Equal(d, dto.SToD(dto.DToS(d)));
            // a date-only string is read as midnight
            Assert.Equal(new DateTime(2024, 2, 29), dto.SToD("20240229"));
            // Text of the wrong length, text with non-digits, and an impossible month such as 13
            // give DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, dto.SToD("2024"));
            Assert.Equal(DateTime.MinValue, dto.SToD("abcdefgh"));
            Assert.Equal(DateTime.MinValue, dto.SToD("20241340"));
            // DToC pads the year to four digits and drops the time. CToD reads only the date part,
            // so 235959 is ignored.
            Assert.Equal("00050307", dto.DToC(new DateTime(5, 3, 7)));
            Assert.Equal(new DateTime(2024, 3, 7), dto.CToD("20240307235959"));
            Assert.Equal(DateTime.MinValue, dto.CToD("202403"));
            // A null string gives a value that IsDateTimeEmpty treats as empty.
            Assert.True(dto.IsDateTimeEmpty(dto.CToD(null)));
        }

        [Fact]
        public void NumberParsersTakeCommaOrDotButNoThousands()
        {
            // A padded " 1,5 " still parses, and the comma is read as the decimal point, giving
            // 1.5.
            Assert.True(dto.dTP(" 1,5 ", out double d) && d == 1.5);
            Assert.True(dto.dcTP("-2.25", out decimal m) && m == -2.25m);
            // Mixing a comma with a dot, or grouping digits with a space, fails, so thousands
            // separators are rejected.
            Assert.False(dto.dTP("1,234.5", out d));
            Assert.False(dto.dcTP("1 234", out m));
            // dVal and dcVal return 0 for text that does not parse.
            Assert.Equal(0, dto.dVal("x"));
            Assert.Equal(3.5m, dto.dcVal("3,5"));
        }

        [Fact]
        public void FormatAndSubString()
        {
            // Each 0 or 9 in the pattern takes the next input character. Output stops where the
            // input runs out, so "123" drops the rest of the pattern. Input beyond the pattern is
            // cut off, as in 12/34.
            Assert.Equal("123-45-67", dto.FormatString("000-00-00", "1234567"));
            Assert.Equal("123", dto.FormatString("000-00-00", "123"));
            Assert.Equal("12/34", dto.FormatString("99/99", "123456"));
            // SubString clips the length at the end of the text. It returns empty for a start at
            // or past the end, a negative start, a zero length or null text.
            Assert.Equal("cdef", dto.SubString("abcdef", 2, 10));
            Assert.Equal("cd", dto.SubString("abcdef", 2, 2));
            Assert.Equal("ef", dto.SubString("abcdef", 4));
            Assert.Equal("", dto.SubString("abcdef", 6));
            Assert.Equal("", dto.SubString("abcdef", -1));
            Assert.Equal("", dto.SubString("abcdef", 1, 0));
            Assert.Equal("", dto.SubString(null, 0));
        }

        [Fact]
        public void EmptyValuesByType()
        {
            // Null, blank text, DBNull, false, a zero char or number, MinValue and Guid.Empty all
            // count as empty, and a plain object does not.
            foreach (object o in new object[] { null, " ", DBNull.Value, false, (char)0, 0, 0L, 0.0, 0m, DateTime.MinValue, Guid.Empty })
                Assert.True(dto.IsEmpty(o), "empty: " + o);
            foreach (object o in new object[] { "a", true, 1, -1L, 0.5, 1m, DateTime.Today, Guid.NewGuid(), new object() })
                Assert.False(dto.IsEmpty(o), "not empty: " + o);
            // GetEmpty gives the matching empty value for value types and string, and null for
            // nullable and reference types.
            Assert.Equal("", dto.GetEmpty(typeof(string)));
            Assert.Equal(false, dto.GetEmpty(typeof(bool)));
            Assert.Equal(0, dto.GetEmpty(typeof(int)));
            Assert.Equal(0m, dto.GetEmpty(typeof(decimal)));
            Assert.Equal(DateTime.MinValue, dto.GetEmpty(typeof(DateTime)));
            Assert.Null(dto.GetEmpty(typeof(int?)));
            Assert.Null(dto.GetEmpty(typeof(object)));
        }

        [Fact]
        public void Converters()
        {
            Assert.Equal(0m, dto.ToDecimal(null));
            Assert.Equal(1.5m, dto.ToDecimal(1.5));
            Assert.Equal(7m, dto.ToDecimal(7));
            // The integer converters truncate toward zero, so 2.9 gives 2, -2.9 gives -2 and 3.7
            // gives 3.
            Assert.Equal(2, dto.ToInt32(2.9));
            Assert.Equal(-2, dto.ToInt32(-2.9));
            Assert.Equal(12, dto.ToInt32("12"));
            Assert.Equal((short)3, dto.ToInt16(3.7));
            Assert.Equal(5L, dto.ToInt64(5));
            // ToBool treats null and numeric zero as false and any other number as true. It parses
            // text strictly, so "yes" throws.
            Assert.False(dto.ToBool(null));
            Assert.False(dto.ToBool(0m));
            Assert.True(dto.ToBool(-3));
            Assert.True(dto.ToBool("True"));
            Assert.Throws<FormatException>(() => dto.ToBool("yes"));
        }

        [Fact]
        public void TranslateFollowsLanguage()
        {
            try
            {
                // A padded, mixed-case " Ru " still picks the second text, and any other language
                // such as DE gives the first.
                dto.Language = " Ru ";
                Assert.Equal("Да", dto.Translate("Yes", "Да"));
                dto.Language = "DE";
                Assert.Equal("Yes", dto.Translate("Yes", "Да"));
            }
            finally
            {
                dto.Language = "EN";
            }
        }

        [Fact]
        public void ExceptionMessageAndDaysInMonth()
        {
            Exception e = new Exception("a", new InvalidOperationException("b", new Exception("c")));
            // The messages of the exception and of each inner exception are joined with " / ".
            Assert.Equal("a / b / c", dto.GetExceptionMessage(e));
            Assert.Equal(29, dto.DaysInMonth(2024, 2));
            Assert.Equal(28, dto.DaysInMonth(2023, 2));
            // DaysInMonth returns 0 for an invalid month or year instead of throwing. The DateTime
            // overload uses the month of the date, whatever its time.
            Assert.Equal(0, dto.DaysInMonth(2024, 13));
            Assert.Equal(0, dto.DaysInMonth(0, 1));
            Assert.Equal(30, dto.DaysInMonth(new DateTime(2024, 4, 30, 23, 59, 59)));
        }
    }

    public class DSecurityTests
    {
        [Fact]
        public void AesRoundTripNeedsTheSamePasswords()
        {
            // Both passwords take part in the key. Decrypting with a different second password may
            // either throw CryptographicException or give other text, and both count as failing to
            // recover it.
            byte[] data = DSecurity.EncryptAes("20240131 Привет", "pw-one", "pw-two");
            Assert.Equal("20240131 Привет", DSecurity.DecryptAes(data, "pw-one", "pw-two"));
            string other;
            try { other = DSecurity.DecryptAes(data, "pw-one", "pw-three"); }
            catch (CryptographicException) { other = null; }
            Assert.NotEqual("20240131 Привет", other);
        }

        [Fact]
        public void DesRoundTripNeedsTheSameKey()
        {
            // The byte-array overload goes with DecryptB, so that round trip compares bytes, not
            // text.
            byte[] data = DSecurity.Encrypt("secret text", "key12345", "iv");
            Assert.Equal("secret text", DSecurity.Decrypt(data, "key12345", "iv"));
            string other;
            try { other = DSecurity.Decrypt(data, "another", "iv"); }
            catch (CryptographicException) { other = null; }
            Assert.NotEqual("secret text", other);
            byte[] info = Encoding.UTF8.GetBytes("secret bytes");
            Assert.Equal(info, DSecurity.DecryptB(DSecurity.Encrypt(info, "key12345", "iv"), "key12345", "iv"));
        }
    }
}
