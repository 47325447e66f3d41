/*
 * Manages a trial or registered licence for one of three products, tied to the machine's MAC
 * address, first CPU ID and system drive serial. The constructor reads the hardware, derives
 * deterministic codes from it with seeded Random sequences, and reads the licence state. That
 * state is kept twice: as lines in a file under the common application data folder, and as
 * reversed strings in a writable key under HKEY_LOCAL_MACHINE. Both copies must match. Register
 * checks a typed unlock code against the keys GetRegistrationKey or GetProlongingKey would
 * produce, then rewrites both copies through WriteLicenseData.
 */
#region using

using System;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
#endregion

namespace EVDANO.Licensing {
	public class NELicenseProvider {
		#region BasicDefinitions
		/// <summary>
		/// Holds the two 4-character codes a sub-licence can contribute to an unlock key or to
		/// stored licence data. Registered is set by Register and interpreteLicenseData when the
		/// stored or typed group equals CodeRegistered.
		/// </summary>
		public class SubLicence {
			public string CodeRegistered;
			public string CodeNotRegistered;
			public bool Registered;
			public string SubLicenseName;
			public SubLicence( string sCodeRegistered, string sCodeNotRegistered ) {
				CodeRegistered = sCodeRegistered;
				CodeNotRegistered = sCodeNotRegistered;
			}
		}
		/// <summary>
		/// Only Trial, TrialExpried, Prolongued, ProlongingExpired and Registered have a stored
		/// status code. The remaining values are produced by interpreteLicenseData when the stored
		/// data is absent, unreadable or does not fit this machine.
		/// </summary>
		public enum TrialStatusEnum {
			Trial,
			TrialExpried,
			Prolongued,
			ProlongingExpired,
			Registered,
			LicenseRegKeyMissing,
			LicenseFileMissing,
			NoLicenseData,
			LicenceDataInkonsistent,
			LicenseDataError,
			ComputerDataChanged,
			InstallationAfterToday
		}
		public enum RegisterStatusEnum {
			Registered,
			Prolongued,
			Invalid,
			ProlongingNotPossible
		}
		public enum SoftwareEnum {
			TestAnything,
			NeSvantek,
			NEAkustikWave
		}
		public enum SprachEnum {
			eEnglisch,
			eDeutsch
		}
		#endregion

		#region private/protected members

		/// <summary>
		/// Writable handle to the licence key. It stays null when the key did not exist at
		/// construction, and interpreteLicenseData treats null as missing registry data.
		/// </summary>
		RegistryKey m_oRegistryKey;
		TrialStatusEnum m_eTrialStatus;
		DateTime m_dtTrialExpireDate;
		DateTime m_dtFirstInstallationDate;
		/// <summary>
		/// Set through TrialDays. It is the length of a new or prolonged trial.
		/// </summary>
		public int m_iTrialDays;
		/// <summary>
		/// The three m_sCoded fields hold 14-character getKey outputs of the hardware values. After
		/// a successful read they are replaced by the values stored in the licence file.
		/// </summary>
		string m_sCodedMacAddress = "";
		string m_sCodedCPUID = "";
		string m_sCodedDriveNumber = "";
		/// <summary>
		/// Status codes from makeCode with seeds 1 to 5. A stored status line is recognised only by
		/// equality with one of these.
		/// </summary>
		string m_sCodeForTrialStatus = "";
		string m_sCodeForTrailStatusExpired = "";
		string m_sCodeForRegistered = "";
		string m_sCodeForProlongued = "";
		string m_sCodeForProlonguedExpired = "";
		/// <summary>
		/// Base path. The constructor appends the product extension, so this ends up as the full
		/// subkey path used for open, create and delete.
		/// </summary>
		string m_sRegKey = @"Software\Microsoft\XDLK\";
		string m_sRegistrationID = "";
		string m_sLicenceFile = "";
		string m_sMacAddress = "";
		string m_sCPUID = "";
		string m_sSystemDriveSerialNumber = "";
		/// <summary>
		/// Static, so the most recently constructed provider decides the seed and prefix that the
		/// static key methods use.
		/// </summary>
		static int m_iKeySeed;
		static string m_sLicencePrecode;
		SoftwareEnum m_eSoftwareEnum;
		List<SubLicence> m_clSubLicenses = new List<SubLicence>();
		SprachEnum m_eSprache;
		#endregion

		#region public methods and properties
		public NELicenseProvider( SoftwareEnum eSoftwareEnum ) {
			TrialDays = 20;
			m_eSprache = NELicenseProvider.SprachEnum.eEnglisch;
			m_eSoftwareEnum = eSoftwareEnum;
			string sRegKeyExt = "";
			// Each product gets its own seed offset, registration prefix and registry and file
			// name extension. An unknown value leaves the static seed and prefix unchanged and the
			// extension empty.
			switch( m_eSoftwareEnum ) {
				case SoftwareEnum.TestAnything:
					m_iKeySeed = 529;
					m_sLicencePrecode = "ta";
					sRegKeyExt = "DBS";
					break;
				case SoftwareEnum.NeSvantek:
					m_iKeySeed = 375;
					m_sLicencePrecode = "nal";
					sRegKeyExt = "AXK";
					break;
				case SoftwareEnum.NEAkustikWave:
					m_iKeySeed = 736;
					m_sLicencePrecode = "naw";
					sRegKeyExt = "DPH";
					break;
			}
			m_sRegKey += sRegKeyExt;
			m_oRegistryKey = Registry.LocalMachine.OpenSubKey( m_sRegKey, true );
			// The licence folder name is the product extension reversed, so "DBS" becomes "SBD".
			string sLicFilePath = reverseString( sRegKeyExt );
			m_sLicenceFile = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ) +
				@"\Microsoft KLDX\" + sLicFilePath + @"\License.lic";
			m_sMacAddress = Rechnereigenschaften.GetMacAddress();
			m_sCPUID = Rechnereigenschaften.GetCpuIDs()[0];
			m_sSystemDriveSerialNumber = Rechnereigenschaften.GetSystemDrive();
			// Needs the three hardware strings read first, since every code and the registration
			// ID are derived from them.
			createBasicCodedVariables();
			// Must follow createBasicCodedVariables, because the sub-licence codes come from
			// m_sRegistrationID. It must also precede interpreteLicenseData, which sets the
			// Registered flags on this list.
			m_clSubLicenses = makeSubLicenses( m_sRegistrationID, m_eSoftwareEnum, Sprache );

			// Default expiry of yesterday. interpreteLicenseData overwrites it only on the paths
			// that decode the stored expiry.
			m_dtTrialExpireDate = GetToday().AddDays( -1 );
			m_eTrialStatus = interpreteLicenseData();
			// First run with neither file nor key present starts a trial. With 20 trial days the
			// expiry is today + 21, which GetDaysRemaining reports as 21 - 1 = 20.
			if( m_eTrialStatus == TrialStatusEnum.NoLicenseData ) {
				m_dtFirstInstallationDate = GetToday();
				m_dtTrialExpireDate = GetToday().AddDays( m_iTrialDays + 1 );
				WriteLicenseData( TrialStatusEnum.Trial, m_dtTrialExpireDate, m_dtFirstInstallationDate, null );
			}
			// An expired status is written back to both stores. Once ProlongingExpired is stored,
			// interpreteLicenseData returns it before any date check, so a later date no longer
			// matters.
			if( m_dtTrialExpireDate < GetToday() &&
				( m_eTrialStatus == TrialStatusEnum.TrialExpried || m_eTrialStatus == TrialStatusEnum.ProlongingExpired ) ) {
				WriteLicenseData( m_eTrialStatus, m_dtTrialExpireDate, m_dtFirstInstallationDate, null );
			}

		}
		public List<SubLicence> SubLicenses {
			get {
				return m_clSubLicenses;
			}
		}
		/// <summary>
		/// Builds the unlock key for a registration number. Prefix and dash are stripped, the rest
		/// gives a 14-character main key (seed 125), then one dotted 4-character group is appended
		/// per sub-licence, registered or not registered per flag. Pairs up to the shorter of the
		/// two lists. With two sub-licences the result has five dot-separated groups.
		/// </summary>
		public static string GetRegistrationKey( string sRegistrationNumber, bool[] abRegisterSubLicenses,
			SoftwareEnum eSoftwareEnum, SprachEnum eSprache ) {
			string sRegPart = sRegistrationNumber.Substring( m_sLicencePrecode.Length + 1 );
			string sKey = getKey( sRegPart, 125, 12 );
			List<SubLicence> clSubLicences = makeSubLicenses( sRegistrationNumber, eSoftwareEnum, eSprache );
			if( clSubLicences != null && abRegisterSubLicenses != null ) {
				for( int i = 0; i < clSubLicences.Count && i < abRegisterSubLicenses.Length; i++ ) {
					if( abRegisterSubLicenses[i] ) {
						sKey += "." + clSubLicences[i].CodeRegistered;
					} else {
						sKey += "." + clSubLicences[i].CodeNotRegistered;
					}
				}
			}
			return sKey;
		}
		public string LicencePreCode {
			get { return m_sLicencePrecode; }
		}
		/// <summary>
		/// Same derivation as the main part of GetRegistrationKey but with seed 17. The prolonging
		/// key therefore differs from the registration key and never carries sub-licence groups.
		/// </summary>
		public static string GetProlongingKey( string sRegistrationNumber ) {
			string sRegPart = sRegistrationNumber.Substring( m_sLicencePrecode.Length + 1 );
			return getKey( sRegPart, 17, 12 );
		}
		/// <summary>
		/// Builds nLength characters by picking a random character of the dot-free input and adding
		/// 0 to 4 to its code. Codes above 'z', between 'Z' and 'a', or between '9' and 'A' are
		/// moved down by 10, so 'Z' (90) + 2 = 92 becomes 82 'R', and '9' (57) + 4 = 61 becomes 51
		/// '3'. The seed is offset by the product seed, so the same input always gives the same
		/// output for a product.
		/// </summary>
		private static string getKey( string sInputKey, int nSeed, int nLength ) {
			nSeed += m_iKeySeed;
			sInputKey = sInputKey.Replace( ".", "" );
			string outp = "";
			Random r = new Random( nSeed );
			while( outp.Length < nLength ) {
				int n = r.Next( 0, sInputKey.Length );
				char c = Convert.ToChar( sInputKey.Substring( n, 1 ) );
				int w = (int)c;
				w = w + r.Next( 5 );
				if( ( w > 122 ) || ( w < 97 && w > 90 ) || ( w < 65 && w > 57 ) ) {
					w = w - 10;
				}
				outp = outp + Convert.ToString( Convert.ToChar( w ) );
			}

			// Only 12-character keys are dotted. Inserting at 8 before 4 keeps both positions
			// relative to the undotted string, giving the "xxxx.xxxx.xxxx" form of 14 characters.
			if( outp.Length == 12 ) {
				outp = outp.Insert( 8, "." );
				outp = outp.Insert( 4, "." );
			}
			return outp;
		}
		/// <summary>
		/// Failures deleting the key or file are ignored. Afterwards the in-memory status reads
		/// NoLicenseData.
		/// </summary>
		public void ClearLicenceDataFromComputer() {
			try {
				if( m_oRegistryKey != null ) Registry.LocalMachine.DeleteSubKey( m_sRegKey );
			} catch( Exception ) {
			}
			try {
				if( File.Exists( m_sLicenceFile ) ) File.Delete( m_sLicenceFile );
			} catch( Exception ) {
			}
			m_eTrialStatus = TrialStatusEnum.NoLicenseData;
		}
		public int TrialDays {
			get {
				return m_iTrialDays;
			}
			set {
				m_iTrialDays = value;
				// The expiry set here is replaced by the constructor and by interpreteLicenseData
				// on most paths.
				m_dtTrialExpireDate = GetToday().AddDays( m_iTrialDays );
			}
		}
		/// <summary>
		/// The first line of Datum.txt in the application folder, when present and parseable,
		/// replaces the system date for every date decision in this class. A read or parse failure
		/// falls back to the system date.
		/// </summary>
		public DateTime GetToday() {
			DateTime dtOutput = System.DateTime.Today;
			string sDatumFilePath = Application.StartupPath + @"\Datum.txt";
			if( File.Exists( sDatumFilePath ) ) {
				try {
					TextReader tr = new StreamReader( sDatumFilePath );
					string sDate = tr.ReadLine();
					dtOutput = Convert.ToDateTime( sDate );
					tr.Close();
					tr.Dispose();
				} catch( Exception ) {

				}
			}
			return dtOutput;
		}
		public TrialStatusEnum TrialStatus {
			get { return m_eTrialStatus; }
		}

		/// <summary>
		/// The file is written before the registry. Both stores must end up with identical values,
		/// or the next interpreteLicenseData reports LicenceDataInkonsistent.
		/// </summary>
		public void WriteLicenseData( TrialStatusEnum eTrialStatus, DateTime dtExpireDate, DateTime dtInstallationDate, bool[] abRegisterSubLicenses ) {
			writeLicFile( eTrialStatus, dtExpireDate, dtInstallationDate, abRegisterSubLicenses );
			writeRegistryData( eTrialStatus, dtExpireDate, dtInstallationDate, abRegisterSubLicenses );
			m_eTrialStatus = eTrialStatus;
			m_dtTrialExpireDate = dtExpireDate;
		}
		public int GetDaysRemaining() {
			// Whole days until expiry minus one. An expiry 21 days ahead gives 20.
			return (int)( m_dtTrialExpireDate - GetToday() ).TotalDays - 1;
		}
		public string GetRegID() {
			return m_sRegistrationID;
		}
		public bool CheckRegistriernummer( string sRegistrationID ) {
			string sRegID = sRegistrationID;
			string[] sTeile = sRegID.Split( new char[] { '.' } );
			System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex( "[A-Za-z0-9]" );
			// For prefix "nal" the expected form is "nal-xxxx.xxxx.xxxx", 18 characters, with dots
			// at index 8 and 13 and the dash right after the prefix.
			if( sRegistrationID.Length != 15 + m_sLicencePrecode.Length
				|| !sRegistrationID.Substring( m_sLicencePrecode.Length + 5, 1 ).Equals( "." )
				|| !sRegistrationID.Substring( m_sLicencePrecode.Length + 10, 1 ).Equals( "." ) ||
				sTeile.Length != 3 || sTeile[0].Length != m_sLicencePrecode.Length + 1 + 4 ||
				!sTeile[0].Substring( m_sLicencePrecode.Length, 1 ).Equals( "-" ) ||
				!sTeile[0].Substring( 0, m_sLicencePrecode.Length ).Equals( m_sLicencePrecode ) ||
				sTeile[1].Length != 4 || sTeile[2].Length != 4 ||
				!re.IsMatch( sTeile[1] ) || !re.IsMatch( sTeile[2] ) ) {
				return false;
			}
			return true;
		}
		/// <summary>
		/// Accepts either three 4-character groups, or three plus one per sub-licence. Every group
		/// must be exactly 4 characters.
		/// </summary>
		public bool CheckFreischaltCode( string sFreischaltcode ) {
			System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex( "[A-Za-z0-9]" );
			if( sFreischaltcode.Length < 14 ) {
				return false;
			}
			string[] sTeile = sFreischaltcode.Split( new char[] { '.' } );
			if( sTeile.Length != 3 + m_clSubLicenses.Count && sTeile.Length != 3 ) {
				return false;
			}
			for( int i = 0; i < sTeile.Length; i++ ) {
				if( sTeile[i].Length != 4 ||
					!re.IsMatch( sTeile[i] ) ) {
					return false;
				}
			}
			return true;
		}
		public RegisterStatusEnum Register( string sFreischaltcode, string sRegistrationID, string sCallingApplicationName ) {
			if( !CheckRegistriernummer( sRegistrationID ) || !CheckFreischaltCode( sFreischaltcode ) ) {
				return RegisterStatusEnum.Invalid;
			}
			// The prolonging key is tried first. A trial can be extended only once, while the
			// status is neither Prolongued nor ProlongingExpired, and the new expiry is today plus
			// the trial days.
			bool bProlonguing = ( sFreischaltcode == GetProlongingKey( sRegistrationID ) );
			if( bProlonguing ) {
				if( m_eTrialStatus == TrialStatusEnum.Prolongued || m_eTrialStatus == TrialStatusEnum.ProlongingExpired ) {
					return RegisterStatusEnum.ProlongingNotPossible;
				} else {
					if( m_dtFirstInstallationDate == DateTime.MinValue ) m_dtFirstInstallationDate = GetToday();
					m_dtTrialExpireDate = GetToday().AddDays( m_iTrialDays );
					WriteLicenseData( TrialStatusEnum.Prolongued, m_dtTrialExpireDate, m_dtFirstInstallationDate, null );
					return RegisterStatusEnum.Prolongued;
				}
			} else {
				string sKey = sFreischaltcode.Substring( 0, 14 );
				m_clSubLicenses = makeSubLicenses( sRegistrationID, m_eSoftwareEnum, Sprache );
				bool[] abResult = new bool[0];
				// Groups after the 14-character main key are sub-licence codes.
				// CheckFreischaltCode allows only 3 or 3 + Count groups, so there are at most
				// Count of them here. A group matching CodeRegistered sets that flag; any other
				// group counts as not registered.
				if( m_clSubLicenses.Count > 0 && sFreischaltcode.Length > 15 ) {
					string[] sServer = sFreischaltcode.Substring( 15 ).Split( new char[] { '.' } );
					abResult = new bool[sServer.Length];
					for( int i = 0; i < sServer.Length; i++ ) {
						abResult[i] = ( sServer[i] == m_clSubLicenses[i].CodeRegistered );
						m_clSubLicenses[i].Registered = abResult[i];
					}
				}
				// The expected key is rebuilt from this machine's registration ID and the flags
				// just derived. A group that equals neither of its sub-licence's codes makes the
				// rebuilt key differ, so the whole code is rejected.
				bool bValid = ( sFreischaltcode == GetRegistrationKey( m_sRegistrationID, abResult, m_eSoftwareEnum, Sprache ) );
				if( bValid ) {
					if( m_dtFirstInstallationDate == DateTime.MinValue ) m_dtFirstInstallationDate = GetToday();
					// Registration keeps the current expiry date and stores the sub-licence flags
					// in both stores.
					WriteLicenseData( TrialStatusEnum.Registered, m_dtTrialExpireDate, m_dtFirstInstallationDate, abResult );
					return RegisterStatusEnum.Registered;
				} else
					return RegisterStatusEnum.Invalid;
			}
		}
		#endregion

		#region private methods
		/// <summary>
		/// The three hardware codes use different seeds. The status codes and the registration ID
		/// are makeCode outputs with fixed seeds, so they stay the same for this hardware and
		/// product across runs.
		/// </summary>
		private void createBasicCodedVariables() {
			m_sCodedMacAddress =
				getKey( m_sMacAddress.Replace( ":", "" ), 64, 12 );
			m_sCodedCPUID = getKey( m_sCPUID, 125, 12 );
			m_sCodedDriveNumber = getKey( m_sSystemDriveSerialNumber, 88, 12 );
			int[] niKeySequence = { 3, 2, 7, 4, 5, 2, 1, 6, 3, 5, 8, 1, 6, 4 };

			m_sCodeForTrialStatus = makeCode( 1, 12 );
			m_sCodeForTrailStatusExpired = makeCode( 2, 12 );
			m_sCodeForProlongued = makeCode( 4, 12 );
			m_sCodeForProlonguedExpired = makeCode( 5, 12 );
			m_sCodeForRegistered = makeCode( 3, 12 );
			m_sRegistrationID = m_sLicencePrecode + "-" + makeCode( 4, 12 );
		}
		/// <summary>
		/// A single Random seeded from the product seed supplies two seeds per sub-licence. The
		/// order of the Add calls therefore decides each sub-licence's codes. Being static,
		/// GetRegistrationKey can rebuild the same codes for any registration number.
		/// </summary>
		private static List<SubLicence> makeSubLicenses( string sRegistrationID, SoftwareEnum eSoftwareEnum, SprachEnum eSprache ) {
			List<SubLicence> clSubLicences = new List<SubLicence>();
			Random oR = new Random( 935 + m_iKeySeed );
			switch( eSoftwareEnum ) {
				case SoftwareEnum.TestAnything:
					clSubLicences.Add( makeSubLicense( sRegistrationID, "", oR ) );
					clSubLicences.Add( makeSubLicense( sRegistrationID, "", oR ) );
					break;
				case SoftwareEnum.NeSvantek:
					clSubLicences.Add( makeSubLicense( sRegistrationID, "", oR ) );
					clSubLicences.Add( makeSubLicense( sRegistrationID, "", oR ) );
					break;
				case SoftwareEnum.NEAkustikWave:
					clSubLicences.Add( makeSubLicense( sRegistrationID, "", oR ) );
					clSubLicences.Add( makeSubLicense( sRegistrationID, "", oR ) );
					break;
			}
			clSubLicences = makeLicenseTexts( clSubLicences, eSoftwareEnum, eSprache );
			return clSubLicences;

		}
		/// <summary>
		/// Sets display names in the chosen language. It indexes entries 0 and 1, so the list must
		/// hold at least two sub-licences.
		/// </summary>
		private static List<SubLicence> makeLicenseTexts( List<SubLicence> clSubLicenses, SoftwareEnum eSoftwareEnum, SprachEnum eSprache ) {
			if( eSprache == SprachEnum.eDeutsch ) {
				switch( eSoftwareEnum ) {
					case SoftwareEnum.TestAnything:
						clSubLicenses[0].SubLicenseName = "Unterlizenz 1";
						clSubLicenses[1].SubLicenseName = "Unterlizenz 2";
						break;
					case SoftwareEnum.NeSvantek:
						clSubLicenses[0].SubLicenseName = "Arbeitsschutz Schall";
						clSubLicenses[1].SubLicenseName = "Humanschwingungen";
						break;
					case SoftwareEnum.NEAkustikWave:
						clSubLicenses[0].SubLicenseName = "Geräuschanalyse nach DIN 45681";
						clSubLicenses[1].SubLicenseName = "Frequenzanalyse nach DIN EN 61260s";
						break;
				}
			} else {
				switch( eSoftwareEnum ) {
					case SoftwareEnum.TestAnything:
						clSubLicenses[0].SubLicenseName = "Sublicense 1";
						clSubLicenses[1].SubLicenseName = "Sublicense 2";
						break;
					case SoftwareEnum.NeSvantek:
						clSubLicenses[0].SubLicenseName = "Work protection noise";
						clSubLicenses[1].SubLicenseName = "Human vibrations";
						break;
					case SoftwareEnum.NEAkustikWave:
						clSubLicenses[0].SubLicenseName = "Geräuschanalyse nach DIN 45681";
						clSubLicenses[1].SubLicenseName = "Frequenzanalyse nach DIN EN 61260s";
						break;
				}

			}
			return clSubLicenses;
		}
		/// <summary>
		/// Codes come from the registration ID without prefix and dash. Length 4 means getKey adds
		/// no dots.
		/// </summary>
		private static SubLicence makeSubLicense( string sRegistrationID, string sName, Random oR ) {
			string sRegPart = sRegistrationID.Substring( m_sLicencePrecode.Length + 1 );
			string sCodeRegistered = getKey( sRegPart, oR.Next(), 4 );
			string sCodeNotRegistered = getKey( sRegPart, oR.Next(), 4 );
			SubLicence oSub = new SubLicence( sCodeRegistered, sCodeNotRegistered );
			oSub.SubLicenseName = sName;
			return oSub;
		}
		/// <summary>
		/// Each step picks one of the three hardware strings and an index from 0 to 7, halving the
		/// index until it is inside that string. From there it walks backwards, wrapping to the
		/// end, to the nearest letter or digit and appends it. Any alphabet of the inputs can
		/// occur, but only alphanumeric characters are kept.
		/// </summary>
		private string makeCode( int nSead, int nCodeLength ) {
			nSead += m_iKeySeed;
			Random r = new Random( nSead );
			string[] asKey = { m_sMacAddress, m_sSystemDriveSerialNumber, m_sCPUID };
			string sOutput = "";
			int nKeyLength = 0;
			while( sOutput.Length < nCodeLength ) {
				int nn = r.Next( 0, 3 );
				nKeyLength = r.Next( 0, 8 );
				while( nKeyLength >= asKey[nn].Length ) {
					nKeyLength = nKeyLength / 2;
				}
				System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex( "[A-Za-z0-9]" );
				string sStr = asKey[nn].Substring( nKeyLength, 1 );
				while( !re.IsMatch( sStr ) ) {
					nKeyLength--;
					if( nKeyLength < 0 ) nKeyLength = asKey[nn].Length - 1;
					sStr = asKey[nn].Substring( nKeyLength, 1 );
				}
				sOutput = sOutput + sStr;
			}
			// Dots go in from the right every 4 characters. For 12 characters they are inserted at
			// 8 and then at 4, giving "xxxx.xxxx.xxxx".
			nKeyLength = sOutput.Length - 4;
			while( nKeyLength > 0 ) {
				sOutput = sOutput.Insert( nKeyLength, "." );
				nKeyLength = nKeyLength - 4;
			}
			return sOutput;
		}
		private string getCodedTrialExpireDate( DateTime dtDate ) {
			string sOut;
			string sTagCode;
			string sMonatsCode;
			string sJahrCode;
			// Each part becomes a four-digit number by fixed arithmetic. Day 15 gives 6724 - 105 =
			// 6619, and month 3 gives 3 * 4 + 8456 = 8468. Parts are joined as year.day.month.
			sTagCode = ( 6724 - dtDate.Day * 7 ).ToString();
			sMonatsCode = ( dtDate.Month * 4 + 8456 ).ToString();
			sJahrCode = ( 12539 - dtDate.Year * 5 ).ToString();
			sOut = sJahrCode + "." + sTagCode + "." + sMonatsCode;
			return sOut;
		}
		/// <summary>
		/// Inverse of getCodedTrialExpireDate. With dots removed the fixed slices are year, day and
		/// month, each 4 digits, so 6619 decodes back to (6724 - 6619) / 7 = 15. A null or short
		/// input throws, which interpreteLicenseData turns into LicenseDataError.
		/// </summary>
		private DateTime decodeDate( string sCodedInstallationDate ) {
			sCodedInstallationDate = sCodedInstallationDate.Replace( ".", "" );
			string sJahr = sCodedInstallationDate.Substring( 0, 4 );
			string sTag = sCodedInstallationDate.Substring( 4, 4 );
			string sMonate = sCodedInstallationDate.Substring( 8, 4 );
			int nTag = ( 6724 - Convert.ToInt32( sTag ) ) / 7;
			int nMonat = ( Convert.ToInt32( sMonate ) - 8456 ) / 4;
			int nJahr = ( 12539 - Convert.ToInt32( sJahr ) ) / 5;
			return new DateTime( nJahr, nMonat, nTag );
		}
		private void writeRegistryData( TrialStatusEnum eTrialStatus, DateTime dtTrialExpireDate, DateTime dtInstallationDate, bool[] abRegisterSubLicenses ) {
			// When the key did not exist it is created, then reopened writable.
			if( m_oRegistryKey == null ) {
				m_oRegistryKey = Registry.LocalMachine.CreateSubKey( m_sRegKey );
				m_oRegistryKey = Registry.LocalMachine.OpenSubKey( m_sRegKey, true );
			}
			string sDatum = getCodedTrialExpireDate( dtTrialExpireDate );
			string sInstallDate = getCodedTrialExpireDate( dtInstallationDate );
			string sLicencing = reverseString( m_sCodedMacAddress );
			// Every registry value is stored reversed; interpreteLicenseData reverses them back
			// before comparing with the file lines.
			m_oRegistryKey.SetValue( "ID", sLicencing as object );
			string sHardware = reverseString( m_sCodedDriveNumber );
			m_oRegistryKey.SetValue( "BAB", sHardware as object );
			string sHWMemory = reverseString( m_sCodedCPUID );
			m_oRegistryKey.SetValue( "Value", sHWMemory as object );
			string sDat1 = reverseString( sDatum );
			m_oRegistryKey.SetValue( "Data1", sDat1 as object );
			string sDat2 = reverseString( sInstallDate );
			m_oRegistryKey.SetValue( "Data2", sDat2 as object );
			string sStatus = "";
			// Statuses without a code, such as the error states, store an empty status.
			switch( eTrialStatus ) {
				case TrialStatusEnum.Registered:
					sStatus = m_sCodeForRegistered;
					break;
				case TrialStatusEnum.Trial:
					sStatus = m_sCodeForTrialStatus;
					break;
				case TrialStatusEnum.TrialExpried:
					sStatus = m_sCodeForTrailStatusExpired;
					break;
				case TrialStatusEnum.Prolongued:
					sStatus = m_sCodeForProlongued;
					break;
				case TrialStatusEnum.ProlongingExpired:
					sStatus = m_sCodeForProlonguedExpired;
					break;
			}
			sStatus = reverseString( sStatus );
			m_oRegistryKey.SetValue( "HWS", sStatus as object );
			string sSub = getSubLicenceCode( abRegisterSubLicenses );
			sSub = reverseString( sSub );
			if( sSub == null ) sSub = "";
			m_oRegistryKey.SetValue( "DXW", sSub as object );
		}
		/// <summary>
		/// Joins one code per flag with dots, so flags {true, false} give "&lt;registered code
		/// 1&gt;.&lt;not registered code 2&gt;". Null flags give an empty string.
		/// </summary>
		private string getSubLicenceCode( bool[] abRegisterSubLicenses ) {
			if( abRegisterSubLicenses == null ) return "";
			string sSub = "";
			for( int i = 0; i < abRegisterSubLicenses.Length && i < m_clSubLicenses.Count; i++ ) {
				if( sSub.Length > 0 )
					sSub += ".";
				if( abRegisterSubLicenses[i] ) {
					sSub += m_clSubLicenses[i].CodeRegistered;
				} else {
					sSub += m_clSubLicenses[i].CodeNotRegistered;
				}
			}
			return sSub;
		}
		/// <summary>
		/// Line order must match the reads in interpreteLicenseData: MAC, drive, CPU, expiry,
		/// installation date, status, sub-licences. Statuses without a code write no status line.
		/// </summary>
		private void writeLicFile( TrialStatusEnum eTrialStatus, DateTime dtTrialExpireDate, DateTime dtInstallationDate, bool[] abRegisterSubLicenses ) {
			string sDatum = getCodedTrialExpireDate( dtTrialExpireDate );
			string sInstallDate = getCodedTrialExpireDate( dtInstallationDate );
			FileInfo fi = new FileInfo( m_sLicenceFile );
			if( !fi.Directory.Exists ) {
				fi.Directory.Create();
			}
			TextWriter tw = new StreamWriter( m_sLicenceFile );
			tw.WriteLine( m_sCodedMacAddress );
			tw.WriteLine( m_sCodedDriveNumber );
			tw.WriteLine( m_sCodedCPUID );
			tw.WriteLine( sDatum );
			tw.WriteLine( sInstallDate );
			switch( eTrialStatus ) {
				case TrialStatusEnum.Registered:
					tw.WriteLine( m_sCodeForRegistered );
					break;
				case TrialStatusEnum.Trial:
					tw.WriteLine( m_sCodeForTrialStatus );
					break;
				case TrialStatusEnum.TrialExpried:
					tw.WriteLine( m_sCodeForTrailStatusExpired );
					break;
				case TrialStatusEnum.Prolongued:
					tw.WriteLine( m_sCodeForProlongued );
					break;
				case TrialStatusEnum.ProlongingExpired:
					tw.WriteLine( m_sCodeForProlonguedExpired );
					break;
			}
			tw.WriteLine( getSubLicenceCode( abRegisterSubLicenses ) );
			tw.Flush();
			tw.Close();
			tw.Dispose();
		}
		private TrialStatusEnum interpreteLicenseData() {
			bool bFileExists = File.Exists( m_sLicenceFile );
			// Which store is missing decides the result: neither means NoLicenseData, and only one
			// present means a missing-file or missing-key status.
			if( m_oRegistryKey == null && !bFileExists ) {
				return TrialStatusEnum.NoLicenseData;
			} else if( !bFileExists ) {
				return TrialStatusEnum.LicenseFileMissing;
			} else if( m_oRegistryKey == null ) {
				return TrialStatusEnum.LicenseRegKeyMissing;
			}
			string sFileMAC;
			string sFileCPUID;
			string sFileDriveNo;
			string sFileExpireData;
			string sFileTrailStatus;
			string sFileInstallDate;
			string sFileSubLicenses;
			string sRegMAC;
			string sRegCPUID;
			string sRegDriveNo;
			string sRegExpireData;
			string sRegTrailStatus;
			string sRegInstallDate;
			string sRegSubLicenses;
			DateTime dtTrialExpireDate;
			DateTime dtInstallDateFromReg;
			// Any read or decode failure, such as a missing line or an invalid date, ends as
			// LicenseDataError. The registry expiry is decoded only to prove it is valid.
			try {
				TextReader tr = new StreamReader( m_sLicenceFile );
				sFileMAC = tr.ReadLine();
				sFileDriveNo = tr.ReadLine();
				sFileCPUID = tr.ReadLine();
				sFileExpireData = tr.ReadLine();
				dtTrialExpireDate = decodeDate( sFileExpireData );
				sFileInstallDate = tr.ReadLine();
				dtInstallDateFromReg = decodeDate( sFileInstallDate );
				sFileTrailStatus = tr.ReadLine();
				sFileSubLicenses = tr.ReadLine();
				tr.Close();
				tr.Dispose();
				sRegMAC = m_oRegistryKey.GetValue( "ID", "" ) as string;
				sRegDriveNo = m_oRegistryKey.GetValue( "BAB", "" ) as string;
				sRegCPUID = m_oRegistryKey.GetValue( "Value", "" ) as string;
				sRegTrailStatus = m_oRegistryKey.GetValue( "HWS", "" ) as string;
				sRegExpireData = m_oRegistryKey.GetValue( "Data1", "" ) as string;
				sRegInstallDate = m_oRegistryKey.GetValue( "Data2", "" ) as string;
				sRegSubLicenses = m_oRegistryKey.GetValue( "DXW", "" ) as string;
				sRegMAC = reverseString( sRegMAC );
				sRegDriveNo = reverseString( sRegDriveNo );
				sRegCPUID = reverseString( sRegCPUID );
				sRegTrailStatus = reverseString( sRegTrailStatus );
				sRegSubLicenses = reverseString( sRegSubLicenses );
				sRegExpireData = reverseString( sRegExpireData );
				sRegInstallDate = reverseString( sRegInstallDate );
				DateTime dtTestDatum = decodeDate( sRegExpireData );
			} catch( Exception e ) {
				return TrialStatusEnum.LicenseDataError;
			}
			// File and registry must agree on every value, in their stored text form.
			if( ( sFileMAC != sRegMAC ) || ( sFileDriveNo != sRegDriveNo ) ||
				( sFileCPUID != sRegCPUID ) || ( sFileTrailStatus != sRegTrailStatus ) ||
				( sFileSubLicenses != sRegSubLicenses ) ||
				( sFileExpireData != sRegExpireData ) ||
				( sFileInstallDate != sRegInstallDate ) ) {
				return TrialStatusEnum.LicenceDataInkonsistent;
			}
			m_dtFirstInstallationDate = dtInstallDateFromReg;
			if( m_dtFirstInstallationDate > GetToday() ) {
				return TrialStatusEnum.InstallationAfterToday;
			}
			// Only a change of all three hardware values is rejected; one or two differing values
			// are tolerated. In that case the stored codes replace the freshly computed ones, so
			// later writes keep the original values.
			int nDiffCounter = 0;
			if( sFileMAC != m_sCodedMacAddress ) nDiffCounter++;
			if( sFileCPUID != m_sCodedCPUID ) nDiffCounter++;
			if( sFileDriveNo != m_sCodedDriveNumber ) nDiffCounter++;
			if( nDiffCounter > 2 ) {
				return TrialStatusEnum.ComputerDataChanged;
			}
			m_sCodedCPUID = sFileCPUID;
			m_sCodedDriveNumber = sFileDriveNo;
			m_sCodedMacAddress = sFileMAC;
			// Sub-licence flags follow the stored groups position by position. Missing groups
			// leave the remaining flags as they were.
			string[] sTeilKeys = sFileSubLicenses.Split( new char[] { '.' } );
			for( int i = 0; i < m_clSubLicenses.Count; i++ ) {
				if( i >= sTeilKeys.Length )
					break;
				m_clSubLicenses[i].Registered = ( sTeilKeys[i] == m_clSubLicenses[i].CodeRegistered );
			}
			// Registered and ProlongingExpired are returned without looking at the expiry date.
			// The other statuses depend on whether the decoded expiry is before today.
			if( sFileTrailStatus == m_sCodeForRegistered )
				return TrialStatusEnum.Registered;
			if( sFileTrailStatus == m_sCodeForProlonguedExpired )
				return TrialStatusEnum.ProlongingExpired;
			m_dtTrialExpireDate = decodeDate( sFileExpireData );
			if( m_dtTrialExpireDate < GetToday() ) {
				if( sFileTrailStatus == m_sCodeForProlongued ) {
					return TrialStatusEnum.ProlongingExpired;
				} else {
					return TrialStatusEnum.TrialExpried;
				}
			} else {
				if( sFileTrailStatus == m_sCodeForProlongued )
					return TrialStatusEnum.Prolongued;
			}
			return TrialStatusEnum.Trial;
		}
		/// <summary>
		/// Null passes through as null.
		/// </summary>
		private string reverseString( string s ) {
			if( s == null ) return null;
			char[] charArray = s.ToCharArray();
			Array.Reverse( charArray );
			return new string( charArray );
		}
		/// <summary>
		/// True when the list is empty.
		/// </summary>
		public bool AllSublisensesRegistered {
			get {
				bool bReg = true;
				for( int i = 0; i < m_clSubLicenses.Count; i++ ) {
					if( !m_clSubLicenses[i].Registered ) {
						bReg = false;
						break;
					}
				}
				return bReg;
			}
		}
		public SprachEnum Sprache {
			get { return m_eSprache; }
			// Renaming reuses the current list, so the codes and Registered flags stay as they
			// are.
			set {
				m_eSprache = value;
				m_clSubLicenses = makeLicenseTexts( m_clSubLicenses, m_eSoftwareEnum, m_eSprache );
			}
		}
		#endregion
	}
}
