/*
 * Runs OctaveAnalysisMgr's time-domain third-octave analysis on a 1 kHz sine three ways: in one
 * call, in two continuing calls with the last Init flag set, and with a second block longer than
 * the first. The expected level is the sine's mean-square level plus a fixed offset and the
 * manager's own correction for 1000 Hz.
 */
using System;
using EVDANO;
using EVDANO.FrequencyAnalysis;
using Xunit;

namespace EVDANO.Tests
{
    public class OctaveAnalysisTests
    {
        [Fact]
        public void ThirdOctavesOfA1kHzSineHaveTheirLevelInThe1kHzBand()
        {
            OctaveAnalysisMgr oMgr = new OctaveAnalysisMgr(TestData.Logger());
            AnalyseTyp oTyp = new AnalyseTyp("Terz", OctaveAnalysisMgr.FrequencyResolution.FR_3RDOCTAVE, "Terzanalyse", "terz");
            double dExpected = 10 * Math.Log10(1000.0 * 1000.0 / 2) + 29.755 + oMgr.GetKorrekturDB(1000, true);

            oMgr.TimeDomainOctaveAnalysisInit(48000, oTyp, 0, null, false);
            // Bands 37 down to 7 are analysed; result 13 is band 20, the 1000 Hz band.
            oMgr.LowFrequencyIndex = 37;
            oMgr.HighFrequencyIndex = 7;
            oMgr.TimeDomainOctaveAnalysis(TestData.Sine(1000, 1000, 48000, 96000), null, "");
            double[] ad = oMgr.OctaveAnalyseResult.adPegel;
            Assert.Equal(1000.0, oMgr.OctaveAnalyseResult.adFrequenzen[13]);
            Assert.InRange(ad[13], dExpected - 0.5, dExpected + 0.5);
            // Both neighbouring bands must be more than 15 dB below the tone's band.
            Assert.True(ad[12] < ad[13] - 15 && ad[14] < ad[13] - 15);

            oMgr.TimeDomainOctaveAnalysisInit(48000, oTyp, 0, null, true);
            oMgr.TimeDomainOctaveAnalysis(TestData.Sine(1000, 1000, 48000, 48000), null, "");
            // Started at sample 48000, the second second continues the first without a phase jump,
            // so the two calls must give the one-call level.
            oMgr.TimeDomainOctaveAnalysis(TestData.Sine(1000, 1000, 48000, 48000, 48000), null, "");
            Assert.InRange(oMgr.OctaveAnalyseResult.adPegel[13], dExpected - 0.5, dExpected + 0.5);

            // a later block longer than the first overruns the output buffers: an error, no finish
            int nFinished = 0;
            oMgr.TimeDomainOctaveAnalysisInit(48000, oTyp, 0, () => nFinished++, false);
            oMgr.TimeDomainOctaveAnalysis(TestData.Sine(1000, 1000, 48000, 4800), null, "");
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                oMgr.TimeDomainOctaveAnalysis(TestData.Sine(1000, 1000, 48000, 9600, 4800), null, "");
                Assert.Contains("Interner Fehler", oAnswerer.AllTexts);
            }
            // The count of 1 comes from the 4800-sample block; the 9600-sample block adds nothing.
            Assert.Equal(1, nFinished);
        }
    }
}
