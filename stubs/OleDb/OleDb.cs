// Stand-in for System.Data.OleDb, which Mono does not implement ("OleDb is not implemented"), and
// for the OLE DB provider and database behind it. EVDANO compiles these types in place of System.Data's
// when it is not built on Windows (warning CS0436). They hand every statement to SQLite through
// Mono.Data.Sqlite: the connection string's Data Source names the database file, and parameters are
// bound by position, as OLE DB binds them, whether the SQL marks them with '?' or with '@Name'.
// Only the members that EVDANO calls are here.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Only these six members exist, and they take the values 0 to 5 in the order written, not the
    /// OLE DB type codes that System.Data.OleDb's enum carries.
    /// </summary>
    public enum OleDbType
    {
        Boolean,
        Char,
        Date,
        Decimal,
        Double,
        Numeric
    }

    public class OleDbException : DbException
    {
        public OleDbException(string sMessage, Exception oInner) : base(sMessage, oInner)
        {
        }
    }

    public class OleDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string sConnectionString)
        {
            DbConnectionStringBuilder oBuilder = new DbConnectionStringBuilder { ConnectionString = sConnectionString };
            // Only the Data Source key is used and the Provider and every other key are dropped,
            // whereas System.Data.OleDb opens through the named provider.
            Sqlite = new SqliteConnection("Data Source=" + oBuilder["Data Source"]);
        }

        public ConnectionState State
        {
            get { return Sqlite.State; }
        }

        public void Open()
        {
            OleDbCommand.Run(() => { Sqlite.Open(); return 0; });
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public OleDbCommand CreateCommand()
        {
            return new OleDbCommand(null, this);
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(this, Sqlite.BeginTransaction());
        }
    }

    public class OleDbTransaction
    {
        private readonly OleDbConnection m_oConnection;
        internal readonly SqliteTransaction Sqlite;

        internal OleDbTransaction(OleDbConnection oConnection, SqliteTransaction oTransaction)
        {
            m_oConnection = oConnection;
            Sqlite = oTransaction;
        }

        public OleDbConnection Connection
        {
            get { return Sqlite.Connection == null ? null : m_oConnection; }
        }

        public void Commit()
        {
            OleDbCommand.Run(() => { Sqlite.Commit(); return 0; });
        }

        public void Rollback()
        {
            OleDbCommand.Run(() => { Sqlite.Rollback(); return 0; });
        }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string sName, OleDbType eType)
        {
            ParameterName = sName;
            OleDbType = eType;
        }

        public OleDbParameter(string sName, object oValue)
        {
            ParameterName = sName;
            Value = oValue;
        }

        public string ParameterName { get; set; }
        public OleDbType OleDbType { get; set; }
        public object Value { get; set; }
    }

    public class OleDbParameterCollection : IEnumerable
    {
        private readonly ArrayList m_clParameters = new ArrayList();

        public OleDbParameter Add(OleDbParameter oParameter)
        {
            m_clParameters.Add(oParameter);
            return oParameter;
        }

        public OleDbParameter AddWithValue(string sName, object oValue)
        {
            return Add(new OleDbParameter(sName, oValue));
        }

        public void Clear()
        {
            m_clParameters.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return m_clParameters.GetEnumerator();
        }
    }

    public class OleDbCommand
    {
        // a quoted literal stays as it is; '?' and '@Name' become SQLite's positional '?'
        private static readonly Regex s_oPlaceholder = new Regex(@"'[^']*'|@\w+|\?");

        public OleDbCommand()
        {
        }

        public OleDbCommand(string sCommandText, OleDbConnection oConnection)
        {
            CommandText = sCommandText;
            Connection = oConnection;
        }

        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbTransaction Transaction { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        internal static T Run<T>(Func<T> oAction)
        {
            try
            {
                return oAction();
            }
            catch (SqliteException ex)
            {
                throw new OleDbException(ex.Message, ex);
            }
        }

        private SqliteCommand toSqlite()
        {
            string sSQL = s_oPlaceholder.Replace(CommandText, m => m.Value.StartsWith("'") ? m.Value : "?");
            SqliteCommand oCmd = new SqliteCommand(sSQL, Connection.Sqlite, Transaction == null ? null : Transaction.Sqlite);
            foreach (OleDbParameter oParameter in Parameters)
            {
                // Only each parameter's value reaches SQLite, and its name and OleDbType are
                // dropped, whereas System.Data.OleDb binds the value with the declared type.
                oCmd.Parameters.Add(new SqliteParameter { Value = oParameter.Value ?? DBNull.Value });
            }
            return oCmd;
        }

        public int ExecuteNonQuery()
        {
            return Run(() => toSqlite().ExecuteNonQuery());
        }

        public object ExecuteScalar()
        {
            return Run(() => toSqlite().ExecuteScalar());
        }

        public OleDbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public OleDbDataReader ExecuteReader(CommandBehavior eBehavior)
        {
            return Run(() => new OleDbDataReader(toSqlite().ExecuteReader(eBehavior)));
        }
    }

    public class OleDbDataReader
    {
        private readonly SqliteDataReader m_oReader;

        internal OleDbDataReader(SqliteDataReader oReader)
        {
            m_oReader = oReader;
        }

        public object this[string sName]
        {
            get { return m_oReader[sName]; }
        }

        public bool Read()
        {
            return OleDbCommand.Run(() => m_oReader.Read());
        }

        public void Close()
        {
            m_oReader.Close();
        }
    }
}
