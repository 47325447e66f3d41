/*
 * Names one kind of frequency analysis by holding a display label, an octave-band frequency
 * resolution, an analysis label and a file label, all fixed in the constructor. ToString returns
 * the display label, so a list or combo box holding these objects shows that label.
 */
using EVDANO.FrameworkBase;

namespace EVDANO.FrequencyAnalysis
{
	public class AnalyseTyp
	{
		protected OctaveAnalysisMgr.FrequencyResolution m_eResolution;
		protected string m_sBezeichnung="";
		protected string m_sAnalysebezeichnung;
		protected string m_sDateibezeichnung;


		public AnalyseTyp(string sBezeichnung, OctaveAnalysisMgr.FrequencyResolution eResolution, string sAnalysebezeichnung, string sDateibezeichnung)
		{
			m_sBezeichnung=sBezeichnung;
			m_eResolution=eResolution;
			m_sAnalysebezeichnung=sAnalysebezeichnung;
			m_sDateibezeichnung=sDateibezeichnung;
		}
		public override string ToString()
		{
			return m_sBezeichnung;
		}

		/// <summary>
		/// Returns the same field as Resolution.
		/// </summary>
		public OctaveAnalysisMgr.FrequencyResolution Bandbreite
		{
			get
			{
				return m_eResolution;
			}
		}

		#region Properties

		public string Bezeichnung
		{
			get
			{
				return m_sBezeichnung;
			}
		}

		public string Dateibezeichnung
		{
			get
			{
				return m_sDateibezeichnung;
			}
		}

		public OctaveAnalysisMgr.FrequencyResolution Resolution
		{
			get
			{
				return m_eResolution;
			}
		}
		#endregion
	}
}
