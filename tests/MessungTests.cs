/*
 * Checks Messung reading a measurement from an HDR header and a dat file of 16-bit samples
 * interleaved by channel. The header gives channel names and units, the rate, and a SLOPE and
 * Y_OFFSET per channel, and each data value is converted as raw × slope + offset. ReadComment
 * reads only the comment; channels appear after ReadDataFiles and go again with ClearData.
 */
using System;
using System.IO;
using EVDANO.SelmeNex;
using Xunit;

namespace EVDANO.Tests
{
    public class MessungTests
    {
        [Fact]
        public void ReadDataFilesGivesTheChannelsWithSlopeAndOffsetApplied()
        {
            string sDir = TestData.Folder("messung");
            File.WriteAllLines(Path.Combine(sDir, "M1.HDR"), new[] {
                "SERIES CH_01:Druck, CH_02:Beschleunigung X", "DATE 03/15/2012", "TIME 10:20:30",
                "RATE 1000", "VERT_UNITS Pa, m/s2", "SLOPE 0.5, 0.0025", "Y_OFFSET 1.0, -2",
                "NUM_SAMPS 6", "COMMENT Probelauf", "" });
            // Samples alternate channel 0, channel 1: 10, -20 and 30 belong to Druck; 400, 800 and
            // -1200 belong to Beschleunigung X.
            using (BinaryWriter oWriter = new BinaryWriter(File.Create(Path.Combine(sDir, "M1.dat"))))
                foreach (short n in new short[] { 10, 400, -20, 800, 30, -1200 })
                    oWriter.Write(n);

            Messung oMessung = new Messung(TestData.Session(), sDir, "M1");
            oMessung.ReadComment();
            Assert.Equal("Probelauf", oMessung.Kommentar);
            Assert.Empty(oMessung.Kanaele);

            // NUM_SAMPS counts the values of both channels
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                oMessung.ReadDataFiles(true);
                Assert.Empty(oAnswerer.Texts);
            }
            Assert.Equal(2, oMessung.Kanaele.Count);
            Assert.Equal("Druck", oMessung.Kanaele[0].Bezeichnung);
            Assert.Equal("Beschleunigung X", oMessung.Kanaele[1].Bezeichnung);
            Assert.Equal("Pa", oMessung.Kanaele[0].Einheit);
            Assert.Equal("m/s2", oMessung.Kanaele[1].Einheit);
            Assert.Equal(-2.0, oMessung.Kanaele[1].KalibrierOffset);
            // Druck: 10·0.5 + 1 = 6, -20·0.5 + 1 = -9, 30·0.5 + 1 = 16.
            Assert.Equal(new[] { 6.0, -9.0, 16.0 }, oMessung.Kanaele[0].Rohdaten);
            // Beschleunigung X: 400·0.0025 − 2 = -1, 800·0.0025 − 2 = 0, -1200·0.0025 − 2 = -5.
            Assert.Equal(new[] { -1.0, 0.0, -5.0 }, oMessung.Kanaele[1].Rohdaten);
            Assert.Equal(new DateTime(2012, 3, 15, 10, 20, 30), oMessung.Date);
            Assert.Equal(1000.0, oMessung.Abtastrate);
            // Three samples per channel at RATE 1000 give times of 0, 1 and 2 ms.
            Assert.Equal(new[] { 0.0, 0.001, 0.002 }, oMessung.XValues);

            oMessung.ClearData();
            Assert.Empty(oMessung.Kanaele);
            Assert.Null(oMessung.XValues);
        }

        [Fact]
        public void AMissingHeaderIsReportedAndReadsNothing()
        {
            Messung oMessung = new Messung(TestData.Session(), TestData.Folder("messung-leer"), "Fehlt");
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                oMessung.ReadDataFiles(true);
                // Without its header the measurement reports the missing file in a message box and
                // reads no channels.
                Assert.Contains("ist nicht vorhanden", oAnswerer.AllTexts);
            }
            Assert.Empty(oMessung.Kanaele);
        }
    }
}
