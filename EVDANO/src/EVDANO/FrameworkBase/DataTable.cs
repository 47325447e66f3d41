/*
 * Describes a table as a named set of columns and works out from them which columns are primary.
 * The column set can be replaced at any time, while the primary set is built from it once, on
 * first read, and kept.
 */
namespace EVDANO.FrameworkBase
{
	#region class DataTable
  public class DataTable
  {
    protected DataColumnCollection m_cColumns = new DataColumnCollection();
    protected DataColumnCollection m_cPrimaries;
    protected string m_cName;

    #region Initialize
    public DataTable()
    {
    }
    #endregion

    #region Properties
    public DataColumnCollection Columns
    {
      get
      {
        return m_cColumns;
      }
      set
      {
        m_cColumns=value;
      }
    }
    /// <summary>
    /// The first read keeps every column whose IsPrimay flag is set, in column order. Later reads
    /// return that same cached collection, so columns added or replaced afterwards do not show up
    /// here.
    /// </summary>
    public DataColumnCollection Primaries
    {
      get
      {
        if(m_cPrimaries==null)
        {
          m_cPrimaries=new DataColumnCollection();
          foreach(DataColumn c in m_cColumns)
          {
            if(c.IsPrimay)
            {
              m_cPrimaries.Add(c);
            }
          }
        }
        return m_cPrimaries;
      }
    }
    public string Name
    {
      get
      {
        return m_cName;
      }
      set
      {
        m_cName=value;
      }
    }
    #endregion
  }
	#endregion
}
