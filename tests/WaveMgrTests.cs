/*
 * Writes small WAVE files into a per-test folder, loads them into WaveMgr and checks header
 * parsing, channel selection, sections by time and by index, level in decibels, and the files
 * WaveMgr writes back. Every file passes through load, which fails the test at once if FileInfoSet
 * refuses it. Sample values are chosen to reveal their position, such as a ramp whose value is its
 * index minus 4000, so a wrong offset shows as wrong numbers.
 */
using System;
using System.IO;
using System.Linq;
using EVDANO.FrameworkBase;
using EVDANO.WaveHandling;
using Xunit;

namespace EVDANO.Tests
{
    public class WaveMgrTests
    {
        /// <summary>
        /// xUnit makes a new instance for each fact, so every test gets its own session and folder.
        /// </summary>
        private readonly EltaRio m_oSession = TestData.Session();
        private readonly string m_sDir = TestData.Folder("wave");

        private WaveMgr load(FileInfo oFile)
        {
            WaveMgr oWaveMgr = new WaveMgr(m_oSession);
            Assert.True(oWaveMgr.FileInfoSet(oFile));
            return oWaveMgr;
        }

        /// <summary>
        /// Pairs left and right into frame order: {1, 2} and {3, 4} give {1, 3, 2, 4}. The right
        /// array must be at least as long as the left one.
        /// </summary>
        private static int[] interleave(int[] aiLeft, int[] aiRight)
        {
            return aiLeft.SelectMany((n, i) => new[] { n, aiRight[i] }).ToArray();
        }

        [Fact]
        public void HeadersAndSamplesOfTheFormatsAreRead()
        {
            int[] aiLeft = { 100, 200, -300, 32767 }, aiRight = { 1000, -2000, 3001, -32768 };
            WaveMgr oStereo = load(TestData.WriteWave(Path.Combine(m_sDir, "stereo16.wav"), 2, 16, 44100, interleave(aiLeft, aiRight)));
            // lNumerOfSamples counts frames, so four stereo frames give 4, not 8.
            Assert.Equal(4, oStereo.WaveHeaderData.lNumerOfSamples);
            Assert.Equal(44100.0, oStereo.WaveHeaderData.dScanRate);
            Assert.Equal(44, oStereo.WaveHeaderData.lHeaderLength);
            WaveMgr oHeaderCopy = new WaveMgr(m_oSession);
            oHeaderCopy.SetHeaderData(oStereo.WaveHeaderData);
            Assert.Equal(oStereo.WaveHeaderData, oHeaderCopy.WaveHeaderData);
            Assert.Equal(aiLeft, oStereo.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
            Assert.Equal(aiRight, oStereo.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromSecondChannel));
            // The expected mixes halve each left-plus-right sum with truncation toward zero: (100
            // + 1000)/2 = 550, (-300 + 3001)/2 = 1350, and (32767 - 32768)/2 = -0.5 gives 0.
            Assert.Equal(new[] { 550, -900, 1350, 0 }, oStereo.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromBothChannels));

            // Each value is a multiple of 256 from -128·256 to 127·256, so it fits one 8-bit
            // sample exactly and comes back unchanged on the 16-bit scale.
            WaveMgr oMono8 = load(TestData.WriteWave(Path.Combine(m_sDir, "mono8.wav"), 1, 8, 8000, new[] { 0, 256, -32768, 32512 }));
            Assert.Equal(4, oMono8.WaveHeaderData.lNumerOfSamples);
            Assert.Equal(new[] { 0, 256, -32768, 32512 }, oMono8.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel));

            WaveMgr o24 = load(TestData.WriteWave(Path.Combine(m_sDir, "stereo24.wav"), 2, 24, 48000, interleave(aiLeft, aiRight)));
            Assert.Equal(4, o24.WaveHeaderData.lNumerOfSamples);
            Assert.Equal(aiRight, o24.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromSecondChannel));

            // another chunk before the data chunk is skipped
            WaveMgr oList = load(TestData.WriteWave(Path.Combine(m_sDir, "list.wav"), 1, 16, 8000, aiLeft, "INFOtest"));
            // The extra chunk adds 16 bytes before the data: an 8-byte chunk header and the 8-byte
            // payload.
            Assert.Equal(44 + 16, oList.WaveHeaderData.lHeaderLength);
            Assert.Equal(aiLeft, oList.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
        }

        [Fact]
        public void AFormatOtherThanPCMIsRefused()
        {
            // The trailing argument writes a format code other than PCM.
            string sFile = TestData.WriteWave(Path.Combine(m_sDir, "float.wav"), 1, 16, 8000, new[] { 1, 2 }, null, 3).FullName;
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                WaveMgr.WaveHeader oHeader = new WaveMgr(m_oSession).ReadWaveHeader(sFile);
                Assert.Equal(0, oHeader.lNumerOfSamples);
                Assert.Equal(0, oHeader.nChannels);
                Assert.Contains("Windows-PCM", oAnswerer.AllTexts);
                Assert.False(new WaveMgr(m_oSession).FileInfoSet(new FileInfo(sFile)));
            }
        }

        [Fact]
        public void SectionsComeFromTheFileAndFromTheLoadedData()
        {
            int[] aiRamp = Enumerable.Range(0, 8000).Select(i => i - 4000).ToArray();
            WaveMgr oWaveMgr = load(TestData.WriteWave(Path.Combine(m_sDir, "rampe.wav"), 1, 16, 8000, aiRamp));
            // At 8000 Hz, 0.5 to 0.75 s are frames 4000 up to but not including 6000, so 2000
            // values; an end of 1.0 runs to the last frame.
            Assert.Equal(aiRamp.Skip(4000).Take(2000), oWaveMgr.GetAusschnittValues(0.5, 0.75, null, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
            Assert.Equal(aiRamp.Skip(6000), oWaveMgr.GetAusschnittValues(0.75, 1.0, null, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
            // bounds between frames: the frames from the rounded start up to the rounded end
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // 1000.3 rounds to 1000 and 3000.6 to 3001, giving 2001 frames; 1000.6 and 3000.3
                // round to 1001 and 3000, giving 1999.
                Assert.Equal(aiRamp.Skip(1000).Take(2001), oWaveMgr.GetAusschnittValues(1000.3 / 8000, 3000.6 / 8000, null, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
                Assert.Equal(aiRamp.Skip(1001).Take(1999), oWaveMgr.GetAusschnittValues(1000.6 / 8000, 3000.3 / 8000, null, WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
            }

            oWaveMgr.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel);
            // The bounds are set reversed, with the minimum past the last index 7999; after the
            // first read the minimum is 7995 and the section covers indices 7995 to 7999, values
            // 3995 to 3999.
            oWaveMgr.AusschnittIndexMin = 8000;
            oWaveMgr.AusschnittIndexMax = 7995;
            Assert.Equal(new[] { 3995, 3996, 3997, 3998, 3999 }, oWaveMgr.GetInt32RawDataForAusschnitt());
            Assert.Equal(7995, oWaveMgr.AusschnittIndexMin);
            Assert.Equal(new short[] { 3995, 3996, 3997, 3998, 3999 }, oWaveMgr.GetInt16RawDataForAusschnitt());
            Assert.Equal(3999 * 100.0 / 32767, oWaveMgr.GetAmplitudePercentDataForAusschnitt()[4], 9);
            oWaveMgr.AusschnittIndexMin = 8000;
            oWaveMgr.AusschnittIndexMax = 7996;
            // Min 8000 and Max 7996 cover indices 7996 to 7999, and each time is the index divided
            // by the 8000 Hz rate.
            double[] adTime = oWaveMgr.GetTimeValuesForAusschnitt();
            Assert.Equal(4, adTime.Length);
            Assert.Equal(7996 / 8000.0, adTime[0], 9);
            Assert.Equal(7999 / 8000.0, adTime[3], 9);
        }

        [Fact]
        public void RMSCopyAndSavedSectionsKeepTheSamples()
        {
            int[] aiTone = TestData.Sine(1000, 1000, 8000, 8000);
            WaveMgr oWaveMgr = load(TestData.WriteWave(Path.Combine(m_sDir, "ton.wav"), 2, 16, 8000, interleave(aiTone, aiTone.Select(n => -n).ToArray())));
            // A sine of peak 1000 has mean square 1000²/2, so the level is 10·log10(500000) ≈ 57.0
            // dB, checked to one decimal.
            Assert.Equal(10 * Math.Log10(1000.0 * 1000.0 / 2), oWaveMgr.GetRMS(WaveMgr.WaveLoadMode.eMonoFromFirstChannel), 1);
            // a mono file whose last block is short
            WaveMgr oMono = load(TestData.WriteWave(Path.Combine(m_sDir, "mono.wav"), 1, 16, 8000, aiTone.Take(4100).ToArray()));
            Assert.Equal(10 * Math.Log10(1000.0 * 1000.0 / 2), oMono.GetRMS(WaveMgr.WaveLoadMode.eMonoFromFirstChannel), 1);
            // a tone on an offset, between two silent parts: the offset is the mean of the tone's section
            int[] aiMitStille = Enumerable.Repeat(0, 2000).Concat(aiTone.Take(4000)).Concat(Enumerable.Repeat(0, 2000)).Select(n => n + 2000).ToArray();
            WaveMgr oStille = load(TestData.WriteWave(Path.Combine(m_sDir, "stille.wav"), 1, 16, 8000, aiMitStille));
            // The tone fills half of the 8000 frames, so the mean square halves and the level
            // drops by about 3 dB to about 54.0.
            Assert.Equal(10 * Math.Log10(1000.0 * 1000.0 / 2 / 2), oStille.GetRMS(WaveMgr.WaveLoadMode.eMonoFromFirstChannel), 1);

            // DateiSpeichern writes 16-bit stereo with the samples on both channels
            WaveMgr oStereo = load(oMono.DateiSpeichern(Path.Combine(m_sDir, "stereo.wav")));
            Assert.Equal(2, oStereo.WaveHeaderData.nChannels);
            Assert.Equal(aiTone.Take(4100), oStereo.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromSecondChannel));

            string sCopy = Path.Combine(m_sDir, "kopie.wav");
            Assert.True(oWaveMgr.CopyFileTo(sCopy));
            // After copying, the manager points at the new file and keeps its header.
            Assert.Equal(sCopy, oWaveMgr.FileInfo.FullName);
            Assert.Equal(8000, oWaveMgr.WaveHeaderData.lNumerOfSamples);

            // Saving 0.25 to 0.5 s writes frames 2000 to 3999 and leaves the source header
            // untouched.
            FileInfo oSaved = oWaveMgr.AusschnittSpeichern(0.25, 0.5, Path.Combine(m_sDir, "ausschnitt.wav"));
            Assert.Equal(8000, oWaveMgr.WaveHeaderData.lNumerOfSamples);
            WaveMgr oRead = load(oSaved);
            Assert.Equal(2000, oRead.WaveHeaderData.lNumerOfSamples);
            Assert.Equal(2, oRead.WaveHeaderData.nChannels);
            Assert.Equal(16, oRead.WaveHeaderData.nBitsPerSample);
            Assert.Equal(8000u, oRead.WaveHeaderData.uScanRate);
            // 2000 stereo frames of 2 × 2 bytes make 8000 data bytes; the RIFF size field is that
            // plus the 36 header bytes after it.
            Assert.Equal(8000u + 36, oRead.WaveHeaderData.uFileLength);
            Assert.Equal(8000u, oRead.WaveHeaderData.uDataLength);
            Assert.Equal(aiTone.Skip(2000).Take(2000), oRead.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel));
            // The left channel keeps the tone and the right channel its negation, so the channels
            // were not swapped.
            Assert.Equal(aiTone.Skip(2000).Take(2000).Select(n => -n), oRead.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromSecondChannel));
        }
    }
}
