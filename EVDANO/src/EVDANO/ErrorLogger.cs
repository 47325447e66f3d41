/*
 * Records errors and user actions for a Windows Forms application. A constructor fixes the log
 * path and size limits and makes sure the log file exists with an initial marker line. It takes
 * these values either from the current user's registry key, writing defaults where they are
 * missing, or from its arguments. LogError sends one exception to any mix of log file, status bar
 * panel, trace and message box, chosen by the OUTPUT_IN_* bit flags. Each file entry also lists
 * the recent actions that LogAction and LogTrace keep in a bounded in-memory list. After each file
 * write, cutLogFile trims the file once it passes the maximum size, keeping the newest entries
 * within about the minimum size.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using EVDANO;
using System.Collections.Generic;

namespace EVDANO
{
	/// <summary>
	/// Abstraction der Logfile-Anbindung und Ausgabesteuerung
	/// Loggt Fehlermeldungen in ein bestimmtes Logfile. Das Logfile
	/// kann min- und maxgrößen haben. Wenn das Logfile größer als
	/// max groß wird, dann wird es auf die letzten Einträge im Umfang der min-Größe eingekürzt.
	/// </summary>
	public class ErrorLogger
	{
		#region Konstruktor und interne Funktionen

		/// <summary>
		/// Reads its settings from the Logging subkey of the given path under HKEY_CURRENT_USER.
		/// The default log path is a fixed folder under the common application data folder plus the
		/// application name, with the file named after the application and ending in .log. That
		/// folder is created before the registry is touched.
		/// </summary>
		public ErrorLogger(string sApplicationRegistryPath,string sApplicationName, string sVersionInfo)
		{
			sApplicationRegistryPath = sApplicationRegistryPath + @"\Logging";
			
			m_sLogFileName = Environment.GetFolderPath
				(Environment.SpecialFolder.CommonApplicationData) + @"\Torvibex\" + sApplicationName ;
            if (!Directory.Exists(m_sLogFileName))
                Directory.CreateDirectory(m_sLogFileName);
            m_sLogFileName = m_sLogFileName + @"\" + sApplicationName + ".log";

			VersionsInfo = sVersionInfo;

			try
			{
				// Opened writable, because getRegValue and the size properties write values back
				// through this key.
				m_oRegKey = Registry.CurrentUser.OpenSubKey(sApplicationRegistryPath,true);
				if (m_oRegKey == null)
				{
					// A freshly created key stores the defaults.
					m_oRegKey = Registry.CurrentUser.CreateSubKey(sApplicationRegistryPath);
					m_oRegKey.SetValue("LogFileName",this.m_sLogFileName);
					m_oRegKey.SetValue("LogFileMinSize",m_iMinSize);
					m_oRegKey.SetValue("LogFileMaxSize",m_iMaxSize);
					m_oRegKey.SetValue("LogFileStartOfEntry",m_sStartOfEntry);
				}
				else
				{
					// For an existing key, each missing value is filled from the current field and
					// written back by getRegValue, so the stored file name can point somewhere
					// other than the default path.
					m_sLogFileName =
						Convert.ToString(getRegValue(m_oRegKey,"LogFileName",m_sLogFileName));
					// Sizes are stored in KB as they are; cutLogFile multiplies by 1000.
					m_iMinSize = Convert.ToInt32(getRegValue(m_oRegKey,
						"LogFileMinSize",m_iMinSize));
					m_iMaxSize = Convert.ToInt32(getRegValue(m_oRegKey,
						"LogFileMaxSize",m_iMaxSize));
					m_sStartOfEntry =
						Convert.ToString(getRegValue(m_oRegKey,"LogFileStartOfEntry",m_sStartOfEntry));
                    m_sLogFileName = Convert.ToString(getRegValue(m_oRegKey, "LogFileName", m_sLogFileName));
				}
				m_oFileInfo = new FileInfo(m_sLogFileName);
		
				// A missing file gets a single line "#", which matches the default entry marker,
				// so cutLogFile finds at least one entry start.
				if (!m_oFileInfo.Exists)
				{
					DirectoryInfo oDirInfo = new DirectoryInfo(m_oFileInfo.DirectoryName);
					
					if (!oDirInfo.Exists)
					{
						oDirInfo.Create();
					}

					StreamWriter sw = m_oFileInfo.CreateText();
					sw.WriteLine("#");
					sw.Close();
					// Recreated because the earlier FileInfo was created before the file existed.
					m_oFileInfo = new FileInfo(m_sLogFileName);
                }
               
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Uses the given values directly and never touches the registry, so m_oRegKey stays null
		/// and the size setters only change the fields. Sizes are in KB as with the registry: 4 and
		/// 2 trim a file of 4000 bytes or more to about its last 2000.
		/// </summary>
		public ErrorLogger(string sLogFileName,int iMinSize,int iMaxSize,string sStartOfEntry, string sVersionInfo)
		{
			m_sLogFileName = sLogFileName;
			m_iMinSize =iMinSize;
			m_iMaxSize = iMaxSize;
			m_sStartOfEntry = sStartOfEntry;
			VersionsInfo = sVersionInfo;
			m_oFileInfo = new FileInfo(m_sLogFileName);

		    if (!Directory.Exists(m_oFileInfo.DirectoryName))
                Directory.CreateDirectory(m_oFileInfo.DirectoryName);
            
			if (!m_oFileInfo.Exists)
			{
				StreamWriter sw = m_oFileInfo.CreateText();
				sw.WriteLine("#");
				sw.Close();
				m_oFileInfo = new FileInfo(m_sLogFileName);
			}
		}

		#endregion

		#region Ausage-Funktion

		private string m_sVersionsInfo;
		public string VersionsInfo
		{
		    get { return m_sVersionsInfo; }
		    set { m_sVersionsInfo = value; }
		}

		/// <summary>
		/// Returns Abort for a null exception, the button pressed when a message box is shown, and
		/// OK otherwise. nOutputWhere is a sum of OUTPUT_IN_* flags: 5 writes the file and then
		/// shows the box, and 0 does nothing and returns OK. sSpecialMessage goes to the file and
		/// trace, sSpecialMessageLocalized to the status bar and box.
		/// </summary>
		public DialogResult LogError(Exception ex,string sSpecialMessage,string sSpecialMessageLocalized,
			int nOutputWhere, ErrorType eErrorType,MessageBoxButtons eMessageBoxButtons,StatusBarPanel oStatusBarPanel)
		{

		    if (ex == null)
		    {
		        return DialogResult.Abort;
		    }

		    
			DialogResult eDialogResult = DialogResult.OK;
			
			// Erst ins Logfile
			if ((nOutputWhere & OUTPUT_IN_LOGFILE) > 0)
			{
				StreamWriter sw = m_oFileInfo.AppendText();
				// The entry starts with the marker so cutLogFile can find entry boundaries; the
				// timestamp uses the current culture's format.
				sw.WriteLine(this.m_sStartOfEntry + " " + DateTime.Now);
                if (VersionsInfo != null && VersionsInfo != "")
                {
                    sw.WriteLine(VersionsInfo);  
                }
                  
				
				sw.WriteLine(ex.Message);
				if (sSpecialMessage!= null  && sSpecialMessage!= "")
				{
					sw.WriteLine("eigene Meldung: " + sSpecialMessage);
				}
				sw.WriteLine(ex.StackTrace);
				if (ex.InnerException != null)
				{
					sw.WriteLine("Innere Ausnahme: " + ex.InnerException.Message);
					sw.WriteLine(Environment.NewLine);
					sw.WriteLine(ex.InnerException.StackTrace);
				}
				sw.WriteLine("Actions:");
				// Actions are written oldest first through Action.ToString; the list is not
				// cleared after logging.
				foreach (var oAction in this.m_clActions)
				{
				    sw.WriteLine(oAction);
				}
                sw.WriteLine(Environment.NewLine);
		        sw.Close();
				// FileInfo keeps the length of its first query, so it is refreshed to see the entry.
				m_oFileInfo.Refresh();
				if (m_oFileInfo.Exists)
				{
					// cutLogFile replaces m_oFileInfo with a FileInfo for the rewritten file.
					cutLogFile();
				}
			}

			
			// In die Statuszeile, wenn es im User-Interface abwegs geht
			if ((nOutputWhere & OUTPUT_IN_STATUSBAR) > 0 && oStatusBarPanel != null)
			{
				string sStatusmessage = "!!! " + ex.Message;
				if (sSpecialMessageLocalized!= null  && sSpecialMessageLocalized!= "")
				{
					sStatusmessage = sStatusmessage + "eigene Meldung: " + sSpecialMessageLocalized;
				}
				
				oStatusBarPanel.Text = sStatusmessage;
			}

			// In den Trace, wenn es nur für Entwickler interessant ist.
			// Der Exceptiontext wird als Stacktrace oben angehängt.
			if ((nOutputWhere & OUTPUT_IN_TRACE) > 0)
			{
				if (sSpecialMessage!= null  && sSpecialMessage!= "")
				{
					Trace.WriteLine("eigene Meldung: " + sSpecialMessage );
				}
				
				Trace.WriteLine(ex.Message + Environment.NewLine + ex.StackTrace);
				if (ex.InnerException != null)
				{
					Trace.WriteLine("Innere Ausnahme: " + ex.InnerException.Message);
					Trace.WriteLine(Environment.NewLine);
					Trace.WriteLine(ex.InnerException.StackTrace);
				}
				
			}

			// In die Messagebox, wenn es interessant ist.

			if ((nOutputWhere & OUTPUT_IN_MESSAGEBOX) > 0)
			{
				// Fatal shows Stop, Error shows Error, and every other ErrorType keeps the
				// Asterisk icon.
				MessageBoxIcon eMsgBoxIcon = MessageBoxIcon.Asterisk;
				switch (eErrorType)
				{
					case ErrorType.Fatal:
						eMsgBoxIcon = MessageBoxIcon.Stop;
						break;
					case ErrorType.Error :
						eMsgBoxIcon = MessageBoxIcon.Error;
						break;
					default :
						break;
				}

				string sMessageBoxMessage = "";

				sMessageBoxMessage = sMessageBoxMessage + "Interner Fehler: " + ex.Message + Environment.NewLine;

				if (sSpecialMessageLocalized!= null  && sSpecialMessageLocalized!= "")
				{
					sMessageBoxMessage = sMessageBoxMessage + sSpecialMessageLocalized + Environment.NewLine;
				}
				
				sMessageBoxMessage = sMessageBoxMessage + Environment.NewLine;;

				// Exceptions that were never thrown, such as the one built by the string overload,
				// have a null StackTrace, so this block is skipped for them.
				if (ex.StackTrace != null)
				{
					sMessageBoxMessage = sMessageBoxMessage +
						Environment.NewLine + "Zusatzinformation Aufrufreihenfolge: " + Environment.NewLine + ex.StackTrace + Environment.NewLine;
				}
			
				if (ex.InnerException != null)
				{
					sMessageBoxMessage = sMessageBoxMessage + Environment.NewLine + "Zusatzinformation Innere Ausnahme:" + Environment.NewLine ;
					
					sMessageBoxMessage = sMessageBoxMessage +  ex.InnerException.Message;
					sMessageBoxMessage = sMessageBoxMessage +  Environment.NewLine ;
					sMessageBoxMessage = sMessageBoxMessage +  ex.InnerException.StackTrace;
					sMessageBoxMessage = sMessageBoxMessage +  Environment.NewLine ;
				}
                if (VersionsInfo != null && VersionsInfo != "")
                {
                    
                sMessageBoxMessage = sMessageBoxMessage + Environment.NewLine +
                    "Zusatzinformationen zu den Versionen: " + Environment.NewLine + VersionsInfo + Environment.NewLine;
                }
				// FullName names the current log path, which after a trim is the rewritten file
				// under the same name.
				sMessageBoxMessage = sMessageBoxMessage + Environment.NewLine +
					"Bitte schicken Sie uns eine Erkärung, wie es zu diesem Fehler gekommen ist sowie " + 
					Environment.NewLine +
					"den Fehlerlogfile " + m_oFileInfo.FullName;
			
				eDialogResult = MessageBox.Show(
					sMessageBoxMessage,
					"Fehler",
					eMessageBoxButtons,
					eMsgBoxIcon);
			}

			return eDialogResult;
		}

		/// <summary>
		/// Wraps the messages in a new Exception with an empty message, so the output carries only
		/// the special messages. A null localized message skips all output and returns OK, while a
		/// null sSpecialMessage is allowed.
		/// </summary>
		public DialogResult LogError(string sSpecialMessage,string sSpecialMessageLocalized,
			int nOutputWhere, ErrorType eErrorType,MessageBoxButtons eMessageBoxButtons,StatusBarPanel oStatusBarPanel)
		{
			if (sSpecialMessageLocalized == null)
			{
				return DialogResult.OK;
			}
			return LogError(new Exception(""),sSpecialMessage,sSpecialMessageLocalized,
				nOutputWhere,eErrorType,eMessageBoxButtons,oStatusBarPanel);
		}

		public void LogAction(string sActionText)
		{
			logEvent( sActionText, Action.ActionArtEnum.Klick);
		}

        /// <summary>
        /// Indents the text by five spaces in both the trace and the action list; LogTraceIf
        /// records its text without that indent.
        /// </summary>
        public void LogTrace(string sTraceText)
        {
            logEvent($"     {sTraceText}", Action.ActionArtEnum.Trace);
        }

        public void LogTraceIf(bool bLog, string sTraceText)
        {
            if (bLog)
                logEvent(sTraceText, Action.ActionArtEnum.Trace);
        }


        /// <summary>
        /// Writes the text to the trace at once and adds it, timestamped, to m_clActions. It then
        /// drops the oldest items until the count fits ActionListLength. With length 50, the 51st
        /// event removes the first; the loop also shrinks the list after the length was lowered.
        /// </summary>
        private void logEvent(string sEventText, Action.ActionArtEnum eActionArt)
        {
            // One line per event.
            Trace.WriteLine(sEventText);
            Action a = new Action();

            a.DateTime = DateTime.Now;
            a.ActionInfo = sEventText;
            a.ActionArt = eActionArt;

            m_clActions.Add(a);

            while (m_clActions.Count > m_nActionListLength)
            {
                m_clActions.RemoveAt(0);
            }
        }

        /// <summary>
        /// Runs only when a maximum is set, since 0 disables trimming, and the file has reached
        /// MaxSize*1000 bytes. It seeks to MinSize*1000 bytes before the end and skips to the first
        /// line that starts with the marker. From there it copies to a new file, deletes the log
        /// and moves the copy into its place. With 4 and 2 KB, a 4100-byte file is read from byte
        /// 2100, so at most 2000 bytes survive.
        /// </summary>
        private void cutLogFile()
		{
			if (m_iMaxSize == 0 || m_oFileInfo.Length < m_iMaxSize*1000)
			{
				return;
			}

			/// Einmal Navigieren
			StreamReader sr = m_oFileInfo.OpenText();
			// Nothing has been read yet, so seeking the base stream needs no buffer discard here.
			// The first line read may be the tail of a cut line and is passed over unless it
			// starts with the marker.
			sr.BaseStream.Seek(Convert.ToInt64(m_oFileInfo.Length-(m_iMinSize*1000)),SeekOrigin.Begin);
			long lPos = sr.BaseStream.Position;
			string sLine = null;

			/// hier ist er an der Stelle, die Groß genug
			while( (sLine = sr.ReadLine())!=null)
			{
				if (sLine.StartsWith(this.m_sStartOfEntry))
				{
					break;
				}
			}

			// When no entry starts in that part, the last entry is kept whole: the entry starts
			// are counted, and the file is read again up to the last one.
			if (sLine == null)
			{
				int nEntries = 0;
				sr.BaseStream.Seek(0, SeekOrigin.Begin);
				sr.DiscardBufferedData();
				while ((sLine = sr.ReadLine()) != null)
					if (sLine.StartsWith(this.m_sStartOfEntry))
						nEntries++;
				sr.BaseStream.Seek(0, SeekOrigin.Begin);
				sr.DiscardBufferedData();
				// After counting, say, 3 entry starts, the loop stops on the third, so sLine holds
				// the last entry's first line. With no entry start at all, sLine stays null and
				// the copy is empty.
				while (nEntries > 0 && (sLine = sr.ReadLine()) != null)
					if (sLine.StartsWith(this.m_sStartOfEntry))
						nEntries--;
			}

			// Drops the last four characters and adds "1" before the extension, so App.log becomes
			// App1.log. While that name exists, more "1"s are appended: App1.log1, then
			// App1.log11.
			string sAppendName = m_oFileInfo.FullName.Substring(0,m_oFileInfo.FullName.Length-4) +
				"1" + m_oFileInfo.Extension;
			
			FileInfo oTempFileInfo = new FileInfo(sAppendName);

			while (oTempFileInfo.Exists)
			{
				oTempFileInfo = new FileInfo(oTempFileInfo.FullName + "1");
			}

			StreamWriter sw = oTempFileInfo.AppendText();

            // sLine already holds the first kept line, so it is written before reading on.
            while (sLine != null)
			{
				sw.WriteLine(sLine);
				sLine = sr.ReadLine();
			}
			sw.Close();
			sr.Close();

			// The log is deleted first because FileInfo.MoveTo does not overwrite an existing
			// target.
			m_oFileInfo.Delete();
			string sNewName = m_oFileInfo.FullName;
			m_oFileInfo = null;
			System.Threading.Thread.Sleep(200);
			// Mono's MoveTo goes by the state cached before the file was written.
			oTempFileInfo.Refresh();
			oTempFileInfo.MoveTo(sNewName); 
			m_oFileInfo = new FileInfo(sNewName);
		}

		/// <summary>
		/// Returns null when there is no key. Otherwise it returns the stored value, or stores and
		/// returns the default when the name is absent, so later reads find it in the registry.
		/// </summary>
		public object getRegValue(RegistryKey oRegKey,string sValName, object sDefaultValue)
		{
			if (oRegKey == null)
			{
				return null;}
			
			object oVal = oRegKey.GetValue(sValName);
			
			if (oVal == null)
			{
				oRegKey.SetValue(sValName,sDefaultValue);
				return sDefaultValue;
			}

			return oVal;
		}


		#endregion

		#region Feldvariablen

		private string m_sLogFileName;
		/// <summary>
		/// Sizes are in KB; cutLogFile counts 1 KB as 1000 bytes.
		/// </summary>
		private int m_iMaxSize = 4;
		private int m_iMinSize = 2;
		/// <summary>
		/// Marks the first line of every entry; LogError writes it and cutLogFile looks for it with
		/// StartsWith.
		/// </summary>
		private string m_sStartOfEntry = "#";
		/// <summary>
		/// Upper bound for m_clActions, kept by logEvent.
		/// </summary>
		private int m_nActionListLength = 50;
		private FileInfo m_oFileInfo;
		private RegistryKey m_oRegKey;

        
        #endregion

		#region Properties

		public string LogFileName
		{
			get
			{
				return m_sLogFileName;
			}
		}

		public int MaxLogFileSizeInKB
		{
			get
			{
				return m_iMaxSize;
			}
			set
			{
				m_iMaxSize = value;
				if (m_oRegKey != null)
				{
					// The value is written as given, in KB, as the registry is read.
					m_oRegKey.SetValue("LogFileMaxSize",value);
				}
			}
		}

		/// <summary>
		/// Like MaxLogFileSizeInKB, also stores the value in the registry when the logger was built
		/// from it.
		/// </summary>
		public int MinLogFileSizeInKB
		{
			get
			{
				return m_iMinSize;
			}
			set
			{
				m_iMinSize = value;
				if (m_oRegKey != null)
				{
					m_oRegKey.SetValue("LogFileMinSize",value);
				}
			}
		}

        /// <summary>
        /// Returns the live list, not a copy, so callers see and can change what LogError writes.
        /// </summary>
        public List<Action> ActionList
        {
            get { return m_clActions; }
        }

		/// <summary>
		/// One recorded user action or trace text with the time it was logged.
		/// </summary>
		public class Action
		{
			public string ActionInfo;
			public DateTime DateTime;
			public ActionArtEnum ActionArt;

			public enum ActionArtEnum
			{
				Klick,Trace
			}

			public override string ToString()
			{
				// Milliseconds are padded to three digits, so 7 ms gives ".007"; the date and time
				// parts follow the current culture.
				return DateTime.ToShortDateString() + ":" + DateTime.ToLongTimeString() + "." + $"{DateTime.Millisecond:D3}" + "  " + ActionInfo;
			}
		}
        /// <summary>
        /// A new value takes effect at the next logEvent, which trims the list down to it.
        /// </summary>
        public int ActionListLength
        {
            get { return m_nActionListLength; }
            set { m_nActionListLength = value; }
        }

        private readonly List<Action> m_clActions = new List<Action>();
        #endregion

		#region Konstanten

		/// <summary>
		/// Bit flags for nOutputWhere in LogError; they combine, so 15 selects all four outputs.
		/// </summary>
		public const  int OUTPUT_IN_LOGFILE = 1;
		public const  int OUTPUT_IN_STATUSBAR = 2;
		public const  int OUTPUT_IN_MESSAGEBOX = 4;
		public const  int OUTPUT_IN_TRACE = 8;

		#endregion


    }
}
