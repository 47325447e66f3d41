using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using EVDANO.WaveHandling;
using EVDANO.FrameworkBase;
using EVDANO;

namespace EVDANO.FrequencyAnalysis
{
    /// <summary>
    /// hier kommen die Analysethreads und Funktionen zusammen.
    /// </summary>
    public class AnalyseMgr
    {
        protected WaveMgr m_oWaveMagr;
        protected FFTManager m_oFFTMgr ;
        protected EltaRio m_oEltaRio ;
        protected AnalyseBase.WhileCalculatingDelegate m_oWhileFFT;
        protected Thread m_oOktavAnalyseThread;
        protected Thread m_oFFTThread;
        protected Thread m_oFFTGemitteltThread;
        private string m_sFensterZuKurz;
        protected OctaveAnalysisMgr m_oOktaveAnalyseManager;
        private delegate void AnalyseAbbrechen();
        private AnalyseAbbrechen m_oAnalyseAbbrechen=null;

        public AnalyseMgr(EltaRio oS)
        {
            m_oEltaRio = oS;
            m_oFFTMgr = new FFTManager( m_oEltaRio.ErrorLogger);
            m_oOktaveAnalyseManager = new OctaveAnalysisMgr( m_oEltaRio.ErrorLogger);
        }

        #region Properties
        public WaveMgr WaveMagr
        {
            get { return m_oWaveMagr; }
            set { m_oWaveMagr = value; }
        }
        public string FensterZuKurzMeldung
        {
            get { return m_sFensterZuKurz; }
        }
        #endregion

        public bool FFT(uint uFFTBlockLength, AnalyseBase.AfterFinishAnalyseDelegate afterFinishFFTAnalyse, AnalyseBase.WhileCalculatingDelegate oWhileFFT, double dKalibrierwert)
        {
            var lSignalLength = m_oWaveMagr.AusschnittIndexMax - m_oWaveMagr.AusschnittIndexMin;

            if (lSignalLength < uFFTBlockLength)
            {
                m_sFensterZuKurz = string.Format("Die Aufnahme / der Ausschnitt ist nicht lang genug für die FFT-Analyse." + Environment.NewLine +
                                      "Die Aufnahme muss mindestens {0:F2}s lang sein.", (double)uFFTBlockLength / (double)m_oWaveMagr.WaveHeaderData.dScanRate);
                FFTMgr.FFTResults = new FFTManager.FFTResult();
                return false;
            }

            if (m_oFFTThread != null && m_oFFTThread.ThreadState == System.Threading.ThreadState.Running)
            {
                m_oFFTThread.Abort();
                Thread.Sleep(100);
            }

            m_oWhileFFT = oWhileFFT;

            m_oFFTMgr.WhileCalculatingDelegateProp = m_oWhileFFT;
            m_oFFTMgr.AfterFinishFFT = afterFinishFFTAnalyse;

            var aiData = m_oWaveMagr.GetInt32RawDataForAusschnitt(); 

            m_oFFTMgr.FFTInBlocksInit(aiData, uFFTBlockLength, uFFTBlockLength/2, 
                m_oWaveMagr.WaveHeaderData.dScanRate, dKalibrierwert, true, m_oWhileFFT);
            m_oFFTMgr.FFTInBlocks();

            return true;
        }


        /// <summary>
        /// startet die Mittelung der Abschnitte bei einer FFT-Analyse
        /// </summary>
        /// <param name="afterFinishFFTGemitteltAnalyse">Methode die nach Ende der Analyse aufgerufen werden soll</param>
        public void FFTGemittelt(AnalyseBase.AfterFinishAnalyseDelegate afterFinishFFTGemitteltAnalyse)
        {
            if (m_oFFTGemitteltThread != null && m_oFFTGemitteltThread.ThreadState == System.Threading.ThreadState.Running)
            {
                m_oFFTGemitteltThread.Abort();
                Thread.Sleep(100);
            }
            m_oFFTMgr.AfterFinishFFTGemittelt = afterFinishFFTGemitteltAnalyse;
            m_oFFTMgr.FFTMittelwert();
        }

        public bool Oktavanalyse(ref int[] aiData, AnalyseTyp oAnalyseTyp, int nLowFrequencyIndex, int nHighFrequencyIndex,
                                 AnalyseBase.AfterFinishAnalyseDelegate afterFinishAnalyse, double dKalibrierwert, bool bNurPegelBerechnen)
        {
            m_oOktaveAnalyseManager.LowFrequencyIndex = nLowFrequencyIndex;
            m_oOktaveAnalyseManager.HighFrequencyIndex = nHighFrequencyIndex;
            m_oOktaveAnalyseManager.AfterFinishAnalyseDelegateProp = afterFinishAnalyse;

            double dMinimaleSignalLaenge = m_oOktaveAnalyseManager.GetMinSingalLength(
                m_oOktaveAnalyseManager.LowFrequencyIndex, oAnalyseTyp, m_oWaveMagr.WaveHeaderData.dScanRate);

            if (dMinimaleSignalLaenge > (m_oWaveMagr.AusschnittIndexMax - m_oWaveMagr.AusschnittIndexMin) / m_oWaveMagr.WaveHeaderData.dScanRate)
            {
                double dCenterFrequency = m_oOktaveAnalyseManager.GetCenterFrequency(m_oOktaveAnalyseManager.LowFrequencyIndex, oAnalyseTyp.Bandbreite);
                DialogResult oDr = MessageBox.Show("Datei: " + m_oWaveMagr.FileInfo.FullName + ":" + Environment.NewLine +
                    string.Format("Für die {1} sollte bei dem gewählten niedrigsten Bandpass von {0:G} Hz Mittenfrequenz", dCenterFrequency, oAnalyseTyp.Bezeichnung) + Environment.NewLine +
                    string.Format("die Länge des zu analysierenden Signals mindestens {0:F1} Sekunden betragen. ", dMinimaleSignalLaenge) + Environment.NewLine +
                    string.Format("Die Länge des ausgewählten Files bzw. Ausschnittes ist {0:f1} s.", ((m_oWaveMagr.AusschnittIndexMax - m_oWaveMagr.AusschnittIndexMin) / m_oWaveMagr.WaveHeaderData.dScanRate)) +
                    Environment.NewLine + Environment.NewLine + string.Format("Wollen Sie die {0} wirklich durchführen?", oAnalyseTyp.Bezeichnung),
                    "Info", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (oDr != DialogResult.Yes)
                {
                    return false;
                }


            }

            m_oAnalyseAbbrechen = m_oOktaveAnalyseManager.StopAnalyse;

            if (m_oOktavAnalyseThread != null && m_oOktavAnalyseThread.ThreadState == System.Threading.ThreadState.Running)
            {
                m_oOktavAnalyseThread.Abort();
                Thread.Sleep(100);
            }
            m_oOktaveAnalyseManager.TimeDomainOctaveAnalysisInit(
                m_oWaveMagr.WaveHeaderData.dScanRate, oAnalyseTyp, dKalibrierwert, afterFinishAnalyse, bNurPegelBerechnen);
            m_oOktaveAnalyseManager.TimeDomainOctaveAnalysis(aiData, null, "");

            double d = 0;
            double f = 0;
            for (int i = 0; i < m_oOktaveAnalyseManager.OctaveAnalyseResult.adPegel.Length; i++)
            {
                if (m_oOktaveAnalyseManager.OctaveAnalyseResult.adPegel[i] > d)
                {
                    d = m_oOktaveAnalyseManager.OctaveAnalyseResult.adPegel[i];
                    f = m_oOktaveAnalyseManager.OctaveAnalyseResult.adFrequenzen[i];
                }
            }
            Trace.WriteLine(string.Format("Ohne Spline Max Pegel: {0} Hz: {1} dB", f, d));

            return true;
        }

        public EVDANO.FrequencyAnalysis.OctaveAnalysisMgr.OctaveResult OctaveAnalyseResult
        {
            get { return m_oOktaveAnalyseManager.OctaveAnalyseResult; }
        }

        public FFTManager FFTMgr
        {
            get
            {
                return m_oFFTMgr;
            }
        }

        public OctaveAnalysisMgr OctaveAnalysisMgr
        {
            get
            {
                return m_oOktaveAnalyseManager;
            }
        }


    }
}
