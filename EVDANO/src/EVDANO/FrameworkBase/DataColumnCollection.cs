/*
 * Typed list of DataColumn objects built on CollectionBase, reached by position or by Name.
 */
using System;
using System.Collections;

namespace EVDANO.FrameworkBase
{
	public class DataColumnCollection: System.Collections.CollectionBase
	{
		public DataColumn this[int index]
		{
			get
			{
				return (DataColumn) InnerList[index];
			}
		}

        /// <summary>
        /// Linear, case-sensitive search. When names repeat, the first column with that name wins,
        /// and null comes back when none matches.
        /// </summary>
        public DataColumn this[string sColName]
        {
            get
            {
                foreach (DataColumn oCol in InnerList)
                    if (oCol.Name == sColName)
                        return oCol;
                return null;
            }
        }
		/// <summary>
		/// Returns the position of the new item.
		/// </summary>
		public int Add(DataColumn oObj) 
		{
			return InnerList.Add(oObj); 
		}
		
		public void Insert(int index, DataColumn oObj) 
		{
			InnerList.Insert(index, oObj);
		}
		
		/// <summary>
		/// Removing an item that is not in the list does nothing.
		/// </summary>
		public void Remove(DataColumn oObj)
		{
			InnerList.Remove(oObj);
		}
		
		public bool Contains(DataColumn oObj) 
		{
			return InnerList.Contains(oObj);
		}

	}

}
