/*
 * Loads one measurement from a text header file (.HDR) and a binary data file (.dat) that share a
 * base name in one folder. readHeaderData parses the header into a HeaderData struct. It then
 * creates a Kanal per channel and allocates the per-channel arrays, and it sets
 * m_nNumerOfSamplesPerChannel. ReadDataFiles, and afterwards MessdauerInSec, rely on that sample
 * count. ReadDataFiles always parses the header first, then fills those arrays from interleaved
 * 16-bit samples scaled by each channel's slope and offset, and builds the time axis. Errors are
 * shown in message boxes instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.IO;
using EVDANO.FrameworkBase;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace EVDANO.SelmeNex
{
	public class Messung
	{
		EltaRio m_oEltaRio=null;
		String m_sDateiname;		
		protected Double[] m_dXValues;		
		DateTime m_dtDate;
		Double m_dAbtastrate=0;
		String m_sComment;
		HeaderData m_oHeaderData;
		bool m_bIsNew = false;
        String m_sFilePath="";
		
		/// <summary>
		/// readHeaderData appends to this list on each call without clearing it; ClearData empties
		/// it.
		/// </summary>
		List<Kanal> m_clKanaele = new List<Kanal>();
		List<Messung> m_oMessungen = new List<Messung>();
        int m_nNumerOfSamplesPerChannel = 0;

		#region Konstruktoren etc.

		public Messung(EltaRio oSession, String sFilePath, String sDateiname)
		{
			this.m_oEltaRio = oSession;

            m_sFilePath = sFilePath;
			m_sDateiname = sDateiname;
		}

		#endregion

		#region Methoden

		/// <summary>
		/// Parses only as far as the COMMENT line; the date, channels and sample arrays are left as
		/// they were.
		/// </summary>
		public void ReadComment()
		{
			m_nNumerOfSamplesPerChannel = 0;		
			int nNumberOfChannels=0;
			Double[][] adKanalzuordnungen=null;
			Double[] adSlope=null;
			Double[] adYOffset=null;
			readHeaderData(ref nNumberOfChannels, ref adKanalzuordnungen, ref adSlope, ref adYOffset, true);
		}

		/// <summary>
		/// The arrays come back through ref parameters because ReadDataFiles writes the samples
		/// into exactly these arrays.
		/// </summary>
		private void readHeaderData(ref int nNumberOfChannels, ref Double[][] adKanalzuordnungen, ref Double[] adSlope, ref Double[] adYOffset, bool bGetOnlyComment)
		{
			nNumberOfChannels = 0;
			m_nNumerOfSamplesPerChannel = 0;
			CultureInfo enCulture = new CultureInfo("en");

			// Both files are expected under m_sFilePath as Dateiname plus ".HDR" or ".dat".
			String sHeaderFilePath = m_sFilePath + "\\" + Dateiname + ".HDR";
			if (!System.IO.File.Exists(sHeaderFilePath))
			{
				// With no header the method returns at once, so the count stays 0 and
				// ReadDataFiles reads no samples.
				MessageBox.Show("Die Messungen-Datei " + sHeaderFilePath + " ist nicht vorhanden, die Messung wird aus dem Projekt entfernt","Info", MessageBoxButtons.OK);				
				return;
			}

			HeaderData oHeader;
			oHeader.sCH_SLOT = "";
			oHeader.sCOMMENT = "";
			oHeader.sDATASET = "";
			oHeader.sDATE = "";
			oHeader.sDEVICE = "";
			oHeader.sFILE_TYPE = "";
			oHeader.sHORZ_UNITS = "";			
			oHeader.sNUM_SAMPS = "";
			oHeader.sNUM_SERIES = "";
			oHeader.sRATE = "";
			oHeader.sSERIES = "";
			oHeader.sSLOPE = "";
			oHeader.sSTORAGE_MODE = "";
			oHeader.sTIME = "";
			oHeader.sVERSION = "";
			oHeader.sVERT_UNITS = "";
			oHeader.sX_OFFSET = "";
			oHeader.sY_OFFSET = "";
		
			//gemessene Header-Daten aus der Datei holen
			System.IO.StreamReader oSR = new System.IO.StreamReader(sHeaderFilePath, System.Text.Encoding.Default);
			String sLine = oSR.ReadLine();
			
			// Each header line is "KEYWORD value", split at the first space; reading stops at end
			// of file or at the first empty line. Lines without a space and unknown keywords are
			// skipped, and each field keeps the whole line including its keyword.
			while ((sLine != null)&&(sLine != ""))
			{
				Int32 nPos = sLine.IndexOf(" ");
				if (nPos < 0)
				{
					sLine = oSR.ReadLine();
					continue;
				}
				String sHeaderWort = sLine.Substring(0, nPos);
				switch(sHeaderWort)
				{
					case "SERIES" : oHeader.sSERIES = sLine; break;
					case "DATASET" : oHeader.sDATASET = sLine; break;
					case "VERSION" : oHeader.sVERSION = sLine; break;
					case "DATE" : oHeader.sDATE = sLine; break;
					case "TIME" : oHeader.sTIME = sLine; break;
					case "RATE" : oHeader.sRATE = sLine; break;
					case "VERT_UNITS" : oHeader.sVERT_UNITS = sLine; break;
					case "HORZ_UNITS" : oHeader.sHORZ_UNITS = sLine; break;
					case "COMMENT" : oHeader.sCOMMENT = sLine; break;
					case "NUM_SERIES" : oHeader.sNUM_SERIES = sLine; break;
					case "STORAGE_MODE" : oHeader.sSTORAGE_MODE = sLine; break;
					case "FILE_TYPE" : oHeader.sFILE_TYPE = sLine; break;
					case "SLOPE" : oHeader.sSLOPE = sLine; break;
					case "X_OFFSET" : oHeader.sX_OFFSET = sLine; break;
					case "Y_OFFSET" : oHeader.sY_OFFSET = sLine; break;
					case "NUM_SAMPS" : oHeader.sNUM_SAMPS = sLine; break;
					case "DEVICE" : oHeader.sDEVICE = sLine; break;
					case "CH_SLOT" : oHeader.sCH_SLOT = sLine; break;
				}
				sLine = oSR.ReadLine();
			}
			oSR.Close();

			try
			{
				// The keyword prefix is cut off by length; a header without a COMMENT line leaves
				// the field empty, so Substring throws and ends in the error box below, even when
				// only the comment is wanted.
				m_sComment = oHeader.sCOMMENT.Substring("COMMENT ".Length);
				if (bGetOnlyComment == true)
					return;
		
				// The date is read by fixed positions: two digits at 0, two at 3, four at 6; the
				// time likewise takes two digits each at 0, 3 and 6.
				String sDate = oHeader.sDATE.Substring("DATE ".Length);
				int nDay = Convert.ToInt32(sDate.Substring(0, 2));
				int nMonth = Convert.ToInt32(sDate.Substring(3, 2));
				int nYear = Convert.ToInt32(sDate.Substring(6, 4));
		
				String sTime = oHeader.sTIME.Substring("TIME ".Length);
				int nHours = Convert.ToInt32(sTime.Substring(0, 2));
				int nMinutes = Convert.ToInt32(sTime.Substring(3, 2));
				int nSeconds = Convert.ToInt32(sTime.Substring(6, 2));
				
				m_dtDate = new DateTime(nYear, nDay, nMonth, nHours, nMinutes, nSeconds);

				String sAbtastrate = oHeader.sRATE.Substring("RATE ".Length);
				// RATE must be a whole number, so a value with a decimal part makes
				// Convert.ToInt32 throw.
				m_dAbtastrate = Convert.ToInt32(sAbtastrate);
		
				String sNumSamples = oHeader.sNUM_SAMPS.Substring("NUM_SAMPS ".Length);
				int nNumberOfSamples = Convert.ToInt32(sNumSamples);
		
				m_oHeaderData = oHeader;

				String sSeries = oHeader.sSERIES.Substring("SERIES ".Length);
				// SERIES, VERT_UNITS, SLOPE and Y_OFFSET are comma-separated lists indexed by
				// channel number; the number of SERIES entries sets the channel count, and a
				// shorter list throws IndexOutOfRangeException in the loop.
				String [] seriesArray = sSeries.Split(',');
				nNumberOfChannels = seriesArray.Length;
				
				String sUnits = oHeader.sVERT_UNITS.Substring("VERT_UNITS ".Length);
				String [] sCaptionArray = sUnits.Split(',');
				
				String sSlope = oHeader.sSLOPE.Substring("SLOPE ".Length);
				String [] slopeArray = sSlope.Split(',');
				adSlope = new Double[slopeArray.Length];

				String sYOffset = oHeader.sY_OFFSET.Substring("Y_OFFSET ".Length);
				String [] yOffsetArray = sYOffset.Split(',');
				adYOffset = new Double[yOffsetArray.Length];

				// Integer division: NUM_SAMPS 3000 with 3 channels gives 1000 per channel, and
				// 3001 also gives 1000.
				m_dXValues = new Double[nNumberOfSamples/nNumberOfChannels];

				adKanalzuordnungen = new Double[nNumberOfChannels][];
				// NUM_SAMPS counts the values of all channels, so ReadDataFiles reads NUM_SAMPS
				// values in all.
				m_nNumerOfSamplesPerChannel = nNumberOfSamples/nNumberOfChannels;

				Kanal oKanal;

				//anlegen
				for (int nKanal=0; nKanal<seriesArray.Length; nKanal++)
				{					
					String sKanalinfo = seriesArray[nKanal];
					if (sKanalinfo.StartsWith(" "))
						sKanalinfo = sKanalinfo.Substring(1);
					// Only the length of this prefix is used to cut the channel name; the text is
					// not compared, so for index 0 the first 6 characters ("CH_01:") are dropped,
					// and from index 9 on ("CH_010:") 7.
					String sHelp = "CH_0" + (nKanal+1).ToString() + ":";
					String sKanalzusatz = sKanalinfo.Substring(sHelp.Length);
					// ReadDataFiles writes this channel's scaled samples into
					// adKanalzuordnungen[nKanal], the array handed to the channel here.
					adKanalzuordnungen[nKanal] = new Double[m_nNumerOfSamplesPerChannel];

					oKanal = new Kanal(EltaRio, nKanal);
					m_clKanaele.Add(oKanal);

					oKanal.Rohdaten = adKanalzuordnungen[nKanal];
					
					oKanal.Bezeichnung = sKanalzusatz;

					String sCaption = sCaptionArray[nKanal];
					// The length check leaves a unit that is a single space unchanged.
					if (sCaption.StartsWith(" ")&&sCaption.Length>1)
						sCaption = sCaption.Substring(1);
					oKanal.Einheit = sCaption;
					
					String sSlope1 = slopeArray[nKanal];
					// The "en" culture makes '.' the decimal separator whatever the machine's
					// regional settings.
					adSlope[nKanal] = Convert.ToDouble(sSlope1, enCulture);
					
					String sYOffsetWert = yOffsetArray[nKanal];
					oKanal.KalibrierOffset = Convert.ToDouble(sYOffsetWert, enCulture);
					adYOffset[nKanal] = oKanal.KalibrierOffset;
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Fehlerhafter Headerfile: " + sHeaderFilePath + Environment.NewLine + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace,"Fehler", MessageBoxButtons.OK);
				return;
			}
		}

		/// <summary>
		/// Daten aus den Dateien lesen
		/// </summary>
		public void ReadDataFiles(bool bReadMessdaten)
		{
			// A new measurement has no files, so nothing is read.
			if (m_bIsNew == true)
			{
				return;
			}

			m_nNumerOfSamplesPerChannel = 0;		

			int nNumberOfChannels=0;
			Double[][] adKanalzuordnungen=null;
			Double[] adSlope=null;
			Double[] adYOffset=null;
			readHeaderData(ref nNumberOfChannels, ref adKanalzuordnungen, ref adSlope, ref adYOffset, false);

			FileStream fs = null;
			try
			{
				if (bReadMessdaten == true)
				{
					String sData = m_sFilePath + "\\" + Dateiname + ".dat";
					//Handle zur Messwertdatei holen
					System.IO.FileInfo oFileInfo = new System.IO.FileInfo(sData);
					fs = oFileInfo.OpenRead();
					BinaryReader br = new BinaryReader(fs);

					double dMaxValue = 0;
					int nMaxChannel = -1;
					int nMaxIndex = -1;
					// Samples are interleaved: for each index one Int16 per channel in channel
					// order; with slope 0.01 and offset 0.5 a raw 100 becomes 0.5 + 100 * 0.01 =
					// 1.5.
					for(int nZaehler=0; nZaehler<m_nNumerOfSamplesPerChannel; nZaehler++)
					{
						for(int nKanal=0; nKanal<nNumberOfChannels; nKanal++)
						{
							// Read the short
							adKanalzuordnungen[nKanal][nZaehler] = adYOffset[nKanal] + br.ReadInt16()*adSlope[nKanal];

							// Strict comparison keeps the first position of the largest absolute
							// value; if all values are 0, channel and index stay -1.
							if (Math.Abs(adKanalzuordnungen[nKanal][nZaehler])>dMaxValue)
							{
								dMaxValue = Math.Abs(adKanalzuordnungen[nKanal][nZaehler]);
								nMaxIndex = nZaehler;
								nMaxChannel = nKanal;
							}
						}
					}
					String sMaxText = "Wert " + dMaxValue + ", Kanal " + nMaxChannel + ", Index " + nMaxIndex;
					System.Diagnostics.Trace.WriteLine(sMaxText);
					m_oEltaRio.ErrorLogger.LogTrace(sMaxText);
					
					// Time axis in seconds: at rate 500, index 250 becomes 250 / 500.0 = 0.5.
					m_dXValues = new Double[m_nNumerOfSamplesPerChannel];
					for (int nZaehler=0; nZaehler<m_nNumerOfSamplesPerChannel; nZaehler++)
						m_dXValues[nZaehler] = nZaehler / m_dAbtastrate;					

					br.Close();
					fs.Close();
				}
			}
			catch (OutOfMemoryException e)
			{
				MessageBox.Show("Diese Datei ist zu groß, um in den Speicher dieses Rechners geladen werden zu können" + Environment.NewLine + "Bitte bearbeiten Sie diese Messung auf einem Rechner mit mehr Speicherplatz" + Environment.NewLine + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace,"Fehler", MessageBoxButtons.OK);
				return;
			}
			catch (Exception e)
			{
				String sHeaderFilePath = m_sFilePath + "\\" + Dateiname + ".HDR";
				MessageBox.Show("Fehlerhafter Headerfile: " + sHeaderFilePath + Environment.NewLine + Environment.NewLine + e.Message + Environment.NewLine + e.StackTrace,"Fehler", MessageBoxButtons.OK);
				return;
			}
			finally
			{
				// Also closed when reading fails.
				if (fs != null)
					fs.Close();
			}
		}

		/// <summary>
		/// The sample count is kept, so MessdauerInSec still reports the last duration.
		/// </summary>
		public void ClearData()
		{
			m_clKanaele.Clear();
			m_dXValues = null;
		}
		
		#endregion				

		#region Properties

		public String Dateiname
		{
			get
			{
				return m_sDateiname;
			}
			set
			{
				m_sDateiname = value;
			}
		}

		/// <summary>
		/// The name is built as "CalraLor_YYYY_MM_DD_hh_mm_ss". D2 zero-pads the parts below 10,
		/// and the year keeps all four digits.
		/// </summary>
		public void InitDateiname()
		{
			DateTime dtNow = DateTime.Now;
			m_sDateiname = "CalraLor_" + String.Format("{0:D2}", dtNow.Year) + "_" + String.Format("{0:D2}", dtNow.Month) + "_" + String.Format("{0:D2}", dtNow.Day) + "_" + String.Format("{0:D2}", dtNow.Hour) + "_" + String.Format("{0:D2}", dtNow.Minute) + "_" + String.Format("{0:D2}", dtNow.Second);
		}

		public List<Kanal> Kanaele
		{
			get
			{
				return m_clKanaele;
			}
		}

		public Double[] XValues
		{
			get
			{
				return m_dXValues;
			}
			set
			{
				m_dXValues = value;
			}
		}
				

		public String DateAsString
		{
			get
			{
				// Only the seconds are zero-padded; day, month, hour and minute appear without a
				// leading zero.
				return m_dtDate.Day + "." +  m_dtDate.Month + "." + m_dtDate.Year + " " + m_dtDate.Hour + ":" + m_dtDate.Minute + ":" + String.Format("{0:D2}",m_dtDate.Second);
			}
		}

		public DateTime Date
		{
			get
			{
				return m_dtDate;
			}
			set
			{
				m_dtDate = value;
			}
		}

		public double Abtastrate
		{
			get
			{
				return m_dAbtastrate;
			}
			set
			{
				m_dAbtastrate = value;
			}
		}

		public String Kommentar
		{
			get
			{
				return m_sComment;
			}
			set
			{
				m_sComment = value;
			}
		}
				
		public EltaRio EltaRio
		{
			get
			{
				return m_oEltaRio;
			}
		}
		
		public HeaderData HeaderDataStruct
		{
			get
			{
				return m_oHeaderData;
			}
			set
			{
				m_oHeaderData = value;
			}
		}
				
		public bool IsNew
		{
			get
			{
				return m_bIsNew;
			}
			set
			{
				m_bIsNew = value;
			}
		}
				
		/// <summary>
		/// Divides as double: 1000 samples at rate 500 give 2 s; with rate 0 the result is
		/// Infinity, or NaN when the count is also 0.
		/// </summary>
		public Double MessdauerInSec
		{
			get
			{
				//seconds = dNumSamps/dRate
				return m_nNumerOfSamplesPerChannel/m_dAbtastrate;
			}
		}		
		#endregion		
		
		#region HeaderData

		/// <summary>
		/// Every field holds a full header line including its keyword, or "" when the header lacks
		/// it; it is stored only after a full parse, not by ReadComment.
		/// </summary>
		public struct HeaderData 
		{							 
			public String sDATASET;/* DataSet Name */
			public String sVERSION;/* DataOut Version */
			public String sSERIES;/* Series Name */
			public String sDATE;/* Acqition Date */
			public String sTIME;/* Acquition Time */
			public String sRATE;/* Sampling Rate */
			public String sVERT_UNITS;/* Vertical Axis Units */
			public String sHORZ_UNITS;/* 2nd Axis Units (eg. Hz) */
			public String sCOMMENT;/* User Comment */
			public String sNUM_SERIES;/* No. of Series in...*/
			public String sSTORAGE_MODE;/* always MMF */
			public String sFILE_TYPE;/* always Summary */
			public String sSLOPE;
			public String sX_OFFSET;
			public String sY_OFFSET;
			public String sNUM_SAMPS;
			public String sDEVICE;
			public String sCH_SLOT;
		}

		#endregion		
	}
}
