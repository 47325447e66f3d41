/*
 * Keeps a list of DataLayerBase objects that can be looked up or removed by an integer primary key
 * and saved as rows of a relation table. Key lookups read the one primary key column named by the
 * first item's table and compare that value, unboxed as int, on each item in turn.
 * SaveRelationsToObject replaces, inside one OleDb transaction, all relation rows for m_sObjectID
 * with one row per item. It takes the table and column names from the protected fields, and only
 * runs once SetRelationVariables has returned true.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Data.OleDb;

namespace EVDANO.FrameworkBase
{
	public class CollectionBase : System.Collections.CollectionBase, IComparable
	{
		#region Methoden

		/// <summary>
		/// Returns the new item's index, boxed; items are not type-checked here, while the other
		/// members cast them to DataLayerBase.
		/// </summary>
		public object Add(object oObj)
		{
			return InnerList.Add(oObj);
		}

		public DataLayerBase GetObject(int nIndex)
		{
			return (DataLayerBase)InnerList[nIndex];
		}
		
		public void UpdateObject(DataLayerBase oObject, int nIndex)
		{
			InnerList[nIndex] = oObject;
		}

		int System.IComparable.CompareTo(object o)
		{
			return 0;
		}

		public void Sort()
		{
			InnerList.Sort();			
		}

		/// <summary>
		/// Only the first item's table is inspected, and an empty collection passes; with more than
		/// one primary key column it throws rather than returning false.
		/// </summary>
		private bool checkSinglePrimaryKey()
		{	
			bool bResult = true;
			
			if (this.Count > 0)
			{
				DataLayerBase oObj = (DataLayerBase)InnerList[0];
				if (oObj.Table.Primaries.Count > 1)
				{		
					bResult = false;
					throw (new Exception("Die Funktion CollectionBase.GetObjectWithPrimary() funktioniert nur bei Tabellen mit nur einem Primary Key"));
				}									
			}

			return bResult;
		}
		
		/// <summary>
		/// Linear scan returning the first item whose key equals nPrimary, or null when none does;
		/// the stored key must be a boxed int, otherwise the cast throws InvalidCastException.
		/// </summary>
		public DataLayerBase GetObjectWithPrimary(int nPrimary)
		{
			DataLayerBase oFoundObj = null;
			checkSinglePrimaryKey();
			
			for (int nZaehler=0; nZaehler<Count; nZaehler++)
			{
				DataLayerBase oDataLayerBase = (DataLayerBase)InnerList[nZaehler];
				int nPrimaryKeyValue = (int)oDataLayerBase.Values[oDataLayerBase.Table.Primaries[0].Name];

				if (nPrimaryKeyValue == nPrimary)
				{
					oFoundObj = oDataLayerBase;
					break;
				}
			}

			return oFoundObj;
		}
		
		/// <summary>
		/// Removes only the first match; an unknown ID leaves the list unchanged.
		/// </summary>
		public void RemoveObjectWithID(int nID)
		{
			checkSinglePrimaryKey();
			int nDelZaehler=-1;
			
			for(int nZaehler=0; nZaehler<Count; nZaehler++)
			{
				DataLayerBase oDataLayerBase = (DataLayerBase)InnerList[nZaehler];
				int nPrimaryKeyValue = (int)oDataLayerBase.Values[oDataLayerBase.Table.Primaries[0].Name];

				if (nPrimaryKeyValue == nID)
				{
					nDelZaehler = nZaehler;
					break;
				}
			}
			
			if (nDelZaehler > -1)
				InnerList.RemoveAt(nDelZaehler);
		}

		/// <summary>
		/// The base version returns false, which makes SaveRelationsToObject throw before any
		/// database work; an override must return true for the save to proceed.
		/// </summary>
		protected virtual bool SetRelationVariables(DataLayerBase oObj, CollectionBase oColl)
		{
			return false;
		}

		/// <summary>
		/// An empty collection or a null object does nothing, so existing relation rows are then
		/// left untouched; the exception for an unhandled type is raised outside the try and
		/// reaches the caller.
		/// </summary>
		public virtual void SaveRelationsToObject(DataLayerBase oObj)
		{
			if (this.Count > 0)
			{
				if (oObj != null)
				{
					bool bResult = SetRelationVariables(oObj, this);
					if (bResult == false)
						throw (new Exception("Der Objekttyp " + oObj.GetType().ToString() + " ist in der Methode SaveRelationsToObject() der Klasse NE.FrameworkBase.CollectionBase noch nicht ausprogrammiert"));
										
					// Builds "insert into T (RelCol, PK) VALUES (?, " and the loop appends "?);";
					// OleDb parameters are positional, so the first one added binds m_sObjectID
					// and the second the item's key.
					String sInsertString = "insert into " + m_sRelationTab + " (";
					sInsertString += m_sRelColumnName + ", ";
					sInsertString += ((DataLayerBase)InnerList[0]).Table.Primaries[0].Name + ")";
					sInsertString += " VALUES (?, ";
					String sQuery = "delete from " + m_sRelationTab + " where " + m_sRelColumnName + "=?;";
					System.Diagnostics.Trace.WriteLine(sQuery);

					System.Data.OleDb.OleDbConnection oConnection = new System.Data.OleDb.OleDbConnection(oObj.EltaRio.ConnectionString);
					oConnection.Open();

					OleDbCommand oCommand = oConnection.CreateCommand();

					OleDbTransaction oTransaction = oConnection.BeginTransaction();

					try
					{
						//Delete
						oCommand.Transaction = oTransaction;
						oCommand.CommandText = sQuery;
						oCommand.Parameters.AddWithValue("?", m_sObjectID);
						oCommand.ExecuteNonQuery();
						
						// The command is reused from the delete, so its parameters are cleared on
						// each pass before being bound again.
						for(int nZaehler=0; nZaehler<this.Count; nZaehler++)
						{
							DataLayerBase oLayerObj = (DataLayerBase)InnerList[nZaehler];

							String sInsString = sInsertString + "?);";
							System.Diagnostics.Trace.WriteLine(sInsString);

							oCommand.CommandText = sInsString;
							oCommand.Parameters.Clear();
							oCommand.Parameters.AddWithValue("?", m_sObjectID);
							oCommand.Parameters.AddWithValue("?", oLayerObj.Values[oLayerObj.Table.Primaries[0].Name]);
							oCommand.ExecuteNonQuery();
						}

						oTransaction.Commit();
					}
					catch (Exception e)
					{
						// Any failure rolls back the delete and all inserts together, then is
						// logged and written to the console but not rethrown, so the caller sees a
						// normal return.
						try 
						{
							oTransaction.Rollback();
						}
						catch (OleDbException ex)
						{
							if (oTransaction.Connection != null)
							{
								String sMessage = "Fehler in CollectionBase(), SaveRelationsToObject: vom Typ " + ex.GetType() + " ist während des Rollback aufgetreten.";
								oObj.EltaRio.ErrorLogger.LogError(ex, sMessage, sMessage, 13, ErrorType.Error, MessageBoxButtons.OK, null);
							}
						}

						String sMessage1 = "Fehler in CollectionBase(), SaveRelationsToObject: vom Typ " + e.GetType() + " ist aufgetreten.";
						oObj.EltaRio.ErrorLogger.LogError(e, sMessage1, sMessage1, 13, ErrorType.Error, MessageBoxButtons.OK, null);
						Console.WriteLine("An exception of type " + e.GetType() + " was encountered while inserting the data.");
						Console.WriteLine("Neither record was written to database.");
					}
					finally
					{
						oConnection.Close();
					}
				}
			}
		}
		#endregion

		#region Member

		protected String m_sRelationTab="";
		protected String m_sObjectID="";
		protected String m_sRelColumnName="";
		
		#endregion
	}
}
