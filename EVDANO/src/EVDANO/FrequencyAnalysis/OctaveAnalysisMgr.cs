/*
 * Splits a time signal into octave or fractional-octave bands and gives a level in dB for each
 * band, working block by block. TimeDomainOctaveAnalysisInit sets the scan rate, band width,
 * calibration value and callback, and LowFrequencyIndex and HighFrequencyIndex choose the range of
 * bands; TimeDomainOctaveAnalysis is then called once per block. The first block sizes the result
 * arrays, computes each band's four filter sections with CalcOctaveCoefficients and skips a
 * settling stretch. Later blocks reuse the coefficients and the filter histories in
 * m_aFilterSpeicher, so every band runs on without a break. CalcOctaveFilter does the filtering
 * and the mean-square level, GetCenterFrequency maps indices to frequencies, and GetKorrekturDB
 * adds table corrections to octave and third-octave levels.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Forms;


namespace EVDANO.FrequencyAnalysis
{
    public partial class OctaveAnalysisMgr : AnalyseBase
    {
        /// <summary>
        /// Third-octave centres from 100000 Hz at index 0 down to 0.1 Hz at index 60, 61 entries in
        /// all. A larger index means a lower frequency, and 1000 Hz sits at index 20.
        /// </summary>
        public static double[] gadThirdFrequencies=new[] { 100000.0, 80000.0, 63000.0, 
                                                           50000.0, 40000.0, 31500.0, 
                                                           25000.0, 20000.0, 16000.0, 
                                                           12500.0, 10000.0, 8000.0, 
                                                           6300.0, 5000.0, 4000.0, 
                                                           3150.0, 2500.0, 2000.0, 
                                                           1600.0, 1250.0, 1000.0, 
                                                           800.0, 630.0, 500.0, 
                                                           400.0, 315.0, 250.0, 
                                                           200.0, 160.0, 125.0, 
                                                           100.0, 80.0, 63.0, 
                                                           50.0, 40.0, 31.5, 
                                                           25.0, 20.0, 16.0, 
                                                           12.5, 10.0, 8.0, 
                                                           6.3, 5.0, 4.0, 
                                                           3.15, 2.5, 2.0, 
                                                           1.6, 1.25, 1.0, 
                                                           0.8, 0.63, 0.5, 
                                                           0.4, 0.315, 0.25, 
                                                           0.2, 0.16, 0.125, 
                                                           0.1 };
        
        /// <summary>
        /// Octave centres from 63000 Hz at index 0 down to 0.125 Hz at index 19, 20 entries in all,
        /// with 1000 Hz at index 6. Octave and third-octave indices do not line up, so an index
        /// only has meaning together with its resolution.
        /// </summary>
        public static double[] gadOctaveFrequencies = new[]{ 63000.0, 31500.0, 16000.0, 
                                                              8000.0, 4000.0, 2000.0, 
                                                              1000.0, 500.0, 250.0, 
                                                              125.0, 63.0, 31.5, 
                                                              16.0, 8.0, 4.0, 
                                                              2.0, 1.0, 0.50, 
                                                              0.25, 0.125};
        /// <summary>
        /// The settling stretch skipped at the start of the first block, counted in ramps: a ramp
        /// of 2500 samples gives an i_Skip of 5000.
        /// </summary>
        private const double RAMP_FACTOR = 2.0;
        private const double SKIP_FACTOR = 2.0;
        /// <summary>
        /// Lower bound for the ratio of the raised rate to the highest band's centre;
        /// TimeDomainOctaveAnalysis doubles msf until the ratio reaches it. Coefficients are made
        /// only in the first block, so changing this field between blocks makes msf differ from the
        /// rate the filters were designed for.
        /// </summary>
        public double FACTOR_SCANRATE_TO_HIGHEST = 10.0;

        /// <summary>
        /// TimeDomainOctaveAnalysis turns these into 1, 3, 6, 12 or 24 bands per octave, in this
        /// order.
        /// </summary>
        public enum FrequencyResolution
        {
            FR_OCTAVE,
            FR_3RDOCTAVE,
            FR_6THOCTAVE,
            FR_12THOCTAVE,
            FR_24THOCTAVE
        }


        /// <summary>
        /// State kept for each band between blocks. adD0, adC0 and adC1 hold one coefficient per
        /// filter section, four each. adLastIn holds the last two inputs of the first section, and
        /// adt1 to adt4 the last outputs of the four sections. CalcOctaveFilter reads and writes
        /// only entries 0 and 1 of these history arrays.
        /// </summary>
        public struct FilterSpeicher
        {
			public double[] adt1;
			public double[] adt2;
			public double[] adt3;
			public double[] adt4;
			public double[] adLastIn;
			public double[] adD0;
			public double[] adC0;
			public double[] adC1;
			public double dLastVal;// last input value of the filter

		};


        /// <summary>
        /// Result of the latest block. Entry i belongs to band index HighFrequencyIndex + i, so
        /// entry 0 is the highest band. adPegel holds -1000 for bands that are too high for the
        /// scan rate, and the aadFilterOutputs entries are null when only levels are computed.
        /// </summary>
        public struct OctaveResult
        {
            public double[] adPegel;
            public double[] adFrequenzen;
            public double[][] aadFilterOutputs;
        }

        /// <summary>
        /// One row of the correction table: a whole-hertz centre frequency and its dB additions for
        /// third-octave and octave levels.
        /// </summary>
        private struct PegelKorrekturen
        {
            public int iFrequenz;
            public double dKorrektorTerzDB;
            public double dKorrektorOktavDB;
        }


        public AnalyseTyp AnalyseTyp
        {
            get { return m_oAnalyseTyp; }
        }

        private AnalyseBase.AfterFinishAnalyseDelegate m_oAfterFinishOktavAnalyse;
        private FilterSpeicher[] m_aFilterSpeicher;
        private PegelKorrekturen[] m_aPegelKorrekturen;
        private OctaveResult m_oResult;
        private double m_dScanRate = 0.0;
        private double m_dKalibrierWert = 0.0;
        private int m_uLowFrequencyIndex;
        private int m_uHighFrequencyIndex;
        private AnalyseTyp m_oAnalyseTyp;
        /// <summary>
        /// Stays true until a block finishes without error. While it is true, the next block
        /// allocates buffers, computes coefficients and skips the settling stretch. Init and
        /// ReleaseBuffers set it again.
        /// </summary>
        private bool m_bFirstTime = true;
        private bool m_bNurPegelBerechnung = false;
        private bool m_bFirstFilter;
        /// <summary>
        /// Stays set after StopAnalyse until TimeDomainOctaveAnalysisInit clears it, so every later
        /// block also stops after its first band.
        /// </summary>
        private bool m_bStopAnalyse = false;

        public OctaveAnalysisMgr(ErrorLogger oErrorLogger) : base (oErrorLogger)
        {
            // 21 rows for the third-octave centres from 200 Hz to 20000 Hz. The octave column is
            // non-zero only at the octave centres 250, 500, 1000, 2000, 4000, 8000 and 16000 Hz.
            m_aPegelKorrekturen = new PegelKorrekturen[21];

            m_aPegelKorrekturen[0].iFrequenz = 200;
            m_aPegelKorrekturen[0].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[0].dKorrektorTerzDB = 0.002;

            m_aPegelKorrekturen[1].iFrequenz = 250;
            m_aPegelKorrekturen[1].dKorrektorOktavDB = 0.004;
            m_aPegelKorrekturen[1].dKorrektorTerzDB = 0.004;

            m_aPegelKorrekturen[2].iFrequenz = 315;
            m_aPegelKorrekturen[2].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[2].dKorrektorTerzDB = 0.007;

            m_aPegelKorrekturen[3].iFrequenz = 400;
            m_aPegelKorrekturen[3].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[3].dKorrektorTerzDB = 0.009;

            m_aPegelKorrekturen[4].iFrequenz = 500;
            m_aPegelKorrekturen[4].dKorrektorOktavDB = 0.019;
            m_aPegelKorrekturen[4].dKorrektorTerzDB = 0.013;

            m_aPegelKorrekturen[5].iFrequenz = 630;
            m_aPegelKorrekturen[5].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[5].dKorrektorTerzDB = 0.0235;

            m_aPegelKorrekturen[6].iFrequenz = 800;
            m_aPegelKorrekturen[6].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[6].dKorrektorTerzDB = 0.034;

            m_aPegelKorrekturen[7].iFrequenz = 1000;
            m_aPegelKorrekturen[7].dKorrektorOktavDB = 0.083;
            m_aPegelKorrekturen[7].dKorrektorTerzDB = 0.053;

            m_aPegelKorrekturen[8].iFrequenz = 1250;
            m_aPegelKorrekturen[8].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[8].dKorrektorTerzDB = 0.084;

            m_aPegelKorrekturen[9].iFrequenz = 1600;
            m_aPegelKorrekturen[9].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[9].dKorrektorTerzDB = 0.137;

            m_aPegelKorrekturen[10].iFrequenz = 2000;
            m_aPegelKorrekturen[10].dKorrektorOktavDB = 0.338;
            m_aPegelKorrekturen[10].dKorrektorTerzDB = 0.223;

            m_aPegelKorrekturen[11].iFrequenz = 2500;
            m_aPegelKorrekturen[11].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[11].dKorrektorTerzDB = 0.336;

            m_aPegelKorrekturen[12].iFrequenz = 3150;
            m_aPegelKorrekturen[12].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[12].dKorrektorTerzDB = 0.225;

            m_aPegelKorrekturen[13].iFrequenz = 4000;
            m_aPegelKorrekturen[13].dKorrektorOktavDB = 1.380;
            m_aPegelKorrekturen[13].dKorrektorTerzDB = 0.364;

            m_aPegelKorrekturen[14].iFrequenz = 5000;
            m_aPegelKorrekturen[14].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[14].dKorrektorTerzDB = 0.570;

            m_aPegelKorrekturen[15].iFrequenz = 6300;
            m_aPegelKorrekturen[15].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[15].dKorrektorTerzDB = 0.597;

            m_aPegelKorrekturen[16].iFrequenz = 8000;
            m_aPegelKorrekturen[16].dKorrektorOktavDB = 1.982;
            m_aPegelKorrekturen[16].dKorrektorTerzDB = 0.966;

            m_aPegelKorrekturen[17].iFrequenz = 10000;
            m_aPegelKorrekturen[17].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[17].dKorrektorTerzDB = 1.517;

            m_aPegelKorrekturen[18].iFrequenz = 12500;
            m_aPegelKorrekturen[18].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[18].dKorrektorTerzDB = 2.083;

            m_aPegelKorrekturen[19].iFrequenz = 16000;
            m_aPegelKorrekturen[19].dKorrektorOktavDB = 4.502;
            m_aPegelKorrekturen[19].dKorrektorTerzDB = 3.464;

            m_aPegelKorrekturen[20].iFrequenz = 20000;
            m_aPegelKorrekturen[20].dKorrektorOktavDB = 0.0;
            m_aPegelKorrekturen[20].dKorrektorTerzDB = 5.570;
        }

        /// <summary>
        /// Falls die Messung unter Artemis (2002) durchgeführt wurde, müssen die Pegel an die nicht kalibrierten Geräte der Serie 02dB angepasst werden
        /// Dies gilt für folgende FFA bzw SLM2-Software-Versionen: 3.10, 4.02, 4.52 
        /// </summary>
        /// <param name="iFrequenz">Mittenfrequenz</param>
        /// <param name="bTerz">true für Terzpegel, false für Oktav</param>
        /// <returns></returns>
        public double GetKorrekturDB(int iFrequenz, bool bTerz)
        {
            if (iFrequenz < 200)
            {
                //Korrekturen erst für 200 Hz und aufwärts
                return 0.0;
            }

            int i;
            // Exact match on the whole-hertz centre as rounded by the caller. 1000 Hz gives 0.053
            // dB for thirds and 0.083 dB for octaves, 800 Hz gives 0.0 for octaves, and 25000 Hz
            // finds no row and gives 0.0.
            for (i = 0; i < m_aPegelKorrekturen.Length; i++)
            {
                if (m_aPegelKorrekturen[i].iFrequenz == iFrequenz)
                {
                    if (bTerz)
                        return m_aPegelKorrekturen[i].dKorrektorTerzDB;
                    else
                        return m_aPegelKorrekturen[i].dKorrektorOktavDB;
                }
            }

            return 0.0;
        }


        /// <summary>
        /// Example: third octave at 48000 Hz with a 100 Hz lowest band gives b - 1 = 0.2589. Then n
        /// = 96000 / 0.2589 / 100 ≈ 3708 samples, and the length is 3708 / 48000 * 2 ≈ 0.155 s. f_g
        /// is the centre of the band at uLowFrequencyIndex.
        /// </summary>
        public double GetMinSingalLength(int uLowFrequencyIndex, AnalyseTyp oAnalyseTyp, double dScanRate)
        {
            // Uses the same index and formula as the ramp in TimeDomainOctaveAnalysis, before that
            // ramp is capped at a quarter of the block. The returned length therefore equals
            // RAMP_FACTOR ramps, which is the settling stretch skipped in the first block. The
            // Int64 cast truncates the sample count.
            double f_g = GetCenterFrequency(uLowFrequencyIndex, oAnalyseTyp.Bandbreite);
            //T = 2 / (b * f_g)
            Int64 n_sn = (Int64)((dScanRate * 2) / (GetRelativeBandwidth(oAnalyseTyp.Bandbreite) - 1.0) / f_g);
            //t = n*dt
            double dSingalLength = ((double)n_sn / dScanRate) * 2;
            return dSingalLength;
        }


        /// <summary>
        /// Must run before the first block of a run. It resets the first-block and stop flags, so
        /// the next TimeDomainOctaveAnalysis call reallocates buffers and recomputes coefficients.
        /// It also replaces any callback set through AfterFinishOktavanalyse. LowFrequencyIndex and
        /// HighFrequencyIndex are left as they are and must also be set before the first block.
        /// </summary>
        public void TimeDomainOctaveAnalysisInit(double dScanRate, AnalyseTyp oAnalyseTyp, double dKalibrierWert, AnalyseBase.AfterFinishAnalyseDelegate oAfterFinishedDelegate, bool bNurPegelberechnung)
        {
            m_dScanRate = dScanRate;
            m_oAnalyseTyp = oAnalyseTyp;
            m_dKalibrierWert = dKalibrierWert;
            m_oAfterFinishOktavAnalyse = oAfterFinishedDelegate;
            m_bFirstTime = true;
            m_bNurPegelBerechnung = bNurPegelberechnung;
            m_bStopAnalyse = false;

        }

        /// <summary>
        /// Clears only the fields of m_oResult. A copy taken earlier from OctaveAnalyseResult keeps
        /// its adPegel and adFrequenzen arrays, but it sees nulls in aadFilterOutputs, because the
        /// loop empties that shared jagged array before dropping it. The next block starts over as
        /// a first block.
        /// </summary>
        public void ReleaseBuffers()
        {
            m_oResult.adFrequenzen = null;
            m_oResult.adPegel = null;
            m_aFilterSpeicher = null;

            if (m_oResult.aadFilterOutputs != null)
            {
                for (int i = 0; i < m_oResult.aadFilterOutputs.Length; i++)
                {
                    m_oResult.aadFilterOutputs[i] = null;
                }
                m_oResult.aadFilterOutputs = null;
            }

            m_bFirstTime = true;
        }

        public void TimeDomainOctaveAnalysis(int[] aiData, double[] adData, string sSuffixForDelegate)
        {
            if (aiData == null && adData == null)
                throw new Exception("TimeDomainOctaveAnalysis: es muss eines der Eingangsarrays mit Daten gefüllt sein");

            // Integer input is used when both arrays are given. An empty array gives a NaN level
            // from 0/0 in CalcOctaveFilter. Reading the last sample at index -1 then throws
            // IndexOutOfRangeException, which the handler below logs.
            int iDataRead = aiData!=null?aiData.Length:adData.Length;
            int iFilterCount;
            double dOctaveCenterFrequency, dPrevOctaveCenterFrequency;
            double dScanRate;
            UInt32 iOctaveFraction = 1;

            long n_Ramp = 0;
            uint i_Skip =0;
            UInt32 msf;
            long vz;
            uint n_iter;

            try
            {
                // Expects LowFrequencyIndex to be at least HighFrequencyIndex, since a larger
                // index is a lower frequency: third-octave indices 20 to 30 give 11 bands, from
                // 1000 Hz down to 100 Hz. Both indices must stay the same for all blocks of a run,
                // because the arrays are sized only in the first block.
                iFilterCount = m_uLowFrequencyIndex - m_uHighFrequencyIndex + 1;
                // The highest centre drives the rate multiplier below, and the lowest centre sets
                // the settling ramp.
                dOctaveCenterFrequency = GetCenterFrequency(m_uHighFrequencyIndex,m_oAnalyseTyp.Bandbreite);
                dPrevOctaveCenterFrequency = GetCenterFrequency(m_uLowFrequencyIndex, m_oAnalyseTyp.Bandbreite);

                // iOctaveFraction is the number of bands per octave and is used to halve msf once
                // per octave. An unknown value keeps 1.
                switch (m_oAnalyseTyp.Bandbreite)
                {
                    case FrequencyResolution.FR_OCTAVE:
                        iOctaveFraction = 1;
                        break;
                    case FrequencyResolution.FR_3RDOCTAVE:
                        iOctaveFraction = 3;
                        break;
                    case FrequencyResolution.FR_6THOCTAVE:
                        iOctaveFraction = 6;
                        break;
                    case FrequencyResolution.FR_12THOCTAVE:
                        iOctaveFraction = 12;
                        break;
                    case FrequencyResolution.FR_24THOCTAVE:
                        iOctaveFraction = 24;
                        break;
                    default:
                        break;
                }

                // Only the first block gets a ramp and a skip. Later blocks continue from the
                // saved filter histories and use every sample, with n_Ramp and i_Skip left at 0.
                if (m_bFirstTime)
                {
                    //To ensure the filters to be settled, some data is added to the beginning. This load is equal to the ramp
                    //used for the decimation of the signal
                    n_Ramp = (long)((m_dScanRate * 2.0 / (GetRelativeBandwidth(m_oAnalyseTyp.Bandbreite) - 1.0) / dPrevOctaveCenterFrequency));
                    // Example: thirds at 48000 Hz with 100 Hz as the lowest band give about 3708
                    // samples, but a 10000-sample block caps this at 2500, so i_Skip becomes 5000.
                    // The cap keeps i_Skip at no more than half the block, so at least half of a
                    // non-empty first block counts toward the level.
                    n_Ramp = System.Math.Min(n_Ramp, iDataRead / 4);
                    i_Skip = (uint)(RAMP_FACTOR * n_Ramp);
                }

                //the length of the data block is intacted
                vz = iDataRead - i_Skip;
                vz = System.Math.Max(vz, 0);


                // Calculate the decimation factor for inital calculation. 
                // To low center frequencies the signal is strongly decimated, to high frequencies slightly decimated.
                msf = 1;
                // Doubles msf until the raised rate is at least FACTOR_SCANRATE_TO_HIGHEST times
                // the highest centre. For 48000 Hz with a 20000 Hz top band the ratio goes 2.4,
                // 4.8, 9.6, 19.2, ending at msf = 8. The result depends only on the scan rate and
                // the highest band, so each block gets the value the coefficients were made with.
                while (m_dScanRate * msf / dOctaveCenterFrequency < FACTOR_SCANRATE_TO_HIGHEST)
                {
                    msf *= 2;
                }


                if (m_bFirstTime)
                {
                    // Sized from the band count in the first block. adPegel is rewritten by every
                    // block, so only the levels of the latest block remain.
                    m_oResult.adPegel = new double[iFilterCount];
                    m_oResult.adFrequenzen = new double[iFilterCount];
                    m_oResult.aadFilterOutputs = new double[iFilterCount][];
                    m_aFilterSpeicher = new FilterSpeicher[iFilterCount];
                }


                // Calculation of the coefficients and filtering
                n_iter = 0;

                for (int i = 0; i < iFilterCount; i++, n_iter++)
                {

                    if (m_bFirstTime)
                    {
                        // Each output array has one entry per input sample of the first block.
                        // With bNurPegelberechnung they stay null, and CalcOctaveFilter stores no
                        // samples.
                        if(!m_bNurPegelBerechnung)
                            m_oResult.aadFilterOutputs[i] = new double[iDataRead];
                        else
                            m_oResult.aadFilterOutputs[i] = null;
                        
                    }

                    // For high frequency filters the decimation factor has to be adopted:
                    // it is halved after every octave.
                    if (msf > 1)
                    {
                        // Checked at the start of each band. With thirds and msf = 8, bands 0 to 2
                        // run at 8, bands 3 to 5 at 4, bands 6 to 8 at 2 and the rest at 1. Once
                        // msf reaches 1 it no longer changes.
                        if (n_iter == iOctaveFraction)
                        {
                            n_iter = 0;
                            msf = (UInt32)(msf / 2.0);
                        }
                    }
                    // The rate at which this band's filter runs and for which its coefficients are
                    // designed.
                    dScanRate = m_dScanRate * msf;


                    if (m_bFirstTime)
                    {
                        m_oResult.adFrequenzen[i] = GetCenterFrequency(m_uHighFrequencyIndex+i, m_oAnalyseTyp.Bandbreite);
                    }

                    dOctaveCenterFrequency = m_oResult.adFrequenzen[i];


                    // only frequencies below half the scan rate are filtered
                    if (dOctaveCenterFrequency < (m_dScanRate / 2.0))
                    {
                        if (m_bFirstTime)
                        {
                            m_aFilterSpeicher[i].adD0 = new double[4];
                            m_aFilterSpeicher[i].adC0 = new double[4];
                            m_aFilterSpeicher[i].adC1 = new double[4];
                            m_aFilterSpeicher[i].adLastIn = new double[2];
                            m_aFilterSpeicher[i].adt1 = new double[8];
                            m_aFilterSpeicher[i].adt2 = new double[8];
                            m_aFilterSpeicher[i].adt3 = new double[8];
                            m_aFilterSpeicher[i].adt4 = new double[8];
                            m_aFilterSpeicher[i].dLastVal = 0;

                            // Made once per band, in the first block, with the msf that block has
                            // for this band.
                            CalcOctaveCoefficients(dOctaveCenterFrequency, dScanRate, m_aFilterSpeicher[i].adD0, m_aFilterSpeicher[i].adC0, m_aFilterSpeicher[i].adC1,m_oAnalyseTyp.Bandbreite);
                        }

                        m_bFirstFilter = i == 0 ? true : false;

                        // Mean-square level in dB, plus the calibration value and a fixed offset.
                        // The filter histories are passed as arrays and updated in place. dLastVal
                        // is passed by value and is written back after the corrections.
                        m_oResult.adPegel[i] = CalcOctaveFilter(aiData,  adData, m_oResult.aadFilterOutputs[i],
                                                                                    m_aFilterSpeicher[i].adD0, m_aFilterSpeicher[i].adC0, m_aFilterSpeicher[i].adC1,
                                                                                    m_aFilterSpeicher[i].adt1, m_aFilterSpeicher[i].adt2, m_aFilterSpeicher[i].adt3, m_aFilterSpeicher[i].adt4,
                                                                                    m_aFilterSpeicher[i].adLastIn, msf,
                                                                                    n_Ramp, i_Skip, m_aFilterSpeicher[i].dLastVal)
                                                                                    + m_dKalibrierWert 
                                                                                    + 29.755;

                        // Rounds the centre to whole hertz for the table, so 31.5 becomes 32 and
                        // 1000.0 stays 1000. Finer resolutions get no correction.
                        switch (m_oAnalyseTyp.Bandbreite)
                        {
                            case FrequencyResolution.FR_OCTAVE:
                                m_oResult.adPegel[i] += GetKorrekturDB((int)(m_oResult.adFrequenzen[i] + 0.5), false);
                                break;
                            case FrequencyResolution.FR_3RDOCTAVE:
                                m_oResult.adPegel[i] += GetKorrekturDB((int)(m_oResult.adFrequenzen[i] + 0.5), true);
                                break;
                            case FrequencyResolution.FR_6THOCTAVE:

                                break;
                            case FrequencyResolution.FR_12THOCTAVE:

                                break;
                            case FrequencyResolution.FR_24THOCTAVE:

                                break;
                        }

                                //letzten Eingangswert für das nächste Datenpaket speichern
                                m_aFilterSpeicher[i].dLastVal = aiData!=null?aiData[iDataRead-1]:adData[iDataRead-1];

                    }
                    else
                    {
                        // Marker for bands at or above half the scan rate. Such a band stores no
                        // dLastVal.
                        m_oResult.adPegel[i] = -1000.0;
                    }
                    if (WhileCalculatingDelegateProp != null)
                    {
                        // Whole percent after each band: with 3 bands the steps are 33, 66 and
                        // 100.
                        WhileCalculatingDelegateProp("Berechnung Terz/Oktavanalyse" + sSuffixForDelegate, (i + 1) * 100 / iFilterCount);
                    }
                    // StopAnalyse lets the calculation stop after this band
                    if (m_bStopAnalyse)
                        break;
                }
            }
            catch (OutOfMemoryException oexp)
            {
                // Logged and not rethrown. The finish callback does not run, and a first block
                // stays the first block.
                m_oErrorLogger.LogError(oexp,"Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung.", "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung.", 13, ErrorType.Error, MessageBoxButtons.OK, null);
                return;
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch(IndexOutOfRangeException oexp)
            {
                // For example a block longer than the first one, whose output buffers it overruns.
                m_oErrorLogger.LogError(oexp, null, null, 13, ErrorType.Error, MessageBoxButtons.OK, null);
                return;
            }
            catch (Exception exp)
            {
                // Like the other handlers, it returns before the callback and leaves m_bFirstTime
                // unchanged. The modal message box also blocks this thread until it is closed.
                m_oErrorLogger.LogError(exp,null,null, 13,ErrorType.Error, MessageBoxButtons.OK, null);
                MessageBox.Show("Es ist ein Problem aufgetreten in TimeDomainOctaveAnalysis()" + System.Environment.NewLine + System.Environment.NewLine + exp.Message + System.Environment.NewLine + exp.StackTrace, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }

            // Also reached after a thread abort; the other handlers return before this.
            if(m_oAfterFinishOktavAnalyse!=null)
                m_oAfterFinishOktavAnalyse();

            m_bFirstTime = false; //wenn weitere Pakete nachkommen, werden die Filterdaten weiterverwendet
        }
        
        
        /// <summary>
        /// Takes effect after the band that is being filtered. The callback still runs, and the
        /// block counts as finished.
        /// </summary>
        public override void StopAnalyse()
        {
            base.StopAnalyse();
            m_bStopAnalyse = true;
        }

        /// <summary>
        /// Must be set after TimeDomainOctaveAnalysisInit, because Init overwrites the callback.
        /// </summary>
        public AfterFinishAnalyseDelegate AfterFinishOktavanalyse
        {
            set
            {
                m_oAfterFinishOktavAnalyse = value;
            }
        }

        /// <summary>
        /// Builds four second-order band-pass sections set geometrically around the centre. Two sit
        /// at the centre multiplied and divided by DQD21, using dQ. Two sit at the centre
        /// multiplied and divided by DRV12, using SCALE1. For thirds at 1000 Hz both factors are
        /// 1.10, so two sections sit at 1100 Hz and two at about 909.1 Hz; for octaves they sit at
        /// 1420, 1170, 854.7 and 704.2 Hz.
        /// </summary>
        private void CalcOctaveCoefficients(double dCenterFrequency, double dScanRate, double[] adD0, double[] adC0, double[] adC1, FrequencyResolution eResolution)
        {
            double dO = 0.0;
            double BANDWIDTH = 0.0;
            double dC1 = 0.0;
            double dQ = 0.0;
            double SCALE1 = 0.0;
            double DQD21 = 0.0;
            double DRV12 = 0.0;
            double dOmega = 0.0;
            double WT = 0.0;
            double WTH = 0.0;
            double AT = 0.0;

            //Eigenfrequenz des Biquad Filters ist äquivalent Mittelfrequenz zur Terz/Oktavanalyse
            switch (eResolution)
            {
                case FrequencyResolution.FR_OCTAVE:
                    dC1 = 2.71;
                    dQ = 4.0;
                    SCALE1 = 6.2;
                    DQD21 = 1.17;
                    DRV12 = 1.42;
                    break;

                case FrequencyResolution.FR_3RDOCTAVE:
                    dC1 = 1.517;
                    dQ = 3.9;
                    SCALE1 = 8.1;
                    DQD21= 1.10;
                    DRV12 = 1.10;
                    break;

                case FrequencyResolution.FR_6THOCTAVE:
                    dC1 = 2.664;
                    dQ = 20.0;
                    SCALE1 = 29.0;
                    DQD21= 1.03;
                    DRV12 = 1.08;
                    break;

                case FrequencyResolution.FR_12THOCTAVE:
                    dC1 =  1.478;
                    dQ = 15.0;
                    SCALE1 = 25.0;
                    DQD21= 1.015;
                    DRV12 = 1.035;
                    break;

                case FrequencyResolution.FR_24THOCTAVE:
                    dC1 =  1.297;
                    dQ = 20.0;
                    SCALE1 = 42.0;
                    DQD21= 1.008;
                    DRV12= 1.015;
                    break;
            }



            for (uint i = 0; i < 4; i++)
            {
                switch (i)
                {
                    case 0:
                        dO = dCenterFrequency * DRV12;	//hier wird also der höchste/obere im Band der Bereich festgelegt						
                        BANDWIDTH = SCALE1;
                        break;
                    case 1:
                        dO = dCenterFrequency * DQD21;								
                        BANDWIDTH = dQ;
                        break;
                    case 2:
                        dO = dCenterFrequency / DQD21;		
                        BANDWIDTH = dQ;
                        break;
                    case 3:
                        dO = dCenterFrequency / DRV12;	
                        BANDWIDTH = SCALE1;
                        break;
                }

                // Bilinear-transform pre-warping: dOmega = cot(π·dO/dScanRate), which is positive
                // while dO stays below half of dScanRate. A section at 1100 Hz with a rate of
                // 48000 Hz gives about 13.9.
                dOmega = 1.0 / System.Math.Tan((System.Math.PI / dScanRate) * dO);
                WT = 1.0 / BANDWIDTH;
                WTH = dC1 / BANDWIDTH;
                AT = 1.0 + WT * dOmega + dOmega * dOmega;

                // CalcOctaveFilter runs each section as y[n] = −d0·(x[n] − x[n−2]) − c1·y[n−1] −
                // c0·y[n−2], with AT scaling the leading coefficient to 1. The section's gain at
                // its own centre is WTH/WT, which is dC1.
                adD0[i] = -WTH * dOmega / AT;
                adC0[i] = (1.0 - WT * dOmega + dOmega * dOmega) / AT;
                adC1[i] = 2.0 * (1.0 - dOmega * dOmega) / AT;
            }
        }


        /// <summary>
        /// Filters one block for one band through the four sections of CalcOctaveCoefficients in a
        /// cascade and returns 10*log10 of the mean square of the output from input sample i_Skip
        /// on. The input is read msf times oversampled, with a ramp of n_Ramp input samples.
        /// adLastIn and adt1 to adt4 keep the last two inputs and outputs of the sections, so the
        /// next block of the band goes on from there.
        /// </summary>
        private double CalcOctaveFilter(int[] aiData, double[] adData, double[] adFilterOutput,
            double[] adD0, double[] adC0, double[] adC1,
            double[] adt1, double[] adt2, double[] adt3, double[] adt4,
            double[] adLastIn, UInt32 msf, long n_Ramp, uint i_Skip, double dLastVal)
        {
            // GetDoubleVal is called msf times per input sample. The reader gets the ramp length
            // in raised-rate samples (n_Ramp·msf) and the last sample of the previous block, and
            // the integer path truncates that saved value to int.
            ExtrapolatedReader oReader = aiData != null
                ? new ExtrapolatedReader(aiData, msf, (uint)(n_Ramp * msf), (int)dLastVal)
                : new ExtrapolatedReader(adData, msf, (uint)(n_Ramp * msf), dLastVal);
            int iDataRead = aiData != null ? aiData.Length : adData.Length;
            // the input of each section is the output of the one before
            double[][] aadIn = new double[][] { adLastIn, adt1, adt2, adt3 };
            double[][] aadOut = new double[][] { adt1, adt2, adt3, adt4 };
            double[] adY = new double[4];
            double dSumOfSquare = 0.0;
            long lCount = 0;

            // A block of N samples runs N·msf filter steps.
            for (int i = 0; i < iDataRead; i++)
            {
                for (uint k = 0; k < msf; k++)
                {
                    double dX = oReader.GetDoubleVal();
                    double dIn = dX;
                    // all four outputs first, since each section reads its input two steps back
                    for (int s = 0; s < 4; s++)
                    {
                        adY[s] = adD0[s] * (aadIn[s][1] - dIn) - adC1[s] * aadOut[s][0] - adC0[s] * aadOut[s][1];
                        dIn = adY[s];
                    }
                    adLastIn[1] = adLastIn[0];
                    adLastIn[0] = dX;
                    for (int s = 0; s < 4; s++)
                    {
                        aadOut[s][1] = aadOut[s][0];
                        aadOut[s][0] = adY[s];
                    }
                    // i_Skip is counted in input samples, so each counted input sample adds msf
                    // squares, and the level is the mean of all of them.
                    if (i >= i_Skip)
                    {
                        dSumOfSquare += dIn * dIn;
                        lCount++;
                    }
                }
                // Only the last of the msf outputs for each input sample is stored, which keeps
                // the stored output at the input rate.
                if (adFilterOutput != null)
                    adFilterOutput[i] = adt4[0];
            }
            // With no counted samples, as for an empty block, this is log10 of 0/0 and gives NaN.
            // An all-zero signal gives negative infinity.
            return 10.0 * System.Math.Log10(dSumOfSquare / lCount);
        }

        /// <summary>
        /// Ratio of the upper to the lower band edge, 10^(0.3/N) for N bands per octave: about
        /// 1.995, 1.259, 1.122, 1.059 and 1.029.
        /// </summary>
        private double GetRelativeBandwidth(FrequencyResolution eResolution)
        {
            switch (eResolution)
            {
                case FrequencyResolution.FR_OCTAVE:
                    return System.Math.Pow(10, 0.3); //fUpper/fLower
                case FrequencyResolution.FR_3RDOCTAVE:
                    return System.Math.Pow(10, 0.1);
                case FrequencyResolution.FR_6THOCTAVE:
                    return System.Math.Pow(10, 0.05);
                case FrequencyResolution.FR_12THOCTAVE:
                    return System.Math.Pow(10, 0.025);
                case FrequencyResolution.FR_24THOCTAVE:
                    return System.Math.Pow(10, 0.0125);
                default:
                    return 1.0;
            }
        }



        /// <summary>
        /// Octave and third use the tables. The finer resolutions use 1000·10^((M − n)/K) with M =
        /// 40, 80, 160 and K = 20, 40, 80, so index 0 is 100000 Hz and 1000 Hz sits at index 40, 80
        /// or 160. An index outside a table lands in the catch and gives 0.0, and so does an
        /// unknown resolution.
        /// </summary>
        public double GetCenterFrequency(int nIndex, FrequencyResolution eResolution)
        {
            try
            {
                switch (eResolution)
                {
                    case FrequencyResolution.FR_OCTAVE:
                        //index = 0 gibt 63000 Hz zurück
                        return gadOctaveFrequencies[nIndex];
                    case FrequencyResolution.FR_3RDOCTAVE:
                        //index = 0 gibt 100000 Hz zurück
                        return gadThirdFrequencies[nIndex];
                    case FrequencyResolution.FR_6THOCTAVE:
                        return 1000.0 * System.Math.Pow(10.0, ((40.0 - (double)nIndex) / 20.0));
                    case FrequencyResolution.FR_12THOCTAVE:
                        return 1000.0 * System.Math.Pow(10.0, ((80.0 - (double)nIndex) / 40.0));
                    case FrequencyResolution.FR_24THOCTAVE:
                        return 1000.0 * System.Math.Pow(10.0, ((160.0 - (double)nIndex) / 80.0));
                }
            }
            catch (Exception)
            {
            }
            return 0.0;
        }

        /// <summary>
        /// Returns a copy of the struct, but its arrays are the live ones that the next block
        /// overwrites.
        /// </summary>
        public OctaveResult OctaveAnalyseResult
        {
            get { return m_oResult; }
        }

        public int LowFrequencyIndex
        {
            get { return m_uLowFrequencyIndex; }
            set { m_uLowFrequencyIndex = value; }
        }

        public int HighFrequencyIndex
        {
            get {return m_uHighFrequencyIndex; }
            set { m_uHighFrequencyIndex = value; }
        }

        private AnalyseBase.AfterFinishAnalyseDelegate AfterFinishOktavAnalyse
        {
            set { m_oAfterFinishOktavAnalyse = value; }
        }
    }
}
