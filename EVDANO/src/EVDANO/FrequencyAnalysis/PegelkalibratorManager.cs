/*
 * Derives a level calibration value for the loaded wave file from a recorded calibrator tone, and
 * applies such a value to FFT results. Calibrate reads the samples of a time range through
 * WaveMgr, measures the level of 20 ms blocks and waits for 200 stable blocks in a row; the
 * calibration value is then the calibrator level minus the measured level. If that never happens,
 * the user may accept the overall RMS level of the range instead. A found value replaces the
 * stored Kalibrierwert directly when none was set, or otherwise after the user confirms the
 * difference. CalibrateFFT adds the result to FFT values in dB.
 */
using System;
using System.Text;
using System.Windows.Forms;

using EVDANO.WaveHandling;
using EVDANO.FrameworkBase;

namespace EVDANO.FrequencyAnalysis
{
    /// <summary>
    /// This Manager provides methods for the pegelkalibrator task
    /// </summary>
    public class PegelkalibratorManager
    {
        /// <summary>
        /// Sentinel for no level: used for silent blocks, as the start value for the previous-block
        /// level, and as the marker for no calibration yet.
        /// </summary>
        public const double INVALID_DB = -1000;

        protected WaveMgr m_oWaveMgr;
        protected EltaRio m_oEltaRio;
        protected Form m_oForm;

        /// <summary>
        /// While this is INVALID_DB, Calibrate adopts a new value without asking.
        /// </summary>
        protected double m_dKalibrierwert = INVALID_DB;
        protected double m_dKalibratorPegel = 94.0;

        /// <summary>
        /// Manager for tasks in connection with calibrating files
        /// </summary>
        /// <param name="oSM">the wave manager holding the loaded file</param>
        /// <param name="oSession">the client session object</param>
        /// <param name="dKalibratorPegel">level of the calibrator in dB</param>
        /// <param name="dKalibrierwert">current calibration value in dB</param>
        /// <param name="oForm">owner of the message boxes</param>
        public PegelkalibratorManager(WaveMgr oSM, EltaRio oSession, double dKalibratorPegel, double dKalibrierwert, Form oForm)
        {
            m_oWaveMgr = oSM;
            m_dKalibratorPegel = dKalibratorPegel;
            m_oEltaRio = oSession;
            m_oForm = oForm;
            m_dKalibrierwert = dKalibrierwert;
        }

        ///<summary>Pegel des Kalibrators, zum Beispiel 94.0 dB(SPL) oder 114.0 dB(SPL)</summary>
        public double KalibratorPegel
        {
            get { return m_dKalibratorPegel; }
        }

        /// <summary>Aktueller Kalibrierwert.</summary>
        public double Kalibrierwert
        {
            get { return m_dKalibrierwert; }
            set { m_dKalibrierwert = value; }
        }

        /// <summary>
        /// kalibriert das aktuell geladene WaveFile im Bereich von dFrom bis dTo
        /// 
        /// hierfuer wird der Pegel blockweise gleitend gemittelt, bis er innerhalb von +-0,01 dB stabil bleibt.
        /// 
        /// schlaegt dieser Algorithmus fehl, kann nach einer Abfrage der Effektivpegel des Ausschnittes zum Kalibrieren verwendet werden. 
        /// 
        /// der ermittelte Kalibrierwert wird nach einer Abfrage als aktueller Kalibrierwert uebernommen.
        /// </summary>
        public bool Calibrate(double dFrom, double dTo, ref double dKalibrierwert, WaveMgr.WaveLoadMode eWaveLoadMode)
        {
            bool bOK = false;

            try
            {
                //entweder cut passendes anfordern oder asl from und to gegeben
                int[] i16Values = m_oWaveMgr.GetAusschnittValues(dFrom, dTo, m_oWaveMgr.FileInfo.FullName, eWaveLoadMode);

                uint uiNumValues = Convert.ToUInt32(i16Values.Length);

                // Block length of a fiftieth of a second; at a scan rate of 48000 this is 960
                // samples.
                uint uiDouble4percentValuesOfASecond = m_oWaveMgr.WaveHeaderData.uScanRate / 50;

                uint uiAccessed = 0;
                ASCIIEncoding enc = new ASCIIEncoding();

                // Carriage return used as the line break in the message texts.
                String sCR = enc.GetString(new byte[] { 13 });// CarriageReturn

                // Integer division, so only whole seconds count: at 48000, a range of 191999
                // samples gives 3 and is rejected. The ref value is left unchanged on this path.
                if ((uiNumValues / m_oWaveMgr.WaveHeaderData.uScanRate) < 4)
                {
                    MessageBox.Show(m_oForm, "Die Datei oder der ausgwählte Ausschnitt ist zu kurz, um als Kalibriersignal verwendet zu werden" + sCR + sCR +
                               "Die ausgewählte Datei, bzw. der ausgewählte Ausschnitt muss mindestens 4s lang sein",
                               "Kalibriersignal zu kurz", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                double dSumOfSquare = 0;
                double dEffektivPegelS = 0;
                double dTotalSOS = 0;
                double dNewEffPegelS;

                double dLastPegel = INVALID_DB;
                int iDirUp = 0;// positive is up, negative is direction down, 0 is undecided

                double dKalibrator = m_dKalibratorPegel; // Pegel des Kalibrators
                // Cleared before the search; stays 0 if no stable level is found and the fallback
                // is not accepted.
                dKalibrierwert = 0;

                uint uiCalibCounter = 0;

                for (uint uiValue = 0; uiValue < uiNumValues; uiValue++)
                {
                    double dValue = i16Values[uiValue];
                    dValue *= dValue;

                    dSumOfSquare += dValue;
                    dTotalSOS += dValue;

                    // A block is complete when its counter reaches the block length; its sum of
                    // squares is then folded into the smoothed value.
                    if (++uiAccessed == uiDouble4percentValuesOfASecond)
                    {

                        // Only the first block ends at this index, and its sum seeds the smoothed
                        // value directly. Later blocks move it 0.147856211 of the way toward the
                        // new sum.
                        if (uiValue == uiDouble4percentValuesOfASecond - 1)
                        {
                            dEffektivPegelS = dSumOfSquare;
                        }
                        else
                        {
                            dNewEffPegelS = dSumOfSquare;

                            if (dNewEffPegelS > dEffektivPegelS)
                                dEffektivPegelS += (dNewEffPegelS - dEffektivPegelS) * 0.147856211;
                            else
                                dEffektivPegelS += (dNewEffPegelS - dEffektivPegelS) * 0.147856211;
                        }

                        double dPegel;

                        // The smoothed sum divided by the block length is the mean square,
                        // converted to dB with an offset of 29.7. For example, constant amplitude
                        // 1000 gives 10*log10(1e6)+29.7 = 89.7 dB. Near-silent blocks get
                        // INVALID_DB.
                        if (dEffektivPegelS < 1E-20)
                            dPegel = INVALID_DB;
                        else
                            dPegel = 10.0 * Math.Log10(dEffektivPegelS / uiDouble4percentValuesOfASecond) + 29.7;

                        // 10e-3 is 0.01, so two successive block levels count as stable when they
                        // differ by less than 0.01 dB. Since dLastPegel starts at INVALID_DB, the
                        // first block never counts.
                        if (dLastPegel < dPegel + 10e-3 && dLastPegel > dPegel - 10e-3)
                        {
                            // iDirUp counts consecutive upward (positive) or downward (negative)
                            // steps and restarts at zero when the direction turns. Once it reaches
                            // ±20, each further step in that direction resets the stability
                            // counter, so a slow steady drift cannot pass as stable.
                            if (dLastPegel < dPegel)
                            {
                                if (iDirUp < 0)
                                    iDirUp = 0;

                                if (iDirUp < 20)
                                    iDirUp++;
                                else
                                    uiCalibCounter = 0;
                            }
                            else if (dLastPegel > dPegel)
                            {
                                if (iDirUp > 0)
                                    iDirUp = 0;

                                if (iDirUp > -20)
                                    iDirUp--;
                                else
                                    uiCalibCounter = 0;
                            }

                            // 200 stable blocks of 20 ms mean about 4 s of steady level. With a 94
                            // dB calibrator and 89.7 dB measured, the value becomes 4.3 dB.
                            if (++uiCalibCounter >= 200)
                            {
                                //WIR HABEN WAS ;-)
                                dKalibrierwert = dKalibrator - dPegel;
                                bOK = true;
                                break;
                            }
                        }
                        else
                            uiCalibCounter = 0;

                        // Reset for the next block; the smoothed value carries over.
                        dLastPegel = dPegel;
                        dSumOfSquare = 0;
                        uiAccessed = 0;
                    }
                }//----------------------------------------------

                Double dEffPegel;

                // Fallback level over all samples of the range, using the same formula as for the
                // blocks.
                if (dTotalSOS < 1E-20)
                    dEffPegel = INVALID_DB;
                else
                    dEffPegel = 10.0 * Math.Log10(dTotalSOS / uiNumValues) + 29.7;

                if (!bOK)
                {
                    #region Kalibrierung ist fragwuerdig
                    String sMessage = null;

                    String sMessage2 = "Dies kann zum Beispiel kurz nach dem Einschalten des Pegelmessers vorkommen, wenn die Polarisationsspannung noch nicht ihren endgültigen Wert erreicht hat." + sCR +
                             "Dieser Vorgang dauert je nach Fabrikat bis zu einigen Minuten.";

                    // The message reflects the last trend: ±20 or beyond means a steady drift,
                    // anything else a fluctuating level.
                    if (iDirUp <= -20)
                        sMessage = "Der Pegel kriecht abwärts." + sCR + sCR + sMessage2;
                    else if (iDirUp >= 20)
                        sMessage = "Der Pegel kriecht aufwärts." + sCR + sCR + sMessage2;
                    else
                        sMessage = "Der Pegel schwankt stark.";

                    if (MessageBox.Show(m_oForm, sMessage + sCR + sCR + "Es konnte kein eindeutiger Kalibrierwert ermittelt werden." + sCR + "Möchten Sie stattdessen den Mittelwert des Auschnittes zum Kalibrieren verwenden ?",
                        "Kalibrierung ist fragwürdig", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        bOK = true;
                        dKalibrierwert = dKalibrator - dEffPegel;
                    }
                    #endregion
                }

                if (bOK)
                {
                    // Shown with one decimal in the confirmation. If the user answers No, the
                    // stored value stays, but the method still returns true with the new value in
                    // the ref parameter.
                    Double dKalDifferenz = dKalibrierwert - m_dKalibrierwert;

                    if (m_dKalibrierwert == INVALID_DB ||
                        MessageBox.Show(m_oForm,
                        "Aus dem Signal wurde ein Kalibrierwert berechnet." + sCR + sCR +
                        String.Format("Die Kalibrierdifferenz zum letzten Kalibriervorgang beträgt {0:F1} dB.", dKalDifferenz) + sCR + sCR +
                        "Möchten Sie diesen Kalibrierwert verwenden ?",
                        "Kalibriervorgang erfolgreich", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        m_dKalibrierwert = dKalibrierwert;
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception is logged through the session's logger, and the method returns
                // whatever bOK held at that point.
                m_oEltaRio.ErrorLogger.LogError(ex, null, null, 13, ErrorType.Error, MessageBoxButtons.OK, null);//bewusst ohne MethodName, da voll die Fehlerquelle interessiert
            }

            return bOK;
        }
        /// <summary>
        /// Spezialized in Calibrate application. Add a scaling value to the FFT values.
        /// </summary>
        /// <param name="dVals">FFT values in dB</param>
        /// <param name="dPegelkorrekturterm">the factor (20er dB)) that has been already added to the FFT values</param>
        /// <param name="oSession">the client session object</param>
        /// <param name="dKalibrierwert">the scaling value in dB</param>
        public static void CalibrateFFT(ref double[][] dVals, double dPegelkorrekturterm, EltaRio oSession, double dKalibrierwert)
        {
            // The correction already contained in the values is taken out, so the net shift equals
            // Kalibrierwert. For example, Kalibrierwert 4.3 and a correction of 1.3 add 3.0 dB to
            // every bin.
            double dKalib = dKalibrierwert - dPegelkorrekturterm;

            int nSegments = dVals.Length;

            for (int uiSegment = 0; uiSegment < nSegments; uiSegment++)
            {
                // Segments may have different lengths; each is walked by its own length.
                int nWerte = dVals[uiSegment].Length;
                for (int uiWert = 0; uiWert < nWerte; uiWert++)
                {
                    dVals[uiSegment][uiWert] += dKalib;
                }
            }
        }


    }
}
