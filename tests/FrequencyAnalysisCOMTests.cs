/*
 * Drives the frequency-analysis COM wrapper only through its _NEFrequencyAnalysisCOM interface,
 * passing every string, sample buffer and result buffer as an int address allocated from
 * ComClientMemory. Each test gets a new wrapper and memory block from the constructor, and Dispose
 * shuts the wrapper down before the memory goes. An analysis takes setTerz (SetAnalyseTyp), then
 * TimeDomainOctaveAnalysisInit, one or more TimeDomainOctaveAnalysis calls and finally
 * TimeDomainOctaveAnalysisGetResults through getResults. The tests call ReleaseBuffers before a
 * second Init.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EVDANO.Example;
using EVDANO.FrequencyAnalysis;
using EVDANO.FrequencyAnalysisWrapper;
using Xunit;

namespace EVDANO.Tests
{
    /// <summary>
    /// The wrapper through its interface, with every string and array at an address below 2 GB,
    /// as the example passes them.
    /// </summary>
    public class FrequencyAnalysisCOMTests : IDisposable
    {
        /// <summary>
        /// The third-octave resolution as the int the interface expects.
        /// </summary>
        private const int TERZ = (int)OctaveAnalysisMgr.FrequencyResolution.FR_3RDOCTAVE;
        // third octaves from 2000 Hz (index 17) down to 500 Hz (index 23); 1000 Hz is the fourth
        private const int HIGH = 17, LOW = 23, BANDS = LOW - HIGH + 1;
        /// <summary>
        /// 4 &lt;&lt; 20 is 4 MiB, the pool that every address below is drawn from.
        /// </summary>
        private readonly ComClientMemory m_oMemory = new ComClientMemory(4 << 20);
        private readonly _NEFrequencyAnalysisCOM m_oCOM = new FrequencyAnalyssisCOM();

        public FrequencyAnalysisCOMTests()
        {
            // InitWrapper answers 1 when it accepts its three strings, all passed as addresses.
            Assert.Equal(1, m_oCOM.InitWrapper(m_oMemory.String(@"Software\EVDANO\Tests"), m_oMemory.String("comtests"), m_oMemory.String("1.0")));
        }

        public void Dispose()
        {
            m_oCOM.DisposeWrapper();
            // The wrapper is disposed before the memory block that its strings and buffers were
            // allocated from.
            m_oMemory.Dispose();
        }

        private void setTerz()
        {
            m_oCOM.SetAnalyseTyp(m_oMemory.String("Terz"), TERZ, m_oMemory.String("Terzanalyse"), m_oMemory.String("terz"));
        }

        /// <summary>
        /// Both buffers are prefilled with dPreset so that a call that writes nothing can be told
        /// apart; nResults is the count the wrapper is told, while the reads always take BANDS
        /// values.
        /// </summary>
        private double[][] getResults(int nResults, double dPreset = 0)
        {
            int padLevel = m_oMemory.Doubles(Enumerable.Repeat(dPreset, BANDS).ToArray());
            int padFrequencies = m_oMemory.Doubles(Enumerable.Repeat(dPreset, BANDS).ToArray());
            m_oCOM.TimeDomainOctaveAnalysisGetResults(padLevel, padFrequencies, nResults);
            return new[] { ComClientMemory.ReadDoubles(padLevel, BANDS), ComClientMemory.ReadDoubles(padFrequencies, BANDS) };
        }

        [Fact]
        public void TheBandTablesAnswerThroughTheInterface()
        {
            Assert.Equal(1000.0, m_oCOM.GetCenterFrequency(6, (int)OctaveAnalysisMgr.FrequencyResolution.FR_OCTAVE));
            Assert.Equal(1000.0, m_oCOM.GetCenterFrequency(20, TERZ));
            // An index outside the table answers 0.
            Assert.Equal(0.0, m_oCOM.GetCenterFrequency(99, TERZ));
            Assert.Equal(0.053, m_oCOM.GetKorrekturDB(1000, true));
            Assert.Equal(0.083, m_oCOM.GetKorrekturDB(1000, false));
            Assert.Equal(0.0, m_oCOM.GetKorrekturDB(100, true));

            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // Before any SetAnalyseTyp the minimum length is -1, and a message box names the
                // missing call.
                Assert.Equal(-1.0, m_oCOM.GetMinSignalLength(30, 48000));
                Assert.Contains("SetAnalyseTyp", oAnswerer.AllTexts);
            }
            setTerz();
            // With third octaves, band 30 needs 0.150–0.160 s at 48 kHz and band 37 needs
            // 0.76–0.79 s: higher indices need longer signals.
            Assert.InRange(m_oCOM.GetMinSignalLength(30, 48000), 0.150, 0.160);
            Assert.InRange(m_oCOM.GetMinSignalLength(37, 48000), 0.76, 0.79);
        }

        [Fact]
        public void AnOctaveAnalysisOfIntAndDoubleSamplesFindsTheTone()
        {
            setTerz();
            m_oCOM.TimeDomainOctaveAnalysisInit(48000, 0, true, LOW, HIGH);
            // The second sine starts at sample 48000, so the two one-second calls form one
            // unbroken two-second tone.
            int[] aiErster = TestData.Sine(1000, 1000, 48000, 48000), aiZweiter = TestData.Sine(1000, 1000, 48000, 48000, 48000);
            // Int samples go in the first address with 0 for the double one; the double run below
            // swaps them.
            m_oCOM.TimeDomainOctaveAnalysis(m_oMemory.Ints(aiErster), 0, aiErster.Length, m_oMemory.String("1"));
            m_oCOM.TimeDomainOctaveAnalysis(m_oMemory.Ints(aiZweiter), 0, aiZweiter.Length, m_oMemory.String("2"));
            double[][] aadInt = getResults(BANDS);
            // Result 3 is band 20 (17 + 3), whose centre the band table gives as 1000 Hz.
            Assert.Equal(1000.0, aadInt[1][3]);
            Assert.Equal(3, Array.IndexOf(aadInt[0], aadInt[0].Max()));
            Assert.InRange(aadInt[0][3], 86.3, 87.3);

            m_oCOM.ReleaseBuffers();
            m_oCOM.TimeDomainOctaveAnalysisInit(48000, 0, true, LOW, HIGH);
            // The double run passes the same two seconds in one call and must reach the same
            // level.
            double[] adSamples = TestData.Sine(1000, 1000, 48000, 96000).Select(i => (double)i).ToArray();
            m_oCOM.TimeDomainOctaveAnalysis(0, m_oMemory.Doubles(adSamples), adSamples.Length, m_oMemory.String(""));
            double[][] aadDouble = getResults(BANDS);
            Assert.Equal(3, Array.IndexOf(aadDouble[0], aadDouble[0].Max()));
            Assert.InRange(aadDouble[0][3], 86.3, 87.3);
        }

        [Fact]
        public void TooSmallAResultCountLeavesTheBuffersAsTheyWere()
        {
            setTerz();
            m_oCOM.TimeDomainOctaveAnalysisInit(48000, 0, true, LOW, HIGH);
            int[] ai = TestData.Sine(1000, 1000, 48000, 48000);
            m_oCOM.TimeDomainOctaveAnalysis(m_oMemory.Ints(ai), 0, ai.Length, m_oMemory.String(""));
            // Six slots for seven bands are too few, so the wrapper writes nothing and both
            // buffers keep their 7.0.
            double[][] aad = getResults(BANDS - 1, 7.0);
            Assert.All(aad[0].Concat(aad[1]), d => Assert.Equal(7.0, d));
        }

        [Fact]
        public void StopAnalyseLeavesTheLaterBandsUncomputed()
        {
            // The wrapper's private OctaveAnalysisMgr is taken by reflection to hook its progress
            // callback.
            OctaveAnalysisMgr oMgr = (OctaveAnalysisMgr)typeof(FrequencyAnalyssisCOM)
                .GetField("m_oOctaveAnalysisMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_oCOM);
            // The first progress report stops the analysis, so only result 0 gets a level.
            oMgr.WhileCalculatingDelegateProp = (sText, iValue) => m_oCOM.StopAnalyse();
            setTerz();
            int[] ai = TestData.Sine(1000, 1000, 48000, 48000);
            m_oCOM.TimeDomainOctaveAnalysisInit(48000, 0, true, LOW, HIGH);
            m_oCOM.TimeDomainOctaveAnalysis(m_oMemory.Ints(ai), 0, ai.Length, m_oMemory.String(""));
            double[] adLevel = getResults(BANDS)[0];
            Assert.NotEqual(0.0, adLevel[0]);
            Assert.All(adLevel.Skip(1), d => Assert.Equal(0.0, d));

            // the next Init clears the stop
            oMgr.WhileCalculatingDelegateProp = null;
            m_oCOM.ReleaseBuffers();
            m_oCOM.TimeDomainOctaveAnalysisInit(48000, 0, true, LOW, HIGH);
            m_oCOM.TimeDomainOctaveAnalysis(m_oMemory.Ints(ai), 0, ai.Length, m_oMemory.String(""));
            // With the hook removed, every band gets a level again.
            Assert.All(getResults(BANDS)[0], d => Assert.NotEqual(0.0, d));
        }
    }
}
