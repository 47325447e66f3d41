using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Collections;
using System.Text;

namespace EVDANO.FrameworkBase
{
	/// <summary>
	/// Summary description for DataLayerBase.
	/// </summary>
    public abstract class DataLayerBase
    {
        #region Constructor

        public DataLayerBase(EltaRio oSession)
        {
            // initialize() must run before initializeArrays(), which walks Table.Columns, so an
            // override that fills Table has to do it here. Being a virtual call from the base
            // constructor, it runs before the derived constructor body and before m_oSession is
            // set, so it must not use EltaRio.
            initialize();

            //Arrays korrekt initialisieren
            initializeArrays();

            // EltaRio stays null until this line; nothing called above may rely on it.
            m_oSession = oSession;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Diese Methode erzeugt eine neue Instanz von diesem Typ
        /// </summary>
        /// <returns></returns>
        public DataLayerBase Clone()
        {
            // Derived types must override CreateInstance; the base version returns null, which
            // makes Clone fail. Hashtable.Clone copies only the table, so reference values such as
            // FenriNo objects are shared by both instances.
            DataLayerBase oNew = this.CreateInstance(this.EltaRio);
            oNew.m_cOriginalValues = this.m_cOriginalValues.Clone() as System.Collections.Hashtable;
            oNew.m_cValues = this.m_cValues.Clone() as System.Collections.Hashtable;
            return oNew;
        }
        /// <summary>
        /// Diese Methode setzt die Werte in den m_cOriginalValues drin auf den derzeit gültigen Status
        /// </summary>
        public void ResetCachedValues()
        {
            // Only the Hashtable is copied, not its values. Afterwards Changed is empty until a
            // value is edited again.
            m_cOriginalValues = m_cValues.Clone() as System.Collections.Hashtable;
        }
        #endregion

        #region protected methods
        protected virtual void initialize()
        {

        }
        /// <summary>
        /// Sets every column of m_cOriginalValues to its type's no-value default and makes
        /// m_cValues an equal copy, so a fresh object reports no changes. Column types other than
        /// the five handled ones throw.
        /// </summary>
        protected void initializeArrays()
        {
            //Arrays korrekt initialisieren

            foreach (DataColumn oCol in this.Table.Columns)
            {
                //Eckdaten des Spaltentyp anzeigen
                switch (oCol.Type)
                {
                    case OleDbType.Boolean:
                        m_cOriginalValues[oCol.Name] = new FenriNo();
                        break;
                    case OleDbType.Date:
                        m_cOriginalValues[oCol.Name] = DateTime.MinValue;
                        break;
                    case OleDbType.Numeric:
                        m_cOriginalValues[oCol.Name] = DataLayerBase.NoValueInt;
                        break;
                    case OleDbType.Char:
                        m_cOriginalValues[oCol.Name] = DataLayerBase.NoValueString;
                        break;
					case OleDbType.Double:
						m_cOriginalValues[oCol.Name] = DataLayerBase.NoValueDouble;
						break;
                    default:
						throw new Exception("Dieser Wertetyp (" + oCol.Type + ")ist in DataLayerBase, initializeArrays() noch nicht definiert!");
                }
            }
            // A separate copy, so edits to Values leave the originals in place for Changed to
            // compare against.
            m_cValues = m_cOriginalValues.Clone() as System.Collections.Hashtable;
        }
        
        /// <summary>
        /// Overrides return a new instance of the derived type; Clone and both GetCollection
        /// overloads depend on it.
        /// </summary>
        protected virtual DataLayerBase CreateInstance(EltaRio oSession)
        {
            return null;
        }

        /// <summary>
        /// Overrides return the collection that GetCollection fills. With the base null, Add throws
        /// and GetCollection returns null.
        /// </summary>
        protected virtual CollectionBase CreateCollection()
        {
            return null;
        }


        /// <summary>
        /// Diese Methode liefert einen ungültigen Wert um in DB einen leere Spalten eintragen zu können
        /// </summary>
        /// <param name="oEntry"></param>
        /// <returns></returns>
        private object getInvalidValue(DictionaryEntry oEntry)
        {
            object oValue = null;

			//Spaltentypen auslesen (um feststellen "was" genau in der Tabelle steht)
			DataColumn oColumn = Table.Columns[(string)oEntry.Key];
			switch (oColumn.Type)
			{
				case OleDbType.Date:
					oValue = DateTime.MinValue;
					break;
				case OleDbType.Double:
				case OleDbType.Numeric:
					oValue = NoValueDouble;
					break;
				case OleDbType.Char:
					oValue = string.Empty;
					break;
				case OleDbType.Boolean:
					//an einer BIT Spalte kann man nicht DBNull.Value schreiben!!!
					FenriNo oBool = oEntry.Value as FenriNo;					
					if ((oBool != null && !oBool.Valid) || oEntry.Value == DBNull.Value)
					{
						oValue = DBNull.Value;
					}
					break;
				default:
					throw new Exception("Dieser Wertetyp (" + oColumn.Type + ")ist in DataLayerBase, getIfValid() noch nicht definiert!");
			}
			return oValue;
        }
        /// <summary>
        /// Diese Methode liefert was false wenn der Wert nicht gültig ist, sonst ganz normal true
        /// </summary>
        /// <param name="oEntry"></param>
        /// <returns></returns>
        private bool getIfValid(DictionaryEntry oEntry)
        {
            // A value counts as invalid when it equals its column type's no-value sentinel
            // (NoValueInt, NoValueDouble, NoValueString, DateTime.MinValue) or is a FenriNo whose
            // Valid is false. Invalid values add no search condition and are written as DBNull by
            // Save. The casts follow the column type, so each value must hold the matching CLR
            // type: int for Numeric, double for Double, string for Char, DateTime for Date.
            bool bValid = true;

            //Spaltentypen auslesen (um feststellen "was" genau in der Tabelle steht)
            DataColumn oColumn = this.Table.Columns[(string)oEntry.Key];
			switch (oColumn.Type)
			{
				case OleDbType.Date:
					if ((DateTime)oEntry.Value == DateTime.MinValue || oEntry.Value == DBNull.Value)
					{
						bValid = false;
					}
					break;
				case OleDbType.Double:
					if ((double)oEntry.Value == DataLayerBase.NoValueDouble || oEntry.Value == DBNull.Value)
					{
						bValid = false;
					}
					break;
				case OleDbType.Numeric:
					// Numeric values are compared as int.
					if ((int)oEntry.Value == DataLayerBase.NoValueInt || oEntry.Value == DBNull.Value)
					{
						bValid = false;
					}
					break;
				case OleDbType.Char:
					if ((string)oEntry.Value == string.Empty || oEntry.Value == DBNull.Value)
					{
						bValid = false;
					}
					break;
				case OleDbType.Boolean:
					//an einer BIT Spalte kann man nicht DBNull.Value schreiben!!!
					FenriNo oBool = oEntry.Value as FenriNo;
					if ((oBool != null && !oBool.Valid) || oEntry.Value == DBNull.Value)
					{
						bValid = false;
					}
					break;
				default:
					throw new Exception("Dieser Wertetyp (" + oColumn.Type + ")ist in DataLayerBase, getIfValid() noch nicht definiert!");
			}
			return bValid;
        }
        /// <summary>
        /// Maps a parameter value to an OleDbType by its CLR type name: Int32 gives Numeric,
        /// DateTime gives Date. Unmatched types throw, and a null value throws at GetType(), so
        /// values for sWhere placeholders must be non-null.
        /// </summary>
        private OleDbType getOLEDbType(object oValue)
        {
            OleDbType oType = OleDbType.Char;
            switch(oValue.GetType().Name)
            {
                case "Boolean":
                    oType = System.Data.OleDb.OleDbType.Boolean;
                    break;
                case "String":
                    oType = System.Data.OleDb.OleDbType.Char;
                    break;
                case "Double":
                    oType = System.Data.OleDb.OleDbType.Double;
                    break;
                case "Integer":
                    oType = System.Data.OleDb.OleDbType.Numeric;
                    break;
                case "Long":
                case "Int64":
                    oType = System.Data.OleDb.OleDbType.Numeric;
                    break;
                case "Char":
                    oType = System.Data.OleDb.OleDbType.Char;
                    break;
                case "DateTime":
                    oType = System.Data.OleDb.OleDbType.Date;
                    break;
                case "Decimal":
                    oType = System.Data.OleDb.OleDbType.Decimal;
                    break;
                case "Int32":
                    oType = System.Data.OleDb.OleDbType.Numeric;
                    break;
                default:
                    throw new Exception("Dieser Wertetyp (" + oValue.GetType().Name + ")ist in DataLayerBase, getOLEDbType() noch nicht definiert!");
            }

            return oType;

        }

        /// <summary>
        /// Builds "select * from &lt;table&gt;", then one condition per valid entry in Values, then
        /// sWhere, then ORDER BY. sOrderBy and sWhere go into the text as given; only the values
        /// become parameters.
        /// </summary>
        private OleDbCommand getCommandSelect(string sOrderBy, bool bLike, string sWhere, params object[] values)
        {
            StringBuilder oBuild = new StringBuilder("select * from ");
            oBuild.Append(this.Table.Name);

            OleDbCommand oCmd = new OleDbCommand();
            oCmd.Connection = GetConnection();
            int nParam = 0;
            // After initializeArrays there is one entry per column, so this branch runs whenever
            // Table has columns. Columns still at their no-value default add no condition, so an
            // object with only its key set selects by that key.
            if (this.m_cValues.Count > 0)
            {
                oBuild.Append(" WHERE ");
                //WHERE Teile generieren
                //für jeden Wert eine Kondition generieren
                foreach (DictionaryEntry oVal in this.m_cValues)
                {
                    //Where-Statement nur wenn value gültig ist!!!
                    //wenn nicht gültig: der (param wert) muss als Wert in der of Spalte stehen!!! z.B.: DateTime.MinValue für DateTime
                    if (this.getIfValid(oVal))
                    {
                        string sCol = oVal.Key as string;
                        DataColumn dataCol = this.Table.Columns[sCol];

                        oBuild.Append(sCol);
                        object oValue = null;
                        //wenn bei einer Suche '%' gefordert wird, dann diese LIKE statement benutzen
                        if (bLike && dataCol.Type == OleDbType.Char)
                        {
                            // LIKE is used only for Char columns; other types still compare with
                            // "=" when bLike is set.
                            oBuild.Append(" LIKE ");
                            //an den string wird hinten '%' angehängt!
                            oValue = (string)oVal.Value + "%";
                        }
                        else
                        {
                            oBuild.Append("=");
                            oValue = oVal.Value;
                        }

                        string sParam = "@Param" + nParam.ToString();
                        oBuild.Append(sParam);
                        // Every condition ends with " AND " (five characters). A following sWhere
                        // is joined by it; otherwise the last one is cut below.
                        oBuild.Append(" AND ");
                        // OLE DB binds the parameters of a text command by position, not by name.
                        // Each parameter is therefore added in the same loop that writes its
                        // placeholder. The Hashtable order is arbitrary, but text and parameter
                        // list follow the same order.
                        OleDbParameter oParam = new OleDbParameter(sParam, dataCol.Type);
                        oParam.Value = oValue;
                        oCmd.Parameters.Add(oParam);
                        nParam++;

                    }
                }
            }

            //User-Defined-WhereString
            //mit den übergebenen Variablen versorgen!!!
            if (sWhere != null && sWhere != "")
            {
                // Without generated conditions, sWhere needs its own WHERE. With them, it follows
                // the trailing " AND ".
                if (this.m_cValues.Count == 0)
                {
                    oBuild.Append(" WHERE ");
                }
                if (values != null)
                {
                    int nLastPos = 0;

                    foreach (object oValue in values)
                    {
                        //für Variablen:
                        string sParam = "@Param" + nParam.ToString();
                        // Each value takes the next plain "@Param" in sWhere, left to right, and
                        // renames it so the numbering continues after the generated conditions.
                        // Example: with two generated parameters, "A=@Param OR B=@Param" becomes
                        // "A=@Param2 OR B=@Param3". sWhere therefore needs one "@Param" per value,
                        // in the same order as the values.
                        int nParamPos = sWhere.IndexOf("@Param", nLastPos);
                        // The search goes on from one past the found position because the renamed
                        // "@Param2" still starts with "@Param" and would otherwise be found again.
                        nLastPos = nParamPos + 1;//erster Buchstabe

                        //sagt einmal (im where) das Wort "@Param" durch z.B. "@Param3" aus
                        sWhere = sWhere.Remove(nParamPos, 6);
                        sWhere = sWhere.Insert(nParamPos, sParam);

                        //und macht es noch zu einem Parameter des OleDB-Commands
                        OleDbParameter oParam = new OleDbParameter(sParam, this.getOLEDbType(oValue));
                        oParam.Value = oValue;
                        oCmd.Parameters.Add(oParam);
                        nParam++;
                    }
                }
                oBuild.Append(sWhere);
            }
            if (this.m_cValues.Count > 0 && (sWhere == null || sWhere == ""))
            {
                // Cut only when no sWhere follows, since otherwise the trailing " AND " links the
                // generated conditions to sWhere. Example: "select * from T WHERE Name LIKE
                // @Param0 AND " becomes "select * from T WHERE Name LIKE @Param0".
                oBuild.Remove(oBuild.Length - 5, 5);
            }

            if (sOrderBy != null && sOrderBy != "")
            {
                oBuild.Append(" ORDER BY ");
                oBuild.Append(sOrderBy);
            }
            oBuild.Append(";");

            oCmd.CommandText = oBuild.ToString();

            showStatement(oCmd);

            return oCmd;
        }

        protected virtual CollectionBase GetCollection()
        {
            return this.GetCollection(false, null, null);
        }
        /// <summary>
        /// Returns null when CreateCollection does or when the query fails. Errors go to
        /// HandleException and are not rethrown.
        /// </summary>
        protected virtual CollectionBase GetCollection(bool bLoadLike, string sOrderBy, string sWhere, params object[] values)
        {
            CollectionBase oCol = null;
            OleDbCommand oCmd=null;
            OleDbDataReader oReader = null;
            // The connection is opened here only if it is closed or broken, and closed only if
            // opened here. A connection the caller already opened therefore stays open.
            bool bHandleConnection = false;
            try
            {
                oCmd = getCommandSelect(sOrderBy, bLoadLike, sWhere, values);

                //ist das Connectionobjekt noch nicht geöffnet gewesen, dann öffnen
                if (oCmd.Connection.State == ConnectionState.Closed || oCmd.Connection.State == ConnectionState.Broken)
                {
                    oCmd.Connection.Open();
                    bHandleConnection = true;
                }

                oReader = oCmd.ExecuteReader();

                oCol = this.CreateCollection();
                while (oReader.Read())
                {
                    DataLayerBase oToAdd = this.CreateInstance(m_oSession);
                    //Arrays korrekt initialisieren
                    oToAdd.initializeArrays();

                    // "select *" must return every column of Table, since each one is read by
                    // name. DBNull fields keep the no-value default from initializeArrays.
                    foreach (DataColumn oDataCol in this.Table.Columns)
                    {
                        if (oReader[oDataCol.Name] != DBNull.Value)
                        {
                            //Daten aus DB-Feld ohne Klimmzüge einlesen
                            oToAdd.m_cOriginalValues[oDataCol.Name] = oReader[oDataCol.Name];
                        }
                    }
                    // Values are made equal to the loaded originals and IsNew is cleared, so the
                    // object counts as stored and unchanged.
                    oToAdd.m_cValues = oToAdd.m_cOriginalValues.Clone() as System.Collections.Hashtable;
                    oToAdd.m_bIsNew = false;

                    oCol.Add(oToAdd);
                }
            }
            catch (Exception ex)
            {
                this.HandleException(this.EltaRio, ex, oCmd);
                oCol = null;
            }
            finally
            {
                // Closed on success and on failure.
                if (oReader != null)
                    oReader.Close();
                if (bHandleConnection)
                {
                    oCmd.Connection.Close();
                }
            }
            return oCol;
        }

        /// <summary>
        /// sSQL runs as given; its result must contain every column of Table by name. The values
        /// are bound by position to its placeholders.
        /// </summary>
        protected virtual CollectionBase GetCollection(string sSQL, params object[] values)
        {
            CollectionBase oCol = null;
            OleDbCommand oCmd = null;
            OleDbDataReader oReader = null;
            bool bHandleConnection = false;
            try
            {

                oCmd = new OleDbCommand(sSQL, GetConnection());
                
                //Werte kommen gleich dran gehängt
                if (values != null)
                {
                    int nTh = 0;
                    foreach (object oValue in values)
                    {
                        string sParam = "@Param" + nTh.ToString();
                        int nStar = sSQL.IndexOf("@Param");
                        sSQL = sSQL.Remove(nStar, 6);
                        sSQL = sSQL.Insert(nStar, sParam);
                        OleDbParameter oParam = new OleDbParameter(sParam, this.getOLEDbType(oValue));
                        oParam.Value = oValue;
                        oCmd.Parameters.Add(oParam);
                        nTh++;
                    }
                }

                //Connection checken, andernfalls öffnen
                if (oCmd.Connection.State == ConnectionState.Closed || oCmd.Connection.State == ConnectionState.Broken)
                {
                    oCmd.Connection.Open();
                    bHandleConnection = true;
                }

                //Statement anzeigen (Debug)
                this.showStatement(oCmd);

                oReader = oCmd.ExecuteReader();

                oCol = this.CreateCollection();
                while (oReader.Read())
                {
                    DataLayerBase oToAdd = this.CreateInstance(m_oSession);
                    //Arrays korrekt initialisieren
                    oToAdd.initializeArrays();

                    foreach (DataColumn oDataCol in this.Table.Columns)
                    {
                        if (oReader[oDataCol.Name] != DBNull.Value)
                        {
                            oToAdd.m_cOriginalValues[oDataCol.Name] = oReader[oDataCol.Name];
                        }
                    }
                    oToAdd.m_cValues = oToAdd.m_cOriginalValues.Clone() as System.Collections.Hashtable;
                    oToAdd.m_bIsNew = false;

                    oCol.Add(oToAdd);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                this.HandleException(this.EltaRio, ex, oCmd);
                oCol = null;
            }
            finally
            {
                if (oReader != null)
                    oReader.Close();
                if (bHandleConnection)
                {
                    oCmd.Connection.Close();
                }
            }
            return oCol;
        }



        /// <summary>
        /// Note: this method does not return null, but DataLayerBase.NoValueDateTime
        /// </summary>
        /// <param name="oFrom"></param>
        /// <param name="sCol"></param>
        /// <returns></returns>
        protected DateTime GetDateTimeFromDataBase(OleDbDataReader oFrom, string sCol)
        {
            if (oFrom[sCol] is DBNull)
            {
                return NoValueDateTime;
            }
            return (DateTime)oFrom[sCol];
        }
        #endregion

        #region public methods
        public virtual bool Load()
        {
            return this.Load(false, null);
        }
        /// <summary>
        /// Loads exactly one row matching the current Values and sWhere; no match, or more than
        /// one, returns false. Errors go to HandleException.
        /// </summary>
        public virtual bool Load(bool bLoadLike, string sWhere, params object[] values)
        {
            bool bReturn = true;
            OleDbCommand oCmd=null;
            OleDbDataReader oReader = null;
            bool bHandleConnection = false;
            try
            {
                // Backup of the search values, the originals and IsNew, restored when the result
                // is not exactly one row, so the caller's criteria and object state survive.
                System.Collections.Hashtable cBackup = m_cValues.Clone() as Hashtable;
                System.Collections.Hashtable cOriginalBackup = m_cOriginalValues.Clone() as Hashtable;
                bool bIsNewBackup = m_bIsNew;
                oCmd = getCommandSelect(null, bLoadLike, sWhere, values);

                //ist das Connectionobjekt noch nicht geöffnet gewesen, dann öffnen
                if (oCmd.Connection.State == ConnectionState.Closed || oCmd.Connection.State == ConnectionState.Broken)
                {
                    oCmd.Connection.Open();
                    bHandleConnection = true;
                }

                oReader = oCmd.ExecuteReader();


                if (oReader.Read())
                {
                    //Arrays korrekt initialisieren
                    this.initializeArrays();

                    foreach (DataColumn oCol in this.Table.Columns)
                    {
                        //DBNULL used to initialize default value !!
                        if (oReader[oCol.Name] != DBNull.Value)
                        {
                            // DBNull fields keep the type's no-value default.
                            m_cOriginalValues[oCol.Name] = oReader[oCol.Name];
                        }

                    }
                    this.m_bIsNew = false;
                }
                else
                {
                    bReturn = false;
                }

                // A second row means the criteria were not unique, and the load fails even though
                // the first row was already read.
                if (oReader.Read())
                {
                    //mehr als einer wurde gelesen ?!
                    bReturn = false;
                }

                //nur "wenn okay", denn sonst sind Daten gelöscht!
                if (bReturn)
                {
                    // Only on success do Values become the loaded row; Changed is then empty.
                    this.m_cValues = this.m_cOriginalValues.Clone() as Hashtable;
                }
                else
                {
                    //und die neuen wiederherstellen (die alten fehlgeschlagenen entsorgen)
                    this.m_cValues = cBackup;
                    this.m_cOriginalValues = cOriginalBackup;
                    this.m_bIsNew = bIsNewBackup;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                this.HandleException(this.EltaRio, ex, oCmd);
                bReturn = false;
            }
            finally
            {
                // Closed on success and on failure.
                if (oReader != null)
                    oReader.Close();
                if (bHandleConnection)
                {
                    oCmd.Connection.Close();
                }
            }
            return bReturn;
        }
        /// <summary>
        /// Throws when there is more than one primary key, so it never returns false.
        /// </summary>
        private bool checkSinglePrimaryKey()
        {
            bool bReturn = true;
            
            if(this.Table.Primaries.Count > 1)
            {
                bReturn = false;
                throw new Exception("Die Funktion CollectionBase.GetObjectWithPrimary() funktioniert nur bei Tabellen mit nur einem Primary Key");
            }
            return bReturn;
        }


        public DataLayerBase LoadFromCacheByPrimaryKey(int nPrimaryKey)
        {
            if (checkSinglePrimaryKey())
            {
                return NorveVel.MainObjectCache.GetFromCache(nPrimaryKey, this);
            }
            return null;
        }
        /// <summary>
        /// Static, so one lock is shared by all instances of every derived type, and inserts into
        /// any table are serialized. It covers only threads of this process. The MAX+1 key from
        /// CreatePrimaryKeys relies on it.
        /// </summary>
        public static object lockvar = "";
        

        /// <summary>
        /// An existing object is updated with its changed and MustBeAssigned columns. A new one is
        /// inserted after its keys are generated. Returns false when the database call fails, and
        /// true otherwise, also when nothing had to be written.
        /// </summary>
        public virtual bool Save()
        {
            if (!this.IsNew)
            {
                StringBuilder oSB = new StringBuilder("Update ");
                oSB.Append(this.Table.Name);
                oSB.Append(" SET ");

                Hashtable cNeeded = this.NeededForSaving;
                int nParam = 0;
                // The UPDATE runs only if at least one value differs from the originals;
                // MustBeAssigned columns alone cause no write.
                if (cNeeded.Count > 0 && this.Changed.Count > 0)
                {
                    StringBuilder oSBSetValues = new StringBuilder();
                    OleDbConnection oConn = GetConnection();
                    OleDbCommand oCmd = new OleDbCommand();
                    oCmd.Connection = oConn;

                    foreach (DictionaryEntry oEntry in cNeeded)
                    {
                        // SET parameters are named "@ParamC<n>" and WHERE parameters "@ParamW<n>"
                        // from one shared counter, so all names are unique. Their order in the
                        // list matches their order in the text.
                        string sParamX = "@ParamC" + nParam.ToString();

                        oSBSetValues.Append(oEntry.Key);
                        oSBSetValues.Append("=");
                        oSBSetValues.Append(sParamX);
                        oSBSetValues.Append(", ");

                        //Spaltentypen auslesen (um feststellen "was" genau in der Tabelle steht)
                        string sCol = oEntry.Key as string;
                        DataColumn oCol = this.Table.Columns[sCol];

                        OleDbParameter oParam = new OleDbParameter(sParamX, oCol.Type);
                        object oValue2Save = DBNull.Value;

                        // Invalid values are written as DBNull, and strings are trimmed before
                        // saving.
                        if (getIfValid(oEntry))
                        {
                            if (oEntry.Value is string)
                            {
                                oValue2Save = ((string)oEntry.Value).Trim();
                            }
                            else
                            {
                                oValue2Save = oEntry.Value;
                            }
                        }
                        oParam.Value = oValue2Save;
                        oCmd.Parameters.Add(oParam);
                        nParam++;
                    }

                    //letztes ', ' entfernen
                    if (oSBSetValues.Length >= 2)
                    {
                        oSBSetValues.Remove(oSBSetValues.Length - 2, 2);
                    }

                    //die Condition muss sich an den Primary-Columns orientieren
                    StringBuilder oSBWhere = new StringBuilder("");
                    bool bFirst = true;
                    foreach (DataColumn oCol in this.Table.Primaries)
                    {
                        if (bFirst)
                        {
                            oSBWhere.Append(" WHERE ");
                        }
                        else
                        {
                            oSBWhere.Append(" AND ");
                        }
                        bFirst = false;

                        oSBWhere.Append(oCol.Name);
                        oSBWhere.Append("=");

                        string sParamW = "@ParamW" + nParam.ToString();
                        oSBWhere.Append(sParamW);

                        OleDbParameter oParam = new OleDbParameter(sParamW, oCol.Type);
                        // The WHERE uses the original key values, so a row whose key was edited is
                        // still found under the key it is stored with.
                        oParam.Value = m_cOriginalValues[oCol.Name];
                        if (oParam.Value is string)
                        {
                            oParam.Value = ((string)oParam.Value).Trim();
                        }
                        oCmd.Parameters.Add(oParam);
                        nParam++;
                    }

                    oSB.Append(oSBSetValues);
                    oSB.Append(oSBWhere);
                    oSB.Append(";");
                    oCmd.CommandText = oSB.ToString();

                    this.showStatement(oCmd);

                    bool bHandleConnection = false;
                    try
                    {
                        if (oConn.State != ConnectionState.Open)
                        {
                            oConn.Open();
                            bHandleConnection = true;
                        }
                        oCmd.ExecuteNonQuery();
                        if (bHandleConnection)
                        {
                            oConn.Close();
                        }
                        //nach Änderung muss das neue der "originale" Datensatz sein, denn 
                        //die alten Daten sind ja nicht mehr aktuell!
                        ResetCachedValues();
                    }
                    catch (Exception ex)
                    {
                        if (bHandleConnection)
                            oConn.Close();
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                        System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                        this.HandleException(this.EltaRio, ex, oCmd);
                        return false;
                    }
                }

                this.m_bIsNew = false;
                // Also reached when nothing was written; the cache then gets the current state.
                NorveVel.MainObjectCache.UpdateCache(this);
            }
            else
            {
                //Primarykeys (dort z.B. gibt es immmer nur eine) sind Pflicht!!!
                //for the first time (Insert) check primary keys!!
                lock (lockvar)
                {
                    // Keys are generated under the lock, so no other thread of this process runs
                    // its SELECT MAX and INSERT in between.
                    CreatePrimaryKeys();

                    StringBuilder oSB = new StringBuilder("INSERT INTO ");
                    oSB.Append(this.Table.Name);
                    oSB.Append("(");


                    int nParam = 0;
                    //Value Statement wird erstellt
                    StringBuilder oSBValues = new StringBuilder(" VALUES (");

                    // With an empty Values nothing is inserted, the object stays new, and Save
                    // still returns true.
                    if (this.m_cValues.Count > 0)
                    {
                        StringBuilder oSBSetValues = new StringBuilder();
                        OleDbConnection oConn = GetConnection();
                        OleDbCommand oCmd = new OleDbCommand();
                        oCmd.Connection = oConn;

                        foreach (DictionaryEntry oEntry in this.m_cValues)
                        {
                            bool bIsValid = getIfValid(oEntry);
                            // Takes columns with a valid value, plus MustBeAssigned columns, which
                            // are sent as DBNull when they have none. All other columns are left
                            // out of the statement.
                            if (bIsValid || this.m_oTable.Columns[(string)oEntry.Key].MustBeAssigned)
                            {
                                //Der ParameterName muss hier erzeugt werden,denn man kann dassel Objekt (Parameter) nicht
                                //zuerst mit Value = NoValueString  ='' d.h. nicht Value=''
                                //und dann mit Value=DBNull.Value versehen!!!
                                string sParamX = "@Param" + nParam.ToString();

                                oSB.Append(oEntry.Key as string);

                                oSB.Append(", ");

                                oSBValues.Append( sParamX );
							
                                oSBValues.Append(", ");

                                //Spaltentypen auslesen (um feststellen "was" genau in der Tabelle steht)
                                string sCol = oEntry.Key as string;
                                DataColumn oCol = this.Table.Columns[sCol];

                                //was muss as Data in die DB rein (damit in SQL richtig verarbeitet wird??!!)
                                OleDbParameter oParam = new OleDbParameter( sParamX, oCol.Type );
                                object oValue2Save = DBNull.Value;

                                if( bIsValid )
                                {
                                    if( oEntry.Value is string )
                                    {
                                        oValue2Save = ((string)oEntry.Value).Trim();
                                    }
                                    else
                                    {
                                        oValue2Save = oEntry.Value;
                                    }
                                }
                                oParam.Value = oValue2Save;
                                oCmd.Parameters.Add(oParam);
                                nParam++;
                            }
                        }

                        //für das letzte Element (oBuild.Append(oEntry.Key as string);  letzte runde) entfernen, um ' --Spalte1, Spalte2 VALUES' zu bekommen
                        oSB.Remove(oSB.Length-2,2);

                        oSBValues.Remove(oSBValues.Length-2,2);

                        oSB.Append(") ");
                        oSBValues.Append(");");
                        oSB.Append(oSBValues.ToString());
                        oCmd.CommandText = oSB.ToString();

                        this.showStatement(oCmd);

                        bool bHandleConnection = false;
                        try
                        {
                            if (oConn.State != ConnectionState.Open)
                            {
                                oConn.Open();
                                bHandleConnection = true;
                            }
                            oCmd.ExecuteNonQuery();
                            if (bHandleConnection)
                            {
                                oConn.Close();
                            }
                            //nach Änderung muss das neue der "originale" Datensatz sein, denn 
                            //die alten Daten sind ja nicht mehr aktuell!
                            ResetCachedValues();
                        }
                        catch (Exception ex)
                        {
                            if (bHandleConnection)
                                oConn.Close();
                            System.Diagnostics.Trace.WriteLine(ex.Message);
                            System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                            this.HandleException(this.EltaRio, ex, oCmd);
                            return false;
                        }

                        //dadurch das neu ins System gebracht wurde muss dies gültig sein
                        //d.h. Save() (oben) wurde erfolgreich ausgefüht
                        this.m_bIsNew = false;
                        // Added to the cache only after a successful insert; a failed insert has
                        // already returned false.
                        NorveVel.MainObjectCache.AddToCache(this);
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Uses the session's connection when there is one, so commands share it. Otherwise each
        /// call creates a new, unopened connection that the caller opens and closes itself.
        /// </summary>
        private OleDbConnection GetConnection()
        {
            OleDbConnection oReturn = null;
            //ggf. funktioniert es vorher schon - dann dort lassen!!!
            if (this.EltaRio.DBConnection != null)
            {
                oReturn = this.EltaRio.DBConnection;
            }
            else
            {
                oReturn = new OleDbConnection(EltaRio.ConnectionString);
            }
            return oReturn;
        }

        /// <summary>
        /// Handles each primary key still at its no-value default. A Numeric key becomes the
        /// column's MAX+1, e.g. 41 gives 42, and an empty table (MAX yields DBNull) gives 1. A Date
        /// key becomes DateTime.Now. Keys that already hold a value are kept.
        /// </summary>
        protected virtual void CreatePrimaryKeys ()
        {
            foreach (DataColumn oCol in this.Table.Columns)
            {
                if (oCol.IsPrimay)
                {
                    // The cast requires a Numeric key to be held as int.
                    if (oCol.Type == OleDbType.Numeric && (int)m_cValues[oCol.Name] == DataLayerBase.NoValueInt)
                    {
                        string sSQL = "select max (" + oCol.Name + ") FROM " + this.Table.Name;

                        OleDbConnection oConn = GetConnection();
                        OleDbCommand oCmd = new OleDbCommand();
                        oCmd.Connection = oConn;
                        oCmd.CommandText = sSQL;

                        bool bHandleConnection = false;
                        //ist das Connectionobjekt noch nicht geöffnet gewesen, dann öffnen
                        if (oConn.State != ConnectionState.Open)
                        {
                            oConn.Open();
                            bHandleConnection = true;
                        }

                        object oQueryResult = oCmd.ExecuteScalar();

                        if (bHandleConnection)
                        {
                            oConn.Close();
                        }

                        int n = 0;
                        if (oQueryResult != DBNull.Value)
                        {
                            // Convert accepts whatever numeric type the provider returns for MAX.
                            n = Convert.ToInt32(oQueryResult);
                        }

                        //wenn das Objekt leer ist, dann Spalten- Maximum finden, inkrementieren -> fertig!!!
                        m_cValues[oCol.Name] = ++n;
                    }
                    else if (oCol.Type == OleDbType.Date && (DateTime)m_cValues[oCol.Name] == DateTime.MinValue)
                    {
                        m_cValues[oCol.Name] = DateTime.Now;
                    }
                }
            }
        }


        /// <summary>
        /// Derived types override this to block Delete; the base never reports a reference.
        /// </summary>
        public virtual bool IsReferenced
        {
            //überschreibt der Clildklasse!
            get
            {
                return false;
            }
        }
        public string IsReferencedText
        {
            set
            {
                this.m_sIsReferencedText = value;
            }
            get
            {
                return this.m_sIsReferencedText;
            }
        }
        /// <summary>
        /// Returns false for an object not yet stored, and for a referenced one after showing
        /// IsReferencedText. Returns true after the row is deleted. Database errors go to
        /// HandleException and are then rethrown.
        /// </summary>
        public virtual bool Delete ()
        {
            if (IsNew)
            {
                //Wenn es nur ein NEW-Object ist (in der DB noch nicht existent) -> Mißion completed!
                return false;
            }
            else if (IsReferenced)
            {
                //Info!
                System.Windows.Forms.MessageBox.Show(m_sIsReferencedText, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            else
            {
                OleDbCommand oCmd=null;
                try
                {
                    //mit dem DELETE FROM beginnen
                    StringBuilder sbDelete = new StringBuilder("DELETE FROM ");
                    sbDelete.Append(this.Table.Name);

                    //dann die Conditions anhängen
                    sbDelete.Append(" WHERE ");

                    OleDbConnection oConn = GetConnection();
                    oCmd = new OleDbCommand();
                    oCmd.Connection = oConn;

                    //die Condition muss sich an den qPrimary-Columns orientieren
                    int nParam = 0;
                    foreach (DataColumn oCol in this.Table.Columns)
                    {
                        //muss Schlüsselfeld sein
                        if (oCol.IsPrimay)
                        {
                            sbDelete.Append(oCol.Name);

                            sbDelete.Append("=");

                            string sParam = "@Param" + nParam.ToString();

                            sbDelete.Append(sParam);

                            sbDelete.Append(" AND ");

                            OleDbParameter oParam = new OleDbParameter(sParam, oCol.Type);
                            // As in the update, the key comes from the originals, so the stored row
                            // is deleted even when the key was edited in Values.
                            oParam.Value = m_cOriginalValues[oCol.Name];
                            oCmd.Parameters.Add(oParam);
                            nParam++;
                        }
                    }

                    //letztes AND entfernen
                    sbDelete.Remove(sbDelete.Length - 5, 5);

                    oCmd.CommandText = sbDelete.ToString();

                    this.showStatement(oCmd);

                    bool bHandleConnection = false;
                    //ist das Connectionobjekt noch nicht geöffnet gewesen, dann öffnen
                    if (oConn.State != ConnectionState.Open)
                    {
                        oConn.Open();
                        bHandleConnection = true;
                    }
                    oCmd.ExecuteNonQuery();
                    if (bHandleConnection)
                    {
                        oConn.Close();
                    }
                    // Removed from the cache only after the DELETE succeeded.
                    NorveVel.MainObjectCache.DeleteFromCache(this);
                    //mit der condition (select) den (eindeutigen) record löschen
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                    System.Diagnostics.Trace.WriteLine(ex.StackTrace);
                    this.HandleException(this.EltaRio, ex, oCmd);
                    throw ex;
                }

                // Only here does IsDeleted become true; the object keeps its values.
                this.m_bIsDeleted = true;
                return true;
            }
        }

        /// <summary>
        /// this property returns all changed values
        /// </summary>
        public Hashtable Changed
        {
            get
            {
                Hashtable cChanged = new Hashtable();
                
                foreach (DataColumn oCol in Table.Columns)
                {
                    // Columns whose original is null are never reported. Boxed values compare by
                    // Equals: an int 5 against an int 5 counts as equal, but an int 5 against a
                    // long 5 counts as changed.
                    if (m_cOriginalValues[oCol.Name] != null && !m_cOriginalValues[oCol.Name].Equals(m_cValues[oCol.Name]))
                    {
                        cChanged[oCol.Name] = m_cValues[oCol.Name];
                    }
                }
                return cChanged;
            }
        }
        /// <summary>
        /// this property returns all changed values and must assigned columns
        /// </summary>
        public Hashtable NeededForSaving
        {
            get
            {
                Hashtable cChanged = new Hashtable();

                foreach (DataColumn oCol in Table.Columns)
                {
                    // Includes MustBeAssigned columns even when they are unchanged.
                    if (!m_cOriginalValues[oCol.Name].Equals(m_cValues[oCol.Name]) || oCol.MustBeAssigned)
                    {
                        cChanged[oCol.Name] = m_cValues[oCol.Name];
                    }
                }
                return cChanged;
            }
        }

        private void showStatement(OleDbCommand oCmd)
        {
            System.Diagnostics.Trace.WriteLine(oCmd.CommandText);
            foreach (OleDbParameter oParam in oCmd.Parameters)
            {
                System.Diagnostics.Trace.WriteLine(oParam.ParameterName + " " + oParam.OleDbType + " " + oParam.Value);
            }
        }


        #endregion

        #region public properties
        public DataTable Table
        {
            get
            {
                return m_oTable;
            }
            set
            {
                m_oTable = value;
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
        public bool IsDeleted
        {
            get
            {
                return m_bIsDeleted;
            }
        }
        public bool IsDirty
        {
            get
            {
                bool bDirty = false;
                // Changed is recomputed on every call.
                if (this.Changed.Count > 0)
                {
                    bDirty = true;
                }
                return bDirty;
            }
        }

        public EltaRio EltaRio
        {
            get
            {
                return m_oSession;
            }
        }
        /// <summary>
        /// Returns the live table, so edits made through it count as changes for Changed and Save.
        /// </summary>
        public Hashtable Values
        {
            get
            {
                return m_cValues;
            }
        }
        /// <summary>
        /// The live table; editing it shifts what counts as changed and which key the UPDATE
        /// targets.
        /// </summary>
        public Hashtable OriginalValues
        {
            get
            {
                return m_cOriginalValues;
            }
        }
        public bool ShowErrorMessageOnScreen
        {
            get
            {
                return m_bShowErrorMessageOnScreen;
            }
            set
            {
                m_bShowErrorMessageOnScreen = value;
            }
        }
        public string LogFile
        {
            get
            {
                return m_sLogFile;
            }
            set
            {
                m_sLogFile = value;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// When ShowErrorMessageOnScreen is true (the default), shows the command, its parameters
        /// and the exception in a message box, which blocks the calling thread until it is closed.
        /// Otherwise the exception goes to the session's ErrorLogger.
        /// </summary>
        public void HandleException(EltaRio oSession, Exception ex, OleDbCommand oCmd)
        {
            StringBuilder oLabel = new StringBuilder();
            oLabel.Append("Datenbankfehler");
            oLabel.Append(Environment.NewLine);
            if (oCmd != null)
            {
                oLabel.Append(oCmd.CommandText);
                oLabel.Append(Environment.NewLine);
                foreach (OleDbParameter oParam in oCmd.Parameters)
                {
                    oLabel.Append(oParam.ParameterName + " " + oParam.OleDbType + " " + oParam.Value);
                    oLabel.Append(Environment.NewLine);
                }
            }
            oLabel.Append(Environment.NewLine);
            oLabel.Append(ex.Message);
            oLabel.Append(Environment.NewLine);
            oLabel.Append(ex.StackTrace);

            string sMsg = oLabel.ToString();
            if (m_bShowErrorMessageOnScreen)
            {
                System.Windows.Forms.MessageBox.Show(sMsg, "Info", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                string sLabel = "An exception of type " + ex.GetType() + " was encountered.";

                oSession.ErrorLogger.LogError(ex, sLabel, sLabel, 13, ErrorType.Error, MessageBoxButtons.OK, null);
            }
        }
        #endregion

        #region protected methods that are available for inherited classes

        /// <summary>
        /// Tiefenkopie des DataLayerBase wird mit IHREM neuen Objekt gemacht
        /// verwendung zur erstellung "NEUE DATEIEN"
        /// </summary>
        /// <param name="oNewObject"></param>
        /// <returns></returns>
        protected DataLayerBase Copy (DataLayerBase oNewObject)
        {
            // Fills oNewObject's original and current tables from this object's original values,
            // so unsaved edits are not copied. Numeric and Date primary keys are reset to their
            // no-value defaults so that Save generates a new key; other primary keys are left out
            // entirely.
            Hashtable cCopyA = new Hashtable();
            Hashtable cCopyB = new Hashtable();

            FenriNo oBool1, oBool2;

            DateTime oDate;

            foreach (DataColumn oCol in this.Table.Columns)
            {
                //nur die (einfachsten Felder kopieren!)
                if (!oCol.IsPrimay)
                {
                    switch (oCol.Type)
                    {
                        case OleDbType.Boolean:

                            if (this.m_cOriginalValues[oCol.Name] is FenriNo)
                            {
                                // Two separate FenriNo objects, so editing the copy's Values does
                                // not alter its OriginalValues, and Changed can see the edit.
                                oBool1 = new FenriNo();
                                oBool1.Bool = ((FenriNo)this.m_cOriginalValues[oCol.Name]).Bool;
                                oBool1.Valid= ((FenriNo)this.m_cOriginalValues[oCol.Name]).Valid;
                                cCopyA[oCol.Name] = oBool1;

                                oBool2 = new FenriNo();
                                oBool2.Bool = ((FenriNo)this.m_cOriginalValues[oCol.Name]).Bool;
                                oBool2.Valid= ((FenriNo)this.m_cOriginalValues[oCol.Name]).Valid;
                                cCopyB[oCol.Name] = oBool2;
                            }
                            else
                            {
                                cCopyB[oCol.Name] = this.m_cOriginalValues[oCol.Name];
                                cCopyA[oCol.Name] = this.m_cOriginalValues[oCol.Name];
                            }
                            break;
                        case OleDbType.Date:
                            oDate = (DateTime)this.m_cOriginalValues[oCol.Name];
                            cCopyA[oCol.Name] = new DateTime(oDate.Year, oDate.Month, oDate.Day, oDate.Hour, oDate.Minute, oDate.Second, oDate.Millisecond);
                            cCopyB[oCol.Name] = new DateTime(oDate.Year, oDate.Month, oDate.Day, oDate.Hour, oDate.Minute, oDate.Second, oDate.Millisecond);
                            break;
                        case OleDbType.Double:
                        case OleDbType.Char:
                        case OleDbType.Numeric:
                            cCopyA[oCol.Name] = this.m_cOriginalValues[oCol.Name];
                            cCopyB[oCol.Name] = this.m_cOriginalValues[oCol.Name];
                            break;
                        default:
                            throw new Exception("Dieser Wertetyp (" + oCol.Type + ")ist in DataLayerBase, CopyData() noch nicht definiert!");
                    }
                }
                else
                {
                    //für die PrimaryKeys setzen wir von einer NEUEN Datei ausgehend ImmemR Standardwerte ein!
                    if (oCol.Type == OleDbType.Numeric)
                    {
                        cCopyA[oCol.Name] = DataLayerBase.NoValueInt;
                        cCopyB[oCol.Name] = DataLayerBase.NoValueInt;
                    }
                    else if (oCol.Type == OleDbType.Date)
                    {
                        cCopyA[oCol.Name] = DataLayerBase.NoValueDateTime;
                        cCopyB[oCol.Name] = DataLayerBase.NoValueDateTime;
                    }
                }
            }
            oNewObject.m_cOriginalValues = cCopyA;
            oNewObject.m_cValues = cCopyB;
            // oNewObject shares this object's Table metadata; its IsNew stays as it was.
            oNewObject.m_oTable = this.m_oTable;

            return oNewObject;
        }
        #endregion

        #region public static members
        /// <summary>
        /// Sentinels meaning "no value". getIfValid treats them as invalid, and Save writes DBNull
        /// in their place, so these values are never stored as real data.
        /// </summary>
        public const int    NoValueInt      = int.MinValue;
		public const double NoValueDouble	= double.MinValue;
		public const string NoValueString	= "";
		/// <summary>
		/// Returned by GetDateTimeFromDataBase for DBNull; it matches the Date default set by
		/// initializeArrays.
		/// </summary>
		public static DateTime NoValueDateTime = DateTime.MinValue;

        #endregion
        #region private memebers
        private bool                m_bIsDeleted                = false;
        private string              m_sIsReferencedText         = "Das Objekt ist referenziert";
        private bool                m_bShowErrorMessageOnScreen = true;
        private string              m_sLogFile                  = null;
        #endregion

        #region protected memebers
        /// <summary>
        /// false wird dieses Objekt nur angezeigt sonst wurde es neu angelegt und ist noch nicht in der DB gespeichert!
        /// </summary>
        protected bool              m_bIsNew            = true;
        /// <summary>
        /// die Tabelle dieses DataLayers (Meta-Infos)
        /// </summary>
        protected DataTable         m_oTable            = new DataTable();
        /// <summary>
        /// The last loaded or saved state. Changed compares Values against it, and the UPDATE finds
        /// its row by the key held here.
        /// </summary>
        protected System.Collections.Hashtable   m_cOriginalValues   = new System.Collections.Hashtable();
        /// <summary>
        /// values des Objektes
        /// </summary>
        protected System.Collections.Hashtable   m_cValues           = new System.Collections.Hashtable();
        private EltaRio           m_oSession          = null;
        #endregion
    }
}
