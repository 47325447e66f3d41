/*
 * Checks the static helpers of Utilities, the two CalendarWeek methods and FreischaltcodesMgr by
 * feeding known inputs and comparing fixed expected outputs. Facts that format dates switch the
 * thread culture to German and restore the previous culture in a finally block, so later tests on
 * the same thread keep their culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EVDANO.Util;
using Xunit;

namespace EVDANO.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void CryptedStringsAreStableAndAlphanumeric()
        {
            // the example of the code's own comment: source "A" at step 0 gives 57, which is 'v'
            Assert.Equal("v", Utilities.GetCryptedString(2, "A"));
            // The one-argument overload must give the same text as an explicit count of 15, and
            // that text has 14 characters, all digits or ASCII letters.
            string sCrypted = Utilities.GetCryptedString("geheim1");
            Assert.Equal(14, sCrypted.Length);
            Assert.Matches("^[0-9A-Za-z]+$", sCrypted);
            Assert.Equal(Utilities.GetCryptedString(15, "geheim1"), sCrypted);
            // Changing one character of the input must change the output.
            Assert.NotEqual(Utilities.GetCryptedString(15, "geheim2"), sCrypted);
            // A count of 0 yields no characters at all.
            Assert.Equal("", Utilities.GetCryptedString(0, "x"));
        }

        [Fact]
        public void NumbersRegressionAndRomanNumerals()
        {
            double dAchsenabschnitt = 0, dSteigung = 0;
            // The points lie exactly on y = 2x + 1, so intercept 1 and slope 2 come back through
            // the ref parameters, compared to 12 decimals.
            Utilities.GetRegressionsgerade(new[] { 1.0, 2.0, 3.0, 4.0 }, new[] { 3.0, 5.0, 7.0, 9.0 }, ref dAchsenabschnitt, ref dSteigung);
            Assert.Equal(1.0, dAchsenabschnitt, 12);
            Assert.Equal(2.0, dSteigung, 12);

            Assert.Equal(6, Utilities.GetGCD(12, 18));
            Assert.Equal(12, Utilities.GetSCM(4, 6));
            Assert.True(Utilities.IsDivider(12, 4));
            Assert.False(Utilities.IsDivider(12, 5));
            // The argument maps each prime to its exponent, here 2² · 3 = 12, and the result lists
            // every divisor of 12 in ascending order.
            Assert.Equal(new List<long> { 1, 2, 3, 4, 6, 12 }, Utilities.GetDividers(new SortedDictionary<long, long> { { 2, 2 }, { 3, 1 } }));

            // Subtractive pairs are expected: 1994 = M + CM + XC + IV, 49 = XL + IX.
            Assert.Equal("MCMXCIV", Utilities.ToRoman(1994));
            Assert.Equal("XLIX", Utilities.ToRoman(49));
            Assert.Equal(1994, Utilities.FromRoman("MCMXCIV"));
            // Lower-case numerals are accepted, while a letter outside the numeral set raises
            // ArgumentException.
            Assert.Equal(49, Utilities.FromRoman("xlix"));
            Assert.Throws<ArgumentException>(() => Utilities.FromRoman("XIZ"));
        }

        [Fact]
        public void FileNamesCloneDatesAndLogicStrings()
        {
            Assert.Equal("a_b_c_d_e", Utilities.ReplaceCharsForFileName("a/b:c.d?e"));
            Assert.True(Utilities.CheckCharsForFileName("Messung_1"));
            // Parentheses and a dot make a name invalid, while letters, digits and underscores
            // pass.
            Assert.False(Utilities.CheckCharsForFileName("Messung(1)"));
            Assert.False(Utilities.CheckCharsForFileName("a.wav"));
            Assert.Equal(Path.GetDirectoryName(Application.ExecutablePath), Utilities.GetApplicationPath());

            List<int[]> clOriginal = new List<int[]> { new[] { 1, 2 } };
            // The copy must be deep: the inner array is a new instance with equal contents.
            List<int[]> clKopie = Utilities.Clone(clOriginal);
            Assert.NotSame(clOriginal[0], clKopie[0]);
            Assert.Equal(clOriginal, clKopie);
            // A Thread cannot be copied this way and must raise ArgumentException instead of
            // returning.
            Assert.Throws<ArgumentException>(() => Utilities.Clone(new Thread(() => { })));

            CultureInfo oCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // German culture gives the dd.MM.yyyy pattern expected below, and
                // DateTime.MinValue is shown as an empty string.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("06.05.2024", Utilities.GetDateString(new DateTime(2024, 5, 6)));
                Assert.Equal("", Utilities.GetDateString(DateTime.MinValue));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oCulture;
            }

            Assert.Equal("True", Utilities.GetLogicDataValueAsString(1.0));
            Assert.Equal("False", Utilities.GetLogicDataValueAsString(2.0));
            // Codes 0, 1 and 2 give the German words for no, yes and undetermined; 3 lies outside
            // them and gives an empty string.
            Assert.Equal("nein", Utilities.GetLogicValueAsString(0, null));
            Assert.Equal("ja", Utilities.GetLogicValueAsString(1, null));
            Assert.Equal("unbestimmt", Utilities.GetLogicValueAsString(2, null));
            Assert.Equal("", Utilities.GetLogicValueAsString(3, null));
        }

        [Fact]
        public void CalendarWeeksAtTheTurnOfTheYear()
        {
            CultureInfo oCulture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // Both methods must agree at the year boundary: a late-December Monday belongs to
                // week 1 of the next year, and the last day of a 53-week year stays in week 53.
                foreach (Func<DateTime, CalendarWeek> oMethod in new Func<DateTime, CalendarWeek>[] { CalendarWeek.GetCalendarWeek1, CalendarWeek.GetCalendarWeek2 })
                {
                    CalendarWeek oWeek = oMethod(new DateTime(2014, 12, 29));
                    Assert.Equal(2015, oWeek.Year);
                    Assert.Equal(1, oWeek.Week);
                    oWeek = oMethod(new DateTime(2015, 12, 31));
                    Assert.Equal(2015, oWeek.Year);
                    Assert.Equal(53, oWeek.Week);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oCulture;
            }
        }

        [Fact]
        public void TheUnlockCodesRefuseAWrongPassword()
        {
            // Assert.Throws demands exactly Exception, not a subclass, and its message must name
            // the password.
            Exception oException = Assert.Throws<Exception>(() => new FreischaltcodesMgr("falsch"));
            Assert.Contains("Passwort", oException.Message);
        }
    }
}
