/*
 * Checks the spectral path end to end: FFTManager on raw sample arrays, AnalyseMgr running block
 * FFTs, averaging and octave analysis on a loaded WaveMgr, and PegelkalibratorManager deriving a
 * calibration value from a steady tone. Test tones come from TestData.Sine and are written to a
 * fresh wave file and read back as mono, so every level expectation is built on s_dToneLevel.
 * MessageBoxAnswerer answers and collects the message boxes that calibration raises, so the tests
 * can assert on their texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVDANO.FrameworkBase;
using EVDANO.FrequencyAnalysis;
using EVDANO.WaveHandling;
using Xunit;

namespace EVDANO.Tests
{
    public class FFTAndCalibrationTests
    {
        /// <summary>
        /// The mean square of a sine of amplitude 1000 is 1000²/2 = 500000, so this is about 56.99
        /// dB; the expected line levels add a fixed offset to it.
        /// </summary>
        private static readonly double s_dToneLevel = 10 * Math.Log10(1000.0 * 1000.0 / 2);

        /// <summary>
        /// Writes the tone into a freshly emptied folder named sName, so tests never read each
        /// other's files; dDBPerSecond scales sample i by 10^(dDBPerSecond·i/nRate/20), e.g. 0.25
        /// dB/s over 5 s ends 1.25 dB above the start.
        /// </summary>
        private static WaveMgr LoadTone(EltaRio oSession, string sName, int nRate, double dSeconds, double dFrequency = 1000, double dDBPerSecond = 0)
        {
            FileInfo oFile = TestData.WriteWave(Path.Combine(TestData.Folder(sName), "ton.wav"), 1, 16, nRate,
                TestData.Sine(dFrequency, 1000, nRate, (int)(nRate * dSeconds)).Select((n, i) => (int)Math.Round(n * Math.Pow(10, dDBPerSecond * i / nRate / 20))).ToArray());
            WaveMgr oWaveMgr = new WaveMgr(oSession);
            Assert.True(oWaveMgr.FileInfoSet(oFile));
            // The analyses read WaveData, so the whole file must be loaded before returning.
            oWaveMgr.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel);
            return oWaveMgr;
        }

        [Fact]
        public void TheFFTPutsASineAtItsLevelInItsLine()
        {
            FFTManager oFFT = new FFTManager(TestData.Logger());
            oFFT.FFTInBlocksInit(TestData.Sine(1000, 1000, 8192, 1024), 1024, 512, 8192, 0, true, null);
            oFFT.FFTInBlocks();

            double[] ad = oFFT.FFTResults.aFFTResults[0].adFFT;
            Assert.InRange(ad[125], s_dToneLevel + 29.74 - 0.2, s_dToneLevel + 29.74 + 0.2);
            // Lines ten or more away from 125 must sit 40 dB below the tone, which bounds the
            // leakage around the peak.
            for (int i = 0; i < ad.Length; i++)
                if (Math.Abs(i - 125) >= 10)
                    Assert.True(ad[i] < ad[125] - 40, "line " + i + ": " + ad[i]);

            // without DC suppression an offset of half the amplitude stays in line 0
            oFFT.FFTInBlocksInit(TestData.Sine(1000, 1000, 8192, 1024).Select(n => n + 500).ToArray(), 1024, 512, 8192, 0, false, null);
            oFFT.FFTInBlocks();
            ad = oFFT.FFTResults.aFFTResults[0].adFFT;
            Assert.InRange(ad[0], ad[125] - 10, ad[125] + 10);
        }

        [Fact]
        public void AnalyseMgrRunsTheFFTInBlocksAndAveragesThem()
        {
            EltaRio oSession = TestData.Session();
            AnalyseMgr oAnalyse = new AnalyseMgr(oSession) { WaveMagr = LoadTone(oSession, "fft", 8192, 1.0) };
            oAnalyse.WaveMagr.AusschnittIndexMin = 0;
            // The analysed window is the whole second: samples 0 to 8192.
            oAnalyse.WaveMagr.AusschnittIndexMax = 8192;
            int nFinished = 0;

            // 8192 samples in 1024-sample blocks moved by 512 give (8192 − 1024)/512 + 1 = 15
            // results.
            Assert.True(oAnalyse.FFT(1024, () => nFinished++, null, 0));
            FFTManager.FFTResult oResult = oAnalyse.FFTMgr.FFTResults;
            Assert.True(oResult.bOK);
            Assert.Equal(15, oResult.aFFTResults.Length);
            // Each result's time is its block's centre: block 0 at 512/8192 = 0.0625 s, block 14
            // at 7680/8192 = 0.9375 s.
            Assert.Equal(512.0 / 8192, oResult.aFFTResults[0].dTime, 9);
            Assert.Equal((512.0 + 14 * 512) / 8192, oResult.aFFTResults[14].dTime, 9);
            Assert.Equal(1000.0, oResult.adFrequenzen[125]);

            // FFT and FFTGemittelt each call their finish callback once, hence the count of 2.
            oAnalyse.FFTGemittelt(() => nFinished++);
            Assert.Equal(2, nFinished);
            double[] adMittel = oAnalyse.FFTMgr.FFTGemitteltResult;
            Assert.InRange(adMittel[125], s_dToneLevel + 29.74 - 0.2, s_dToneLevel + 29.74 + 0.2);
            Assert.Equal(125, Array.IndexOf(adMittel, adMittel.Max()));

            oAnalyse.WaveMagr.AusschnittIndexMax = 1000;
            // A window of 1000 samples is shorter than one 1024-sample block, so FFT refuses and
            // sets FensterZuKurzMeldung instead.
            Assert.False(oAnalyse.FFT(1024, null, null, 0));
            Assert.Contains("nicht lang genug", oAnalyse.FensterZuKurzMeldung);
        }

        [Fact]
        public void AnalyseMgrOktavanalyseFindsTheBandOfTheTone()
        {
            EltaRio oSession = TestData.Session();
            AnalyseMgr oAnalyse = new AnalyseMgr(oSession) { WaveMagr = LoadTone(oSession, "oktav", 8192, 2.0) };
            int[] aiData = oAnalyse.WaveMagr.WaveData;
            AnalyseTyp oTyp = new AnalyseTyp("Oktav", OctaveAnalysisMgr.FrequencyResolution.FR_OCTAVE, "Oktavanalyse", "oktav");
            bool bFinished = false;

            // octaves from 2000 Hz (index 5) down to 125 Hz (index 9)
            Assert.True(oAnalyse.Oktavanalyse(ref aiData, oTyp, 9, 5, () => bFinished = true, 0, true));
            Assert.True(bFinished);
            OctaveAnalysisMgr.OctaveResult oResult = oAnalyse.OctaveAnalyseResult;
            Assert.Equal(1000.0, oResult.adFrequenzen[Array.IndexOf(oResult.adPegel, oResult.adPegel.Max())]);
        }

        [Fact]
        public void CalibrateFindsTheValueOfACalibratorTone()
        {
            EltaRio oSession = TestData.Session();
            // 250 Hz: a 20 ms block holds five whole periods
            WaveMgr oWaveMgr = LoadTone(oSession, "kalibrator", 48000, 5.0, 250);
            PegelkalibratorManager oKalibrator = new PegelkalibratorManager(oWaveMgr, oSession, 124, PegelkalibratorManager.INVALID_DB, null);
            double dKalibrierwert = 0;

            PegelkalibratorManager oSteigend = new PegelkalibratorManager(LoadTone(oSession, "steigend", 48000, 5.0, 250, 0.25), oSession, 124, PegelkalibratorManager.INVALID_DB, null);
            // The answerer says No to any box; the steady tone must raise none, while the rising
            // tone's box text is collected.
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer(DialogResult.No))
            {
                Assert.True(oKalibrator.Calibrate(0, 5, ref dKalibrierwert, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
                Assert.Empty(oAnswerer.Texts);
                // The value is the 124 dB target minus the measured tone level, held to 0.002 dB.
                Assert.InRange(oKalibrator.Kalibrierwert, 124 - (s_dToneLevel + 29.7) - 0.002, 124 - (s_dToneLevel + 29.7) + 0.002);
                Assert.Equal(oKalibrator.Kalibrierwert, dKalibrierwert);

                // The rising tone climbs 0.25 dB per second, which Calibrate reports and rejects.
                Assert.False(oSteigend.Calibrate(0, 5, ref dKalibrierwert, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
                Assert.Contains("kriecht aufwärts", oAnswerer.AllTexts);
            }

            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // Only 3 s of the 5 s tone are offered, below the 4 s the calibration requires.
                Assert.False(oKalibrator.Calibrate(0, 3, ref dKalibrierwert, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
                Assert.Contains("mindestens 4s lang", oAnswerer.AllTexts);
            }

            double[][] aadWerte = { new[] { 10.0, 20.0 }, new[] { 30.0 } };
            // Every value of every row gets 7.0 − 0.36 = 6.64 added, in place: 10 → 16.64, 20 →
            // 26.64, 30 → 36.64.
            PegelkalibratorManager.CalibrateFFT(ref aadWerte, 0.36, oSession, 7.0);
            Assert.Equal(new[] { 16.64, 26.64 }, aadWerte[0].Select(d => Math.Round(d, 6)));
            Assert.Equal(36.64, aadWerte[1][0], 6);
        }
    }
}
