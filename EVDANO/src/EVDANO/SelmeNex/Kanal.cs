/*
 * Holds one channel's raw samples, name, unit and calibration offset as plain get/set properties;
 * nothing here checks or converts the values.
 */
using System;
using EVDANO.FrameworkBase;

namespace EVDANO.SelmeNex
{
	/// <summary>
	/// One channel of a Messung: its samples, name, unit and calibration offset.
	/// </summary>
	public class Kanal
	{
		/// <summary>
		/// Set only by the constructor and read by no member here.
		/// </summary>
		EltaRio m_oEltaRio=null;
		int m_nKanal;
		Double[] m_adRohdaten;
		String m_sBezeichnung="";
		String m_sEinheit="";
		Double m_dKalibrierOffset=0;

		public Kanal(EltaRio oSession, int nKanal)
		{
			this.m_oEltaRio = oSession;
			m_nKanal = nKanal;
		}

		#region Properties

		/// <summary>
		/// Null until set; the getter hands out the stored array itself, so a caller's writes
		/// change this channel's samples.
		/// </summary>
		public Double[] Rohdaten
		{
			get
			{
				return m_adRohdaten;
			}
			set
			{
				m_adRohdaten = value;
			}
		}

		public String Bezeichnung
		{
			get
			{
				return m_sBezeichnung;
			}
			set
			{
				m_sBezeichnung = value;
			}
		}

		public String Einheit
		{
			get
			{
				return m_sEinheit;
			}
			set
			{
				m_sEinheit = value;
			}
		}

		public Double KalibrierOffset
		{
			get
			{
				return m_dKalibrierOffset;
			}
			set
			{
				m_dKalibrierOffset = value;
			}
		}
		#endregion
	}
}
