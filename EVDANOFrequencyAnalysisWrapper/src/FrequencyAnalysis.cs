/*
 * Exposes an octave analysis manager to native COM clients. Strings and arrays arrive as integer
 * addresses and are converted to managed strings and arrays before being handed to the manager.
 * InitWrapper must run first because it creates the error logger and the manager that every other
 * method uses. SetAnalyseTyp must be called before GetMinSignalLength and
 * TimeDomainOctaveAnalysisInit, which refuse to run without an analysis type. Sample data passes
 * through cached arrays into TimeDomainOctaveAnalysis, and TimeDomainOctaveAnalysisGetResults
 * copies the level and frequency results back into caller-owned buffers.
 */
using System;
using System.Runtime.InteropServices;
using EVDANO.FrequencyAnalysis;
using System.Windows.Forms;

namespace EVDANO.FrequencyAnalysisWrapper
{
	/// <summary>
	/// Dual interface: clients may call through IDispatch using the DispId values or directly
	/// through the vtable. Int parameters prefixed psz, pi, pd or pad carry raw memory addresses.
	/// </summary>
	[GuidAttribute("9de762d9-17d6-4396-be85-fe8c3317d031")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface _NEFrequencyAnalysisCOM
	{
		[DispId(1)]
		int InitWrapper([In] int pszApplicationRegistryPath, [In]int pszApplicationName,
			[In]int pszVersionInfo);

		[DispId(2)]
		void DisposeWrapper();

		[DispId(3)]
		Double GetCenterFrequency(int nIndex, [MarshalAs(UnmanagedType.I4)]int iResolution);

		[DispId(4)]
		double GetKorrekturDB(int iFrequenz, [MarshalAs(UnmanagedType.Bool)]bool bTerz);

		[DispId(5)]
		void SetAnalyseTyp(
			[In] int pszBezeichnung,
			[In, MarshalAs(UnmanagedType.I4)] int iResolution,
			[In] int pszAnalysebezeichnung,
			[In] int pszDateibezeichnung);

		[DispId(6)]
		double GetMinSignalLength(int uLowFrequencyIndex, double dScanRate);

		[DispId(7)]
		void ReleaseBuffers();
		[DispId(8)]
		void StopAnalyse();
		[DispId(9)]
		void TimeDomainOctaveAnalysis(int piData, int pdData, int iDataLength,
			[In] int pszSuffixForDelegate);

		[DispId(10)]
		void TimeDomainOctaveAnalysisInit(
			[MarshalAs(UnmanagedType.R8)]double dScanRate, 
			[MarshalAs(UnmanagedType.R8)]double dKalibrierWert,
			[MarshalAs(UnmanagedType.Bool)] bool bNurPegelberechnung,
			int iLowFrequencyIndex, 
			int iHighFrequencyIndex);

		[DispId(11)]
		void TimeDomainOctaveAnalysisGetResults(
				[In] int padLevel,
				[In] int padFrequencies,
				[In] int nResults);
	}

	/// <summary>
	/// With ClassInterfaceType.None, COM clients see only _NEFrequencyAnalysisCOM, not an
	/// automatically generated class interface.
	/// </summary>
	[GuidAttribute("57e620f4-1e40-40d7-bacd-ae7a7fddacb3")]
	[ProgId("FrequencyAnalysisCOM.FrequencyAnalyssisCOM")]
	[ClassInterface(ClassInterfaceType.None)]
	public class FrequencyAnalyssisCOM : _NEFrequencyAnalysisCOM
	{
		#region members

		/// <summary>
		/// Sample buffers kept between calls, so a call that passes a zero address for one kind of
		/// data reuses whatever array is already held.
		/// </summary>
		private int[] m_aiData = null;
		private double[] m_adData = null;

		private OctaveAnalysisMgr m_oOctaveAnalysisMgr;
		private ErrorLogger m_oErrorLogger;
		private AnalyseTyp m_oAnalyseTyp;

		#endregion

		#region private helper functions

		/// <summary>
		/// Reinterprets the integer as an address of a zero-terminated byte string.
		/// </summary>
		private unsafe static string getStringFromBytePtrInt(int pb)
		{
			return FrequencyAnalyssisCOM.getStringFromBytePtr((byte*)pb);
		}

		private unsafe static string getStringFromBytePtr(byte * pb)
		{
			string sRet = "";
			// Each byte is widened one-to-one into a char until the first zero byte. For example,
			// the bytes 'a', 'b', 0 give "ab", and a leading zero byte gives an empty string.
			for (int i = 0; (char)pb[i] != '\0'; i++ )
				sRet += (char)pb[i];

			return sRet;
		}

		#endregion 

		public FrequencyAnalyssisCOM()
		{
			// Dieser Konstruktor muss für ein ClassInterface-Attribut vorhanden sein
		}

		public int InitWrapper([In] int pszApplicationRegistryPath, [In]int pszApplicationName,
			[In]int pszVersionInfo)
		{
			try
			{
				// The logger is built first because the manager's constructor takes it.
				m_oErrorLogger = new ErrorLogger(FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszApplicationRegistryPath),
					FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszApplicationName), 
					FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszVersionInfo));
				m_oOctaveAnalysisMgr = new OctaveAnalysisMgr(m_oErrorLogger);
			}
			catch (Exception ex)
			{
				// On failure the exception text is shown in a message box and 0 is returned
				// instead of 1.
				System.Windows.Forms.MessageBox.Show(string.Format("Error in {0}:{1}{1}Exception caught:{1}{2}", "InitWrapper", Environment.NewLine, ex.Message),
					"FrequencyAnalyssisCOM");
				return 0;
			}
			return 1;
		}

		public void DisposeWrapper()
		{
		}

		public double GetCenterFrequency(int nIndex, [MarshalAs(UnmanagedType.I4)]int iResolution)
		{
			return m_oOctaveAnalysisMgr.GetCenterFrequency(nIndex, (OctaveAnalysisMgr.FrequencyResolution)iResolution);
		}
		
		public double GetKorrekturDB(int iFrequenz, [MarshalAs(UnmanagedType.Bool)]bool bTerz)
		{
			return m_oOctaveAnalysisMgr.GetKorrekturDB(iFrequenz,bTerz);
		}

		public void SetAnalyseTyp(
			[In] int pszBezeichnung,
			[In, MarshalAs(UnmanagedType.I4)] int iResolution,
			[In] int pszAnalysebezeichnung,
			[In] int pszDateibezeichnung)
		{
			m_oAnalyseTyp = new AnalyseTyp(FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszBezeichnung), (OctaveAnalysisMgr.FrequencyResolution)iResolution,
				FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszAnalysebezeichnung), FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszDateibezeichnung));
		}

		public double GetMinSignalLength(int uLowFrequencyIndex, double dScanRate)
		{
			if (null == m_oAnalyseTyp)
			{
				MessageBox.Show("Bitte zuerst Analysetyp setzen ('SetAnalyseTyp()')");
				// -1 signals to the caller that no analysis type has been set yet.
				return -1;
			}
            return m_oOctaveAnalysisMgr.GetMinSingalLength(uLowFrequencyIndex, m_oAnalyseTyp, dScanRate);
		}

		public void ReleaseBuffers()
		{
			m_oOctaveAnalysisMgr.ReleaseBuffers();
		}

		public void StopAnalyse()
		{
			m_oOctaveAnalysisMgr.StopAnalyse();
		}

		public unsafe void TimeDomainOctaveAnalysis(int piData, int pdData, int iDataLength, 
			[In] int pszSuffixForDelegate)
		{
			int i;
			// A zero address means no integer data is supplied.
			if (0 != piData)
			{
				// The array is reallocated only when the length changes. Two calls with length
				// 1024 reuse the same array, while a later call with 512 replaces it.
				if (m_aiData == null || m_aiData.Length != iDataLength)
					m_aiData = new int[iDataLength];

				for (i = 0; i < iDataLength; ++i)
					m_aiData[i] = ((int *)piData)[i];
			}
			if (0 != pdData)
			{
				if (m_adData == null || m_adData.Length != iDataLength)
					m_adData = new double[iDataLength];

				for (i = 0; i < iDataLength; ++i)
					m_adData[i] = ((double *)pdData)[i];
			}
			
			// Both arrays are passed on. An array whose address was zero in this call keeps its
			// earlier contents, or stays null if it was never filled.
			m_oOctaveAnalysisMgr.TimeDomainOctaveAnalysis(m_aiData, m_adData,
				FrequencyAnalyssisCOM.getStringFromBytePtrInt(pszSuffixForDelegate));
		}

		public void TimeDomainOctaveAnalysisInit(double dScanRate, double dKalibrierWert, 
			bool bNurPegelberechnung,
			int iLowFrequencyIndex, int iHighFrequencyIndex)
		{
			if (null == m_oAnalyseTyp)
			{
				MessageBox.Show("Bitte zuerst Analysetyp setzen ('SetAnalyseTyp()')");
				return;
			}

			// The frequency index range is assigned on the manager after this init call.
			m_oOctaveAnalysisMgr.TimeDomainOctaveAnalysisInit(dScanRate, m_oAnalyseTyp,
				dKalibrierWert, null, bNurPegelberechnung);
			m_oOctaveAnalysisMgr.LowFrequencyIndex = iLowFrequencyIndex;
			m_oOctaveAnalysisMgr.HighFrequencyIndex = iHighFrequencyIndex;
		}

		public unsafe void TimeDomainOctaveAnalysisGetResults(
			[In] int padLevel,
			[In] int padFrequencies,
			[In] int nResults)
		{
			// nResults is the capacity of the caller's buffers. If it is smaller than the number
			// of results, nothing is copied and only a trace line is written. For example, with 31
			// results and nResults 30, no data is copied.
			if (nResults < m_oOctaveAnalysisMgr.OctaveAnalyseResult.adPegel.Length)
				System.Diagnostics.Trace.WriteLine(string.Format("*** TimeDomainOctaveAnalysisGetResults({0:X8},{1:X8},{2}): nResults < m_oOctaveAnalysisMgr.OctaveAnalyseResult.adPegel.Length < {3}", padLevel,padFrequencies,nResults,m_oOctaveAnalysisMgr.OctaveAnalyseResult.adPegel.Length));
			else
			{
				// Copies all result entries. Both caller buffers must hold at least adPegel.Length
				// doubles, and adFrequenzen is read at the same indices.
				for (int i = 0; i < m_oOctaveAnalysisMgr.OctaveAnalyseResult.adPegel.Length; ++i)
				{
					((double *)padLevel)[i] = m_oOctaveAnalysisMgr.OctaveAnalyseResult.adPegel[i];
					((double *)padFrequencies)[i] = m_oOctaveAnalysisMgr.OctaveAnalyseResult.adFrequenzen[i];
				}
			}
		}
	}
}
