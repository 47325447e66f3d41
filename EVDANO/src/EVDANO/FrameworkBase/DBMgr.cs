/*
 * Runs SQL text through OLE DB for a session object. DBMgr uses the session's DBConnection when it
 * has one, and otherwise builds a new OleDbConnection from its ConnectionString. Each Execute
 * method opens the connection only when it is Closed or Broken, and leaves the closing to whoever
 * opened it, so a session connection that was already open stays open. FenriNo is a separate
 * holder for two flags, with Valid starting false.
 */
using System.Windows.Forms;
using System.Data;
using System.Data.OleDb;

namespace EVDANO.FrameworkBase
{
    public class FenriNo
    {
        private bool m_bBool;

        private bool m_bValid = false;

        public FenriNo()
        {

        }

        public bool Bool
        {
            get { return m_bBool; }
            set { m_bBool = value; }
        }

        public bool Valid
        {
            get { return m_bValid; }
            set { m_bValid = value; }
        }
    }


    public class DBMgr
    {
        /// <summary>
        /// Read again on every call, so a DBConnection that is set or cleared on the session later
        /// applies to the next query.
        /// </summary>
        EltaRio m_oSession;
        /// <param name="oSession">reference to a EltaRio object which
        /// has been used to create this object
        /// </param>
        public DBMgr(EltaRio oSession)
        {
            m_oSession = oSession;

        }

        public object ExecuteScalar(string sSQL)
        {
            OleDbConnection oConn = null;

            // The cast throws InvalidCastException if the session holds another connection type.
            // Without a session connection, each call builds its own from ConnectionString.
            if (m_oSession.DBConnection != null)
                oConn = (OleDbConnection)m_oSession.DBConnection;
            else
                oConn = new OleDbConnection(m_oSession.ConnectionString);
                                                          
            OleDbCommand oCmd = new OleDbCommand();
            oCmd.Connection = oConn;

            oCmd.CommandText = sSQL;

            bool bCloseConnection = false;
            // Open stays outside the try, so if it throws there is nothing to close.
            // bCloseConnection records that this call opened the connection.
            if (oConn.State == ConnectionState.Broken || oConn.State == ConnectionState.Closed)
            {
                oConn.Open();
                bCloseConnection = true;
            }



            object oResult;
            try
            {
                // Gives the first column of the first row, null when the query returns no rows,
                // and DBNull.Value when that cell is empty.
                oResult = oCmd.ExecuteScalar();
            }
            finally
            {
                // Only a connection opened above is closed, so a session connection that was
                // already open stays open for later calls.
                if (bCloseConnection)
                {
                    oConn.Close();
                }
            }
            return oResult;
        }

        public object ExecuteNonQuery(string sSQL)
        {
            OleDbConnection oConn;
            
            if (m_oSession.DBConnection != null)
                oConn = (OleDbConnection)m_oSession.DBConnection;
            else
                oConn  = new OleDbConnection(m_oSession.ConnectionString);
            
            OleDbCommand oCmd = new OleDbCommand();
            oCmd.Connection = oConn ;

            oCmd.CommandText = sSQL;

            bool bCloseConnection = false;
            if (oConn.State == ConnectionState.Broken || oConn.State == ConnectionState.Closed)
            {
                oConn.Open();
                bCloseConnection = true;
            }



            object oResult;
            try
            {
                // The affected-row count, boxed as object.
                oResult = oCmd.ExecuteNonQuery();
            }
            finally
            {
                if (bCloseConnection)
                {
                    oConn.Close();
                }
            }
            return oResult;
        }

        /// <summary>
        /// The connection is left open for the returned reader, and the caller owns the reader. A
        /// connection opened here is closed when the reader is closed.
        /// </summary>
        public OleDbDataReader ExecuteReader(string sSQL)
        {
            OleDbConnection oConn;

            if (m_oSession.DBConnection != null)
                oConn = (OleDbConnection)m_oSession.DBConnection;
            else
                oConn = new OleDbConnection(m_oSession.ConnectionString);

            OleDbCommand oCmd = new OleDbCommand();
            oCmd.Connection = oConn;

            oCmd.CommandText = sSQL;



            CommandBehavior eBehavior = CommandBehavior.Default;
            // Only a connection opened here gets CloseConnection. A connection that is neither
            // Closed nor Broken is used as it is.
            if (oConn.State == ConnectionState.Broken || oConn.State == ConnectionState.Closed)
            {
                oConn.Open();
                eBehavior = CommandBehavior.CloseConnection;
            }

            OleDbDataReader oDataReader = oCmd.ExecuteReader(eBehavior);
            return  oDataReader;
        }
    }

}
