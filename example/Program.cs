/*
 * Reads the wave file named by the single argument and prints its length, RMS level and the
 * strongest line of an averaged FFT. It then drives the COM wrapper through its interface the way
 * a 32-bit client would, placing every string and array in the low block from ComClientMemory. It
 * runs a third-octave analysis there and prints each band's centre frequency and level. Main
 * returns 1 for a wrong argument count, an unreadable file or a failed InitWrapper, and 0
 * otherwise.
 */
using System;
using System.IO;
using System.Linq;
using EVDANO.FrameworkBase;
using EVDANO.FrequencyAnalysis;
using EVDANO.FrequencyAnalysisWrapper;
using EVDANO.WaveHandling;

namespace EVDANO.Example
{
    /// <summary>
    /// Example: reads a wave file with the library and analyses it, then uses the COM wrapper as
    /// its 32-bit COM client would.
    /// </summary>
    public class Program
    {
        private const string REGISTRY_PATH = @"Software\EVDANO\Example";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: example <wave file>");
                return 1;
            }

            // the library: a session with an error logger, the wave file, its level and its FFT
            EltaRio oSession = new EltaRio(new Program(), REGISTRY_PATH);
            WaveMgr oWave = new WaveMgr(oSession);
            if (!oWave.FileInfoSet(new FileInfo(args[0])))
            {
                Console.WriteLine("not a wave file that can be read: " + args[0]);
                return 1;
            }
            int[] aiData = oWave.ReadFullWaveData(WaveMgr.WaveLoadMode.eMonoFromFirstChannel);
            double dScanRate = oWave.WaveHeaderData.dScanRate;
            Console.WriteLine("Length: {0:F2} s, {1} samples at {2} Hz", oWave.SoundLengthInSecondes, aiData.Length, dScanRate);
            Console.WriteLine("RMS level: {0:F2} dB", oWave.GetRMS(WaveMgr.WaveLoadMode.eMonoFromFirstChannel));

            AnalyseMgr oAnalyse = new AnalyseMgr(oSession) { WaveMagr = oWave };
            oWave.AusschnittIndexMin = 0;
            oWave.AusschnittIndexMax = aiData.Length;
            // The selection spans every sample, 0 up to aiData.Length, before FFT runs with 1024.
            // FFTGemittelt is called only after FFT returns true.
            if (oAnalyse.FFT(1024, null, null, 0))
            {
                oAnalyse.FFTGemittelt(null);
                double[] adMittel = oAnalyse.FFTMgr.FFTGemitteltResult;
                // IndexOf of the maximum gives the first index holding the largest averaged value,
                // and that same index picks its frequency from adFrequenzen.
                int iMax = Array.IndexOf(adMittel, adMittel.Max());
                Console.WriteLine("Strongest line of the averaged FFT: {0:F1} Hz, {1:F2} dB", oAnalyse.FFTMgr.FFTResults.adFrequenzen[iMax], adMittel[iMax]);
            }
            else
                Console.WriteLine(oAnalyse.FensterZuKurzMeldung);

            // the COM wrapper, through its interface, with every string and array at an address below 2 GB
            const int LOW_INDEX = 30, HIGH_INDEX = 15;
            // The band indices run from 30 down to 15, which gives 30 - 15 + 1 = 16 bands.
            int nBands = LOW_INDEX - HIGH_INDEX + 1;
            _NEFrequencyAnalysisCOM oCOM = new FrequencyAnalyssisCOM();
            // The size allows 4 bytes per sample and 16 bytes per band for the two double result
            // arrays, plus 64 + 1024 bytes for the strings and the 8-byte rounding. For example,
            // 1000 samples give 64 + 4000 + 256 + 1024 = 5344 bytes.
            using (ComClientMemory oMemory = new ComClientMemory(64 + aiData.Length * 4L + nBands * 16L + 1024))
            {
                // On this early return the using block still unmaps the memory.
                if (oCOM.InitWrapper(oMemory.String(REGISTRY_PATH), oMemory.String("example"), oMemory.String("1.0")) != 1)
                    return 1;
                oCOM.SetAnalyseTyp(oMemory.String("Terz"), (int)OctaveAnalysisMgr.FrequencyResolution.FR_3RDOCTAVE,
                    oMemory.String("Terzanalyse"), oMemory.String("terz"));
                Console.WriteLine("Minimum signal length down to {0} Hz: {1:F3} s",
                    oCOM.GetCenterFrequency(LOW_INDEX, (int)OctaveAnalysisMgr.FrequencyResolution.FR_3RDOCTAVE), oCOM.GetMinSignalLength(LOW_INDEX, dScanRate));

                // Init, the analysis and GetResults run in this order. The two result arrays are
                // zero-filled doubles placed in the low block so that the wrapper can write to
                // their addresses.
                oCOM.TimeDomainOctaveAnalysisInit(dScanRate, 0, true, LOW_INDEX, HIGH_INDEX);
                oCOM.TimeDomainOctaveAnalysis(oMemory.Ints(aiData), 0, aiData.Length, oMemory.String(""));
                int padLevel = oMemory.Doubles(new double[nBands]);
                int padFrequencies = oMemory.Doubles(new double[nBands]);
                oCOM.TimeDomainOctaveAnalysisGetResults(padLevel, padFrequencies, nBands);

                // The results are copied out while the block is still mapped, before the using
                // block disposes it.
                double[] adLevel = ComClientMemory.ReadDoubles(padLevel, nBands);
                double[] adFrequencies = ComClientMemory.ReadDoubles(padFrequencies, nBands);
                Console.WriteLine("Third octaves (centre frequency in Hz, level in dB):");
                for (int i = 0; i < nBands; i++)
                    Console.WriteLine("{0,8} {1,8:F2}", adFrequencies[i], adLevel[i]);

                oCOM.ReleaseBuffers();
                oCOM.DisposeWrapper();
            }
            return 0;
        }
    }
}
