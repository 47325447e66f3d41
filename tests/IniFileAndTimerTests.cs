/*
 * Checks IniFile reading, writing and deleting on a file the test writes itself, and that
 * HiPerfTimer measures a short sleep. The ini test runs in a freshly emptied folder, so every run
 * starts from the same content.
 */
using System;
using System.IO;
using System.Threading;
using NeFilter;
using Xunit;

namespace EVDANO.Tests
{
    public class IniFileAndTimerTests
    {
        [Fact]
        public void IniFilesAreReadAndWritten()
        {
            string sDir = TestData.Folder("ini");
            // Section and key names differ in case from the lookups, the Name line has spaces
            // around key and value, and Komma uses a decimal comma.
            File.WriteAllText(Path.Combine(sDir, "filter.ini"), "[Allgemein]\nGrenze=9\n\n[Filter]\n  Name = Tiefpass  \nGrenze=1.5\nKomma = 1,5\n");
            IniFile oIni = new IniFile(sDir + "\\filter.ini");

            // Lookups ignore case in section and key, and the value comes back trimmed.
            Assert.Equal("Tiefpass", oIni.IniReadValue("filter", "NAME"));
            Assert.Equal("", oIni.IniReadValue("Filter", "fehlt"));
            Assert.Equal(1.5, oIni.GetDoubleFromIniFile("Filter", "Grenze"));
            // A decimal comma parses like a point: "1,5" gives 1.5.
            Assert.Equal(1.5, oIni.GetDoubleFromIniFile("Filter", "Komma"));

            // Writing "grenze" replaces the existing Grenze of Filter only; the same key in
            // Allgemein stays 9.
            oIni.IniWriteValue("Filter", "grenze", "2.5");
            oIni.IniWriteValue("Filter", "Ordnung", "4");
            oIni.IniWriteValue("Neu", "Wert", "a b");
            Assert.Equal(2.5, oIni.GetDoubleFromIniFile("Filter", "Grenze"));
            Assert.Equal("4", oIni.IniReadValue("Filter", "Ordnung"));
            Assert.Equal("9", oIni.IniReadValue("Allgemein", "Grenze"));
            Assert.Equal("a b", oIni.IniReadValue("Neu", "Wert"));

            // a null value deletes the key, a null key the section
            oIni.IniWriteValue("Filter", "Ordnung", null);
            Assert.Equal("", oIni.IniReadValue("Filter", "Ordnung"));
            Assert.Equal("Tiefpass", oIni.IniReadValue("Filter", "Name"));
            oIni.IniWriteValue("Filter", null, null);
            Assert.Equal("", oIni.IniReadValue("Filter", "Name"));
            Assert.Equal("9", oIni.IniReadValue("Allgemein", "Grenze"));
            Assert.Equal("a b", oIni.IniReadValue("Neu", "Wert"));

            // A missing entry throws a plain Exception rather than giving a default value.
            Exception oFehlt = Assert.Throws<Exception>(() => oIni.GetDoubleFromIniFile("Filter", "fehlt"));
            Assert.Contains("Eintrag ist leer oder existiert nicht", oFehlt.Message);
            Exception oKeineDatei = Assert.Throws<Exception>(() => new IniFile(sDir + "\\keine.ini"));
            Assert.Contains("existiert nicht", oKeineDatei.Message);
        }

        [Fact]
        public void TheTimerMeasuresASleep()
        {
            HiPerfTimer oTimer = new HiPerfTimer();
            oTimer.Start();
            Thread.Sleep(50);
            oTimer.Stop();
            // Duration is in seconds; the wide upper bound allows for a slow scheduler.
            Assert.InRange(oTimer.Duration, 0.04, 0.5);
        }
    }
}
