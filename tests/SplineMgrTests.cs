/*
 * Checks SplineMgr's oversampling and scan-rate conversion against sine curves whose exact values
 * are known. GetSplineValues is tested in its even-spacing and x-array forms, TrasformScanRate in
 * its x-array, start-and-step and WaveMgr forms, and MakeOversampledBuffer on one period that
 * wraps around. The output counts follow one rule throughout: n input steps oversampled by k give
 * n·k steps, plus one end point where the input is not periodic.
 */
using System;
using System.IO;
using System.Linq;
using EVDANO.WaveHandling;
using Xunit;

namespace EVDANO.Tests
{
    public class SplineMgrTests
    {
        // sin has no curvature at 0 and 2*pi, so a natural spline through its samples follows it closely
        private const double DX = 2 * Math.PI / 24;
        /// <summary>
        /// 25 samples cover one full period in 24 steps of DX.
        /// </summary>
        private static readonly double[] s_adSinus = Enumerable.Range(0, 25).Select(i => Math.Sin(i * DX)).ToArray();

        [Fact]
        public void SplinesWithEvenAndUnevenSpacingFollowTheCurve()
        {
            double dDeltaXOut;
            double[] adEven = null;
            SplineMgr.GetSplineValues(4, DX, s_adSinus, out dDeltaXOut, ref adEven);
            // 24 steps, each split in 4, give 96 steps and 97 values.
            Assert.Equal(97, adEven.Length);
            Assert.Equal(DX / 4, dDeltaXOut, 12);
            // the uneven form gives the same values on even spacing
            double[] adX = Enumerable.Range(0, 25).Select(i => i * DX).ToArray();
            double[] adXOut, adYOut;
            SplineMgr.GetSplineValues(4, adX, s_adSinus, out adXOut, out adYOut);
            for (int i = 0; i < adEven.Length; i++)
            {
                // The x-array form must agree to 9 decimals, and both forms must follow sin to 3.
                Assert.Equal(adYOut[i], adEven[i], 9);
                Assert.Equal(Math.Sin(i * dDeltaXOut), adEven[i], 3);
            }

            // Every odd point is moved by a quarter step, so the intervals alternate between 1.25
            // DX and 0.75 DX.
            double[] adXUneven = Enumerable.Range(0, 25).Select(i => i * DX + (i % 2 == 1 ? DX / 4 : 0)).ToArray();
            SplineMgr.GetSplineValues(3, adXUneven, adXUneven.Select(Math.Sin).ToArray(), out adXOut, out adYOut);
            // 24 intervals, each split in 3, give 73 values.
            Assert.Equal(73, adYOut.Length);
            // Output 3 is input point 1, so output 4 lies one third into the interval from point 1
            // to point 2.
            Assert.Equal(adXUneven[1] + (adXUneven[2] - adXUneven[1]) / 3, adXOut[4], 12);
            for (int i = 0; i < adYOut.Length; i++)
                Assert.Equal(Math.Sin(adXOut[i]), adYOut[i], 3);
        }

        [Fact]
        public void TheScanRateIsTransformedInAllThreeForms()
        {
            // 25 points at 240 Hz span 0.1 s of a 10 Hz sine, one period.
            double[] adX = Enumerable.Range(0, 25).Select(i => i / 240.0).ToArray();
            double[] adY = adX.Select(x => Math.Sin(2 * Math.PI * 10 * x)).ToArray();
            double[] adXOut, adYOut;
            SplineMgr.TrasformScanRate(240, 360, adX, adY, out adXOut, out adYOut);
            // 0.1 s at 360 Hz is 36 steps, so 37 values.
            Assert.Equal(37, adYOut.Length);
            for (int i = 0; i < adYOut.Length; i++)
            {
                Assert.Equal(i / 360.0, adXOut[i], 9);
                Assert.Equal(Math.Sin(2 * Math.PI * 10 * i / 360.0), adYOut[i], 3);
            }

            // This form takes the y values with a start x of 1.0 and a step of 1/240, so its x
            // values start at 1.0.
            SplineMgr.TrasformScanRate(240, 360, adY, 1.0, 1 / 240.0, out adXOut, out adYOut);
            Assert.Equal(37, adYOut.Length);
            for (int i = 0; i < adYOut.Length; i++)
            {
                Assert.Equal(1.0 + i / 360.0, adXOut[i], 9);
                Assert.Equal(Math.Sin(2 * Math.PI * 10 * i / 360.0), adYOut[i], 3);
            }

            // 1001 input steps at 16 kHz are exactly 3003 steps at 48 kHz
            double[] adXLang = Enumerable.Range(0, 1002).Select(i => i / 16000.0).ToArray();
            SplineMgr.TrasformScanRate(16000, 48000, adXLang, new double[1002], out adXOut, out adYOut);
            // 3003 steps give 3004 values in both forms; the y values are all zero, because only
            // the count matters.
            Assert.Equal(3004, adYOut.Length);
            SplineMgr.TrasformScanRate(16000, 48000, new double[1002], 0, 1 / 16000.0, out adXOut, out adYOut);
            Assert.Equal(3004, adYOut.Length);

            // 0.7 s: 5600 steps at 8 kHz are 15435 at 22.05 kHz
            WaveMgr oWaveMgr = new WaveMgr(TestData.Session());
            // 5601 samples at 8000 Hz are 5600 steps, or 0.7 s, of a 100 Hz sine of amplitude
            // 10000.
            oWaveMgr.FileInfoSet(TestData.WriteWave(Path.Combine(TestData.Folder("spline"), "ton.wav"), 1, 16, 8000, TestData.Sine(100, 10000, 8000, 5601)));
            oWaveMgr.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel);
            WaveMgr oResampled = SplineMgr.TrasformScanRate(oWaveMgr, 22050);
            // The returned WaveMgr's header carries the new rate and sample count.
            Assert.Equal(22050.0, oResampled.WaveHeaderData.dScanRate);
            Assert.Equal(15436, oResampled.WaveHeaderData.lNumerOfSamples);
            Assert.Equal(15436, oResampled.WaveData.Length);
            for (int i = 0; i < 15436; i++)
                Assert.InRange(oResampled.WaveData[i] - 10000 * Math.Sin(2 * Math.PI * 100 * i / 22050.0), -3, 3);
        }

        [Fact]
        public void AnOversampledBufferContinuesIntoItsOwnStart()
        {
            // one period, so the buffer's first samples continue it
            double[] adPeriod = s_adSinus.Take(24).ToArray();
            double dDeltaXOut = 0;
            // 24 samples × 3 give 72 values with no extra end point, since the buffer wraps; the
            // step is DX/3.
            double[] ad = SplineMgr.MakeOversampledBuffer(adPeriod, DX, 4, 3, ref dDeltaXOut);
            Assert.Equal(72, ad.Length);
            Assert.Equal(DX / 3, dDeltaXOut, 12);
            for (int i = 0; i < ad.Length; i++)
                Assert.Equal(Math.Sin(i * dDeltaXOut), ad[i], 3);
        }

        [Fact]
        public void AnOversamplingRateBelowTwoIsAnsweredWithAMessage()
        {
            double dDeltaXOut;
            double[] ad = new double[3];
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // An oversampling rate of 1 sets the buffer to null and shows a message.
                SplineMgr.GetSplineValues(1, 0.1, new[] { 1, 2, 3 }, out dDeltaXOut, ref ad);
                Assert.Null(ad);
                Assert.Null(SplineMgr.MakeOversampledBuffer(new[] { 1.0, 2.0 }, 0.1, 1, 1, ref dDeltaXOut));
                // Each of the two calls shows one message.
                Assert.Equal(2, oAnswerer.Texts.Count);
                Assert.Contains("mindestens 1 Wert", oAnswerer.AllTexts);
            }
        }
    }
}
