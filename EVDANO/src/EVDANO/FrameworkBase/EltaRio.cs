/*
 * Sets up per-application context: culture, resources from the main assembly, an error logger, and
 * an OleDb connection, plus user and CSV settings that other code reads back through properties.
 * Initialize, called from the second constructor or directly after the empty one, must run before
 * the resource members are used, since they depend on the assembly fields it fills. The database
 * connection follows its own order: SetConnectionString, then DBConnectioCreate, then
 * DBConnectionOpen, and finally DBConnectionClose.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Reflection;
using VelreTro.FrameworkBase;
using System.Data.OleDb;
using System.Drawing;
using System.Configuration;

namespace EVDANO.FrameworkBase
{
	#region class EltaRio
	public class EltaRio
	{
		private string m_oMainAssemblyName;
		private CultureInfo m_oCulture;
		private ResourceManager m_oResMgr;
		private ErrorLogger m_oErrorLogger;
		private Assembly m_oMainAssembly;
		private string m_sApplicationRegistryPath;
		private int m_nUserID;
		private IBenutzer m_oBenutzer;
		private string m_sConnString="";
		private OleDbConnection m_oDBConnection=null;
		/// <summary>
		/// Both CSV settings start as a comma.
		/// </summary>
		private string m_sCSVSeparator=",";
		private string m_sCSVDecimalPoint=",";
		private string m_sComputerName;
		private bool m_bDebug;

		#region Initialize
		public EltaRio()
		{
		}
		public EltaRio(object oMainClass, string sApplicationRegistryPath)
		{
			Initialize(oMainClass, sApplicationRegistryPath);
		}
		public string ApplicationRegistryPath
		{
			get
			{
				return m_sApplicationRegistryPath;
			}
			set
			{
				m_sApplicationRegistryPath = value;
			}
		}
		public string ComputerName
		{
			get
			{
				return m_sComputerName;
			}
		}
		/// <summary>
		/// Virtual, so a derived class can extend setup; an override that skips this base call
		/// leaves the resource manager, culture and main assembly unset.
		/// </summary>
		public virtual void Initialize(object oMainClass, string sApplicationRegistryPath)
		{
	    m_sComputerName = System.Environment.MachineName;

			string sCulture = ConfigurationManager.AppSettings["Culture"];
			// With no "Culture" entry in the app settings, German (de-DE) is used.
			if(sCulture==null)	sCulture="de-DE";
	    CultureInfo oCultureInfo = new CultureInfo(sCulture);
    
			// The culture is applied to the application and to both the formatting and UI culture
			// of the calling thread; other threads keep their own.
			Application.CurrentCulture = oCultureInfo;
			Thread.CurrentThread.CurrentCulture = oCultureInfo;
			Thread.CurrentThread.CurrentUICulture = oCultureInfo;

			// Resource laden
			Type tyMain = oMainClass.GetType();
			Assembly oMainAssembly = tyMain.Assembly;
			// An assembly full name has the form "Name, Version=..., Culture=...,
			// PublicKeyToken=...", so the text before the first comma is the simple name, which
			// prefixes the resource base name here and the manifest resource names later.
			m_oMainAssemblyName = oMainAssembly.FullName.Substring(0, oMainAssembly.FullName.IndexOf(","));
			m_oResMgr = new ResourceManager(m_oMainAssemblyName + ".Resource", oMainAssembly);
		
			// Culture
			m_oCulture = oCultureInfo;

			// Main-Assembly
			m_oMainAssembly = oMainAssembly;

      FileInfo aFile = new FileInfo(m_oMainAssembly.Location);

			// setting the ErrorLogger	
			if (sApplicationRegistryPath != null)
			{
				m_oErrorLogger = new ErrorLogger(sApplicationRegistryPath, aFile.Name,"");
			}		
			ApplicationRegistryPath = sApplicationRegistryPath;
		}
		#endregion

		#region Connection String
		public void SetConnectionString(string sConnectionString)
		{
			m_sConnString=sConnectionString;
		}
		public OleDbConnection DBConnection
		{
			get
			{
				return m_oDBConnection;
			}
		}
		public void DBConnectionClose()
		{
			if(m_oDBConnection!=null)
			{
				m_oDBConnection.Close();
			}
		}
		/// <summary>
		/// Each call makes a new, still closed connection from the stored string; DBConnectionOpen
		/// must follow before use.
		/// </summary>
		public void DBConnectioCreate()
		{
			if(m_sConnString!=null)
			{
				m_oDBConnection=new OleDbConnection(m_sConnString);
			}
		}
		/// <summary>
		/// Does nothing if DBConnectioCreate has not run yet.
		/// </summary>
		public void DBConnectionOpen()
		{
			if(m_oDBConnection!=null)
			{
				m_oDBConnection.Open();
			}
		}
		#endregion

		#region Ressourcen
		public Image GetImageFromRessource(string sIconName)
		{
			Stream oStream;

			// The name is resolved as "<assembly simple name>.<sIconName>"; if no resource has
			// that name, the stream is null and Image.FromStream throws.
			oStream = m_oMainAssembly.GetManifestResourceStream(m_oMainAssemblyName + "." + sIconName);
			return Image.FromStream(oStream);
		}
		#endregion

		#region Properties
		public CultureInfo Culture
		{
			get
			{
				return m_oCulture;
			}
		}
		public string ConnectionString
		{
			get
			{
				return m_sConnString;
			}
		}
		public ResourceManager ResourceManager
		{
			get
			{
				return m_oResMgr;
			}
		}
		public ErrorLogger ErrorLogger
		{
			get
			{
				return (m_oErrorLogger);
			}
			set
			{
				m_oErrorLogger = value;
			}
		}
		public bool Debug
		{
			get
			{
				return m_bDebug;
			}
			set
			{
				m_bDebug=value;
			}
		}

		public int UserID
		{
			get
			{
				return m_nUserID;
			}
			set
			{
				m_nUserID=value;
			}
		}
		public IBenutzer Benutzer
		{
			get
			{
				return m_oBenutzer;
			}
			set
			{
				m_oBenutzer=value;
			}
		}
		public string CSVSeparator
		{
			get
			{
				return m_sCSVSeparator;
			}
			set
			{
				m_sCSVSeparator=value;
			}
		}
		public string CSVDecimalPoint
		{
			get
			{
				return m_sCSVDecimalPoint;
			}
			set
			{
				m_sCSVDecimalPoint=value;
			}
		}
		#endregion

	}
	#endregion

}
