#region Using

using System;
using System.Timers;
using System.Windows.Forms;

#endregion

namespace EVDANO.FrequencyAnalysis
{
	/// <summary>
	/// Zusammenfassung für FFT.
	/// </summary>
	public partial class FFTManager: AnalyseBase
	{
		#region Membervariablen
			
		private double						m_dKorrekturterm					= 0;
		private uint						m_uFFTBlockLength					= 4096;
		private double						m_dKalibrierWert					= 0;

		private AfterFinishAnalyseDelegate	m_oAfterFinishFFT;
		private AfterFinishAnalyseDelegate	m_oAfterFinishFFTGemittelt;


		private double[]					m_aFensterWichtung;
		private double[]					m_dSinus;
		private ushort[]					m_aShuffle;



		
		/// <summary>Die Ergebnisse der FFT als Struktur</summary>
		private FFTResult					m_oFFTResults;
		/// <summary>Die für alle FFT-Blöcke gemittelten Pegel.</summary>
		private double[]					m_adFFTGemitteltResult;

		/// <summary>Die Daten die per FFT analysiert werden sollen</summary>
		private int[]						m_aiData;

		/// <summary>Anzahl der Überlappung der Datenwerte</summary>
		private uint						m_uUeberlappung;
		/// <summary>Abtastrate der analysierten Daten</summary>
		private double						m_dAbtastRate;

		/// <summary>Hinweis ob Frequenzen, die einen Gleichstromanteil vorgeben ausgeblendet werden sollen.</summary>
		private bool						m_bSuppressDC;
		/// <summary>Delegate um Meldungen an den aufrufenden Thread zuübergeben</summary>
		private WhileCalculatingDelegate	m_oWhileCalculatingDelegate;

		/// <summary>Hier stehen die Werte des Hanning Windows für eine FFT-Blocklänge von 16 k </summary>
		private static double[]				m_adHanningWindow16384;
		/// <summary>Hier stehen die Werte des Hanning Windows für eine FFT-Blocklänge von 8 k </summary>
		private static double[]				m_adHanningWindow8192;
		/// <summary>Hier stehen die Werte des Hanning Windows für eine FFT-Blocklänge von 4 k </summary>
		private static double[]				m_adHanningWindow4096;
		/// <summary>Hier stehen die Werte des Hanning Windows für eine FFT-Blocklänge von 2 k </summary>
		private static double[]				m_adHanningWindow2048;
		/// <summary>Hier stehen die Werte des Hanning Windows für eine FFT-Blocklänge von 1 k </summary>
		private static double[]				m_adHanningWindow1024;

		/// <summary>Hier stehen die Werte des Shuffle-Vektors für eine 16k-FFT</summary>
		private static ushort[]				m_auShuffle_16384_tab;
		/// <summary>Hier stehen die Werte des Shuffle-Vektors für eine 8k-FFT</summary>
		private static ushort[]				m_auShuffle_8192_tab;
		/// <summary>Hier stehen die Werte des Shuffle-Vektors für eine 4k-FFT</summary>
		private static ushort[]				m_auShuffle_4096_tab;
		/// <summary>Hier stehen die Werte des Shuffle-Vektors für eine 2k-FFT</summary>
		private static ushort[]				m_auShuffle_2048_tab;
		/// <summary>Hier stehen die Werte des Shuffle-Vektors für eine 1k-FFT</summary>
		private static ushort[]				m_auShuffle_1024_tab;

		/// <summary>Hier stehen die Werte des Sinus-Vektors für eine 16k-FFT</summary>
		private static double[]				m_adSinus_16384_tab;
		/// <summary>Hier stehen die Werte des Sinus-Vektors für eine 8k-FFT</summary>
		private static double[]				m_adSinus_8192_tab;
		/// <summary>Hier stehen die Werte des Sinus-Vektors für eine 4k-FFT</summary>
		private static double[]				m_adSinus_4096_tab;
		/// <summary>Hier stehen die Werte des Sinus-Vektors für eine 2k-FFT</summary>
		private static double[]				m_adSinus_2048_tab;
		/// <summary>Hier stehen die Werte des Sinus-Vektors für eine 1k-FFT </summary>
		private static double[]				m_adSinus_1024_tab;

		#endregion

		#region Methoden

		public FFTManager(ErrorLogger oEL)
			: base(oEL)
		{
		}

		/// <summary>
		/// Füllt die Tabellen für die fünf Blocklängen einmal.
		/// </summary>
		static FFTManager()
		{
			m_adHanningWindow16384	= makeHanningWindow(16384);
			m_adHanningWindow8192	= makeHanningWindow(8192);
			m_adHanningWindow4096	= makeHanningWindow(4096);
			m_adHanningWindow2048	= makeHanningWindow(2048);
			m_adHanningWindow1024	= makeHanningWindow(1024);

			m_auShuffle_16384_tab	= makeShuffleTab(16384);
			m_auShuffle_8192_tab	= makeShuffleTab(8192);
			m_auShuffle_4096_tab	= makeShuffleTab(4096);
			m_auShuffle_2048_tab	= makeShuffleTab(2048);
			m_auShuffle_1024_tab	= makeShuffleTab(1024);

			m_adSinus_16384_tab		= makeSinusTab(16384);
			m_adSinus_8192_tab		= makeSinusTab(8192);
			m_adSinus_4096_tab		= makeSinusTab(4096);
			m_adSinus_2048_tab		= makeSinusTab(2048);
			m_adSinus_1024_tab		= makeSinusTab(1024);
		}

		/// <summary>
		/// Hanning-Fenster auf den Mittelwert 1 skaliert: 1 - cos(2*pi*k/N).
		/// </summary>
		private static double[] makeHanningWindow(int N)
		{
			double[] adWindow = new double[N];
			for (int k = 0; k < N; k++)
			{
				adWindow[k] = 1.0 - Math.Cos(2.0 * Math.PI * k / N);
			}
			return adWindow;
		}

		/// <summary>
		/// Bitumgekehrter Index von i (log2 N Bits), in dieser Reihenfolge liest SingleFFT die Daten.
		/// </summary>
		private static ushort[] makeShuffleTab(int N)
		{
			ushort[] auShuffle = new ushort[N];
			for (int i = 0; i < N; i++)
			{
				int iReversed = 0;
				for (int iBit = 1; iBit < N; iBit <<= 1)
				{
					iReversed = (iReversed << 1) | ((i & iBit) != 0 ? 1 : 0);
				}
				auShuffle[i] = (ushort)iReversed;
			}
			return auShuffle;
		}

		/// <summary>
		/// Je Stufe L = 1, 2, 4 ... N/2 und J = 1 ... L das Paar cos(pi*(J-1)/L), -sin(pi*(J-1)/L),
		/// als Real- und Imaginärteil des Drehfaktors: 2*(N-1) Werte.
		/// </summary>
		private static double[] makeSinusTab(int N)
		{
			double[] adSinus = new double[2 * (N - 1)];
			int iIndex = 0;
			for (int L = 1; L < N; L *= 2)
			{
				for (int J = 1; J <= L; J++)
				{
					adSinus[iIndex++] = Math.Cos(Math.PI * (J - 1) / L);
					adSinus[iIndex++] = -Math.Sin(Math.PI * (J - 1) / L);
				}
			}
			return adSinus;
		}

		/// <summary>
		/// This is valid only after SetValues has run for the current block length.
		/// </summary>
		public double Pegelkorrekturterm { get { return m_dKorrekturterm; } }

		/// <summary>
		/// Zuweisung von den in FFT-Blockgröße abhängigen Membervariablen.
		/// </summary>
		public void SetValues()
		{
			// Only these five block lengths have tables, and each length brings its own level
			// correction term.
			switch (m_uFFTBlockLength)
			{
				case 16384:
					m_aFensterWichtung	= m_adHanningWindow16384;
					m_aShuffle			= m_auShuffle_16384_tab;
					m_dSinus			= m_adSinus_16384_tab;
				  	m_dKorrekturterm	= 12.435;
					break;
                case 8192:
					m_aFensterWichtung	= m_adHanningWindow8192;
					m_aShuffle			= m_auShuffle_8192_tab;
					m_dSinus			= m_adSinus_8192_tab;
					m_dKorrekturterm	= 9.425;
					break;
				case 4096:
					m_aFensterWichtung	= m_adHanningWindow4096;
					m_aShuffle			= m_auShuffle_4096_tab;
					m_dSinus			= m_adSinus_4096_tab;
					m_dKorrekturterm	= 6.395;
					break;
				case 2048:
					m_aFensterWichtung	= m_adHanningWindow2048;
					m_aShuffle			= m_auShuffle_2048_tab;
					m_dSinus			= m_adSinus_2048_tab;
					m_dKorrekturterm	= 3.38;
					break;
				case 1024:
					m_aFensterWichtung	= m_adHanningWindow1024;
					m_aShuffle			= m_auShuffle_1024_tab;
					m_dSinus			= m_adSinus_1024_tab;
					m_dKorrekturterm	= 0.36;
					break;
				default:
					throw new Exception("Die verwendete Blocklänge" + m_uFFTBlockLength.ToString() + " wurde in der FFT nicht definiert");
			}
		}

		/// <summary>
		/// Eine FFT mit gleichzeitiger Berechnung vieler Ergebnisse bzw. des kompletten Signals mit ggf. inkrementallem Lauf und zusätzlicher Mittelung des FFT-Results. 
		/// Diese Funktion ruft nach der eigentlichen FFT-Berechnung die Delegate-Funktionen der Aufrufenden Klasse auf.
		/// </summary>
		public void FFTMittelwert()
		{
			try
			{
				// This needs at least one block. When the last run failed or was too short, the
				// previous average is left unchanged and no callback fires.
				if (m_oFFTResults.bOK == false) return;

				Int32 iAnzahlWerte	= m_oFFTResults.aFFTResults[0].adFFT.Length;
				Int32 iAnzahlBlock	= m_oFFTResults.aFFTResults.Length;
				
				m_adFFTGemitteltResult = new double[iAnzahlWerte];

				for (Int32 j = 0; j < iAnzahlBlock; j++) 
				{
					for (Int32 i = 0; i < iAnzahlWerte; i++)
					{
						// Blocks are averaged as linear power, not in dB. Example: 0 dB and 10 dB
						// give (1 + 10)/2 = 5.5, which is about 7.4 dB.
						m_adFFTGemitteltResult[i] += Math.Pow(10, m_oFFTResults.aFFTResults[j].adFFT[i] / 10);
					}
				}
				for (Int32 i = 0; i < iAnzahlWerte; i++)
				{
					m_adFFTGemitteltResult[i] = 10 * Math.Log10(m_adFFTGemitteltResult[i] / (double)iAnzahlBlock);
				}

				if (m_oAfterFinishFFTGemittelt != null)
				{
					// aufrufender Thread übergeben
					m_oAfterFinishFFTGemittelt();
				}
			}
			catch(OutOfMemoryException oException)
			{
				m_oErrorLogger.LogError(oException, "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung", "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung", 13, ErrorType.Error, MessageBoxButtons.OK, null);
			}
		}

		/// <summary>
		/// Zuweisung/Initialisierung der FFT-Werte
		/// </summary>
		/// <param name="aiData">Die zu analysierenden Daten</param>
		/// <param name="uFFTBlockLength">Die verwendete FFT-Blocklänge maximal 16384 MUSS 2^n sein</param>
		/// <param name="uUeberlappung">Die Überlappung, die durch eine FFT-INBlocks-Berechnung betrachtet wird. MUSS kleiner als die FFT-Blocklänge sein</param>
		/// <param name="dAbtastRate">Die Abtastrate. Diese wird nur mitgegeben damit die Frequenzen errechnet werden können</param>
		/// <param name="dKalibrierWert">Ein Kalibrierwert, der nach der FFT-Berechnung zu den Pegelwerten addiert wird</param>
		/// <param name="bSuppressDC">Schalter der DC-Offset der Daten einmalig ausblendet und die niedrigste neue Frequenz als 1/2 der 2. FFt-Linie eintrag.</param>
		/// <param name="oWhileCalculatingDelegate">Der Rückgabe-Delegate für während der Berechnung</param>
		public void FFTInBlocksInit(int[] aiData, uint uFFTBlockLength, uint uUeberlappung, double dAbtastRate,
			double dKalibrierWert, bool bSuppressDC, WhileCalculatingDelegate oWhileCalculatingDelegate)
		{
			m_aiData							= aiData;
			// The block length must be one of 1024, 2048, 4096, 8192 or 16384, and no longer than
			// the data for any result to appear.
			m_uFFTBlockLength					= uFFTBlockLength;
			m_uUeberlappung						= uUeberlappung;
			m_dAbtastRate						= dAbtastRate;
			m_dKalibrierWert					= dKalibrierWert;
			m_bSuppressDC						= bSuppressDC;
			m_oWhileCalculatingDelegate			= oWhileCalculatingDelegate;
		}

		/// <summary>
		/// Hier findet die eigtliche FFT-Berechnung statt. 
		/// Am Schluss wird das Delegate AfterFinishFFT aufgerufen, falls es gesetzt ist.
		/// </summary>
		public void FFTInBlocks()
		{
			// Reset first, so an early return or an exception leaves no stale results that look
			// valid.
			m_oFFTResults.adFrequenzen	= null;
			m_oFFTResults.aFFTResults	= null;
			m_oFFTResults.bOK			= false;
			

			// If the data is shorter than one block, nothing is computed and neither callback is
			// invoked.
			if (m_aiData.Length < m_uFFTBlockLength) return;

			// This call is outside the try, so an unsupported block length throws to the caller
			// with bOK already false.
			SetValues();

			try
			{
				// These buffers are allocated once and reused for every block, and SingleFFT
				// overwrites all N entries each time.
				double[] adImag			= new double[m_uFFTBlockLength];
				double[] adReal			= new double[m_uFFTBlockLength];

				// Overlap must stay below the block length because the step is unsigned. Example:
				// 10000 samples, N = 4096, overlap 2048 gives a step of 2048 and 1 + 5904/2048 = 1
				// + 2 = 3 blocks. The trailing partial block is dropped.
				Int32 iAnzahlGanzerBloecke		= 1 + (int)((m_aiData.Length - m_uFFTBlockLength) / (m_uFFTBlockLength - m_uUeberlappung));
				
				m_oFFTResults.aFFTResults			= new FFTResultSingle[iAnzahlGanzerBloecke];
				Int32 iAnzahlWerteproBlock			= (int)(m_uFFTBlockLength / 2);
				m_oFFTResults.adFrequenzen			= new double[iAnzahlWerteproBlock];
				for (Int32 l = 0; l < iAnzahlWerteproBlock; l++)
				{
					// Line spacing is fs/N, so 48000 Hz at N = 4096 gives about 11.72 Hz. Only N/2
					// lines are kept, all below half the sampling rate.
					m_oFFTResults.adFrequenzen[l] = m_dAbtastRate / m_uFFTBlockLength * l;
				}

				Int32 iDatenIndex				= 0;
					
				for (int i = 0; i < iAnzahlGanzerBloecke; i++)
				{
					m_oFFTResults.aFFTResults[i].adFFT				= SingleFFT(m_aiData, iDatenIndex, ref adReal, ref adImag, m_bSuppressDC);
					// This is the time of the block centre in seconds. Example: N = 4096 at 48000
					// Hz puts block 0 at 2048/48000 ≈ 0.043 s.
					m_oFFTResults.aFFTResults[i].dTime				= 1.0/m_dAbtastRate * ((m_uFFTBlockLength / 2) + i * (m_uFFTBlockLength - m_uUeberlappung));

					if (m_oWhileCalculatingDelegate != null)
					{
						// Integer percent, reported before the block counts as done. Three blocks
						// report 0, 33 and 66, never 100.
						m_oWhileCalculatingDelegate("Berechnung FFT", i * 100/ iAnzahlGanzerBloecke);
					}
					iDatenIndex										+= (int)(m_uFFTBlockLength - m_uUeberlappung);
				}
				m_oFFTResults.bOK = true;
				if (m_oAfterFinishFFT != null)
				{
					// aufrufender Thread übergeben
					m_oAfterFinishFFT();
				}
			}
			catch (OutOfMemoryException oException)
			{
				m_oErrorLogger.LogError(oException, "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung", "Dieser Rechner hat nicht genug Speicherplatz für diese Berechnung", 13, ErrorType.Error, MessageBoxButtons.OK, null);
			}
			catch (System.Threading.ThreadAbortException )
			{

			}
			catch (System.Exception oException)
			{
				m_oErrorLogger.LogError(oException, null, null, 13, ErrorType.Error, MessageBoxButtons.OK, null);
			}
		}



		/// <summary> 
		/// FFT Routine (nach DSP-Lib)
		/// </summary>
		double[] SingleFFT(int[] aiInputData, int uStartIndex, ref double[] adReal, ref double[] adImag, bool bSuppressDC)
		{
            double[] adMagnitude = new double[m_uFFTBlockLength / 2];
			try
			{
				for (Int32 i = 0; i < m_uFFTBlockLength ; i++)
				{
					adImag[i]	= 0;
					Int32 k		= m_aShuffle[i];
					// Samples are read in the order the shuffle table gives. The window weight
					// follows the source index k, not the position i, so every table entry must be
					// below N.
					adReal[i]	= m_aFensterWichtung[k] * (double) aiInputData[k + uStartIndex];
				}

				double Summe = 0;

				if (bSuppressDC)
				{
					for (Int32 i = 0; i < m_uFFTBlockLength ; i++)
					{
						Summe += adReal[i];
					}
					// The mean of the windowed samples is subtracted, not the mean of the raw
					// input.
					Summe /= m_uFFTBlockLength;
					for (Int32 i = 0; i < m_uFFTBlockLength ; i++)
					{
						adReal[i] -= Summe;
					}
				}
				// Butterfly Loops
				int L, LE1, J, I, K;
				double UR, UI, WR, WI;

				// Sinus-Tabelle Index
				int SinIndex = 0;

				// Grosse Schleife
				for (L = 1; L < m_uFFTBlockLength; L = LE1)
				{
					LE1 = 2 * L;
					for (J=1;J<=L;J++)
					{
						// The sine table holds interleaved pairs: the real part of the twiddle factor first,
						// read as WR, and its imaginary part second, read as WI.
						// Each butterfly group takes two entries, and over all stages J runs 1 + 2
						// + … + N/2 = N − 1 times. The table therefore needs at least 2·(N − 1)
						// entries, which is 8190 for N = 4096.
						WR = m_dSinus[SinIndex++];
                        WI = m_dSinus[SinIndex++];
						for (I = J-1; I < m_uFFTBlockLength;  I += LE1)
						{
							K = I + L;
							UR = WR * adReal[K] - WI * adImag[K];
							UI = WR * adImag[K] + WI * adReal[K];
							adReal[K] = adReal[I] - UR;
							adImag[K] = adImag[I] - UI;
							adReal[I] = adReal[I] + UR;
							adImag[I] = adImag[I] + UI;
						}
					}
				}

				int iVektorLength = (int)(m_uFFTBlockLength / 2);

                // Example: N = 4096 with calibration 0 adds −6.395 dB to every line.
                double dLogKonstante = -m_dKorrekturterm + m_dKalibrierWert;
				for (Int32 i = 0; i < iVektorLength; i++)
				{
					// adReal is reused to hold the power normalised by N/2.
					adReal[i]		= ( (adReal[i] * adReal[i]) + (adImag[i] * adImag[i])) / (m_uFFTBlockLength / 2);
                    // A zero power gives negative infinity in dB. That becomes zero again in the
                    // linear averaging.
                    adMagnitude[i] = 10 * Math.Log10(adReal[i]) + dLogKonstante;
				}


				
			}
			catch (Exception oException)
			{
				m_oErrorLogger.LogError(oException, "Fehler in SingleFFT", null, 13, ErrorType.Error, MessageBoxButtons.OK, null);
			}

			if (bSuppressDC == true)
			{
                // Bin 1 is replaced by half of the dB value of bin 2, and bin 0 is left as
                // computed. This runs even after an exception inside the try.
                adMagnitude[1] = adMagnitude[2] / 2;
			}

			return adMagnitude;
		}


		void WhileFFT ()
		{
		}

		#endregion

		#region Properties

		public uint FFTBlockLength 
		{ 
			// Setting this alone does not switch the tables; SetValues does that at the start of
			// FFTInBlocks.
			set {m_uFFTBlockLength = value;} 
			get{return m_uFFTBlockLength;} 
		}

		public FFTResult FFTResults	
		{ 
			get{return m_oFFTResults;} 
			set	{m_oFFTResults = value;}			
		}

		public double[] FFTGemitteltResult  
		{ 
			get{return m_adFFTGemitteltResult;} 	
			set	{m_adFFTGemitteltResult = value;}	
		}

		#region Delegates Getter/Setter

		public AfterFinishAnalyseDelegate AfterFinishFFT
		{
			set{m_oAfterFinishFFT = value;}
		}

		public AfterFinishAnalyseDelegate AfterFinishFFTGemittelt
		{
			set {m_oAfterFinishFFTGemittelt = value; }
		}
	


		#endregion


		#endregion
	}
}
