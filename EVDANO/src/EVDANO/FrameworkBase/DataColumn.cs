/*
 * Describes one database column by its name, OleDb type and primary-key flag. A column built as
 * primary is also marked as one that must be assigned. The constructor accepts only five OleDbType
 * values and throws for any other, while the Type setter accepts any value.
 */
namespace EVDANO.FrameworkBase
{
    using System;
    using System.Data.OleDb;

    public class DataColumn
    {
        private bool m_bIsPrimay;
        /// <summary>
        /// Starts false, so a column made with the parameterless constructor has no name, the
        /// default OleDbType and neither flag set.
        /// </summary>
        private bool m_bMustBeAssigned = false;
        private string m_sName;
        private OleDbType m_eType;

        public DataColumn()
        {
        }

        public DataColumn(string sName, OleDbType eType, bool bIsPrimary)
        {
            this.m_sName = sName;
            this.m_eType = eType;
            this.m_bIsPrimay = bIsPrimary;
            // A primary column is required by default; the MustBeAssigned setter can still change
            // this afterwards.
            this.m_bMustBeAssigned = bIsPrimary;
            // Matching cases return; any other type falls through to the throw. The fields are
            // already set at that point, but the object never reaches the caller.
            switch (eType)
            {
                case OleDbType.Boolean:
                case OleDbType.Char:
                case OleDbType.Date:
                case OleDbType.Double:
                case OleDbType.Numeric:
                    return;
            }
            throw new Exception("OLEDbType wurde noch nicht programmiert: " + eType.ToString());
        }

        public bool IsPrimay
        {
            get
            {
                return this.m_bIsPrimay;
            }
            set
            {
                this.m_bIsPrimay = value;
            }
        }

        public bool MustBeAssigned
        {
            get
            {
                return this.m_bMustBeAssigned;
            }
            set
            {
                this.m_bMustBeAssigned = value;
            }
        }

        public string Name
        {
            get
            {
                return this.m_sName;
            }
            set
            {
                this.m_sName = value;
            }
        }

        public OleDbType Type
        {
            get
            {
                return this.m_eType;
            }
            set
            {
                this.m_eType = value;
            }
        }
    }
}
