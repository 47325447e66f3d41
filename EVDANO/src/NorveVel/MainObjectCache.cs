/*
 * Keeps one static, process-wide cache of whole tables, in which a Hashtable maps a table name to
 * a CollectionBase of DataLayerBase objects. InitMainCache must run first; until then every method
 * returns null or does nothing. AddToCache with a collection installs or replaces a table's entry.
 * The single-object AddToCache, UpdateCache and DeleteFromCache only change an entry that already
 * exists, and match objects by their first primary key column as an int. GetFromCache serves only
 * tables with exactly one primary key column.
 */
using System.Collections;
using EVDANO.FrameworkBase;
using CollectionBase = EVDANO.FrameworkBase.CollectionBase;

namespace NorveVel
{
	/// <summary>
	/// This class handles the Cache technique for the NE.FrameworkBase.DataLayerBase
	/// based on the rewritten Zuordnung class
	/// </summary>
	public class MainObjectCache
	{
		/// <summary>
		/// Maps a table name to its cached collection; null until InitMainCache.
		/// </summary>
		private static Hashtable m_oMainObjectHT;
        private static EltaRio m_oSession;

        /// <summary>
        /// Private constructor, so the class is used only through its static members.
        /// </summary>
        private MainObjectCache()
        {
        }

        /// <summary>
        /// initializes the cache service
        /// </summary>
        public static void InitMainCache()
        {
            // Calling this again drops every cached table.
            m_oMainObjectHT = new Hashtable();
        }

        public static EltaRio EltaRio
        {
            set { m_oSession = value; }
        }

        /// <summary>
        /// tries to get a requested object from the cache
        /// * for Caching, especially for the standard lookup tables like Praefix, AnzMessort, ...
        /// * otherwise only sensefull for tables that are only 1 once existend for one EltaRio!
        /// </summary>
        /// <param name="nPrimaryKey">the id</param>
        /// <param name="oObject">an object of the requested table</param>
        /// <returns>the object with the specified pk in the collection or null</returns>
        public static DataLayerBase GetFromCache(int nPrimaryKey, DataLayerBase oObject)
        {
            // Tables with no primary key column or several are never served from the cache.
            if (oObject.Table.Primaries.Count != 1)
                return null;

            if (m_oMainObjectHT == null)
                return null;

            // The as cast yields null both for a table that is not cached and for an entry of
            // another type.
            CollectionBase oObjectCollection = m_oMainObjectHT[oObject.Table.Name] as CollectionBase;

            if (oObjectCollection == null)
                return null;

            DataLayerBase oFoundObject = oObjectCollection.GetObjectWithPrimary(nPrimaryKey);

            if (oFoundObject != null)
                return oFoundObject;

            return null;
        }


        /// <summary>
        /// adds all the objects in the collection to the cache
        /// as a consequence the old values will be deleted
        /// </summary>
        /// <param name="oObjectCollection">the collection to cache</param>
        /// <param name="oObjectBase">an object of the cached table</param>
        public static void AddToCache(CollectionBase oObjectCollection, DataLayerBase oObjectBase)
        {
            if (m_oMainObjectHT == null)
                return;

            // Replaces any earlier collection for this table name.
            m_oMainObjectHT[oObjectBase.Table.Name] = oObjectCollection;
        }


        public static void DeleteFromCache(DataLayerBase oObject)
        {
            if (m_oMainObjectHT == null || m_oMainObjectHT[oObject.Table.Name] == null)
                return;

            CollectionBase oObjectCollection = m_oMainObjectHT[oObject.Table.Name] as CollectionBase;

            if (oObjectCollection != null)
            {

                int index = -1;

                string primaryKeyName = oObject.Table.Primaries[0].Name;
                // Assumes the first primary key column holds an int; the casts throw otherwise.
                int pkValue = (int)oObject.Values[primaryKeyName];

                // Linear scan; only the first object with the same key is removed.
                for (int i = 0; i < oObjectCollection.Count; i++)
                {
                    DataLayerBase o = oObjectCollection.GetObject(i);
                    if ((int)o.Values[primaryKeyName] == pkValue)
                    {
                        index = i;
                        break;
                    }
                }


                if (index >= 0)
                    oObjectCollection.RemoveAt(index);
            }

        }

        /// <summary>
        /// add an object to the cache
        /// </summary>
        /// <param name="oObject">the object</param>
        public static void AddToCache(DataLayerBase oObject)
        {
            // The object is added only when its table is already cached, and the collection is not
            // checked for an object with the same key.
            if ((m_oMainObjectHT != null) && (m_oMainObjectHT[oObject.Table.Name] != null))
            {
                CollectionBase oObjectCollection = m_oMainObjectHT[oObject.Table.Name] as CollectionBase;

                if (oObjectCollection != null)
                {
                    oObjectCollection.Add(oObject);                   
                }
            }
        }

        /// <summary>
        /// puts the saved object in the place of the cached one with its key
        /// </summary>
        /// <param name="oObject">the object</param>
		public static void UpdateCache(DataLayerBase oObject)
        {
            if(m_oMainObjectHT == null)
				return;

			object oObjectCollection = m_oMainObjectHT[oObject.Table.Name];

            // The is test also rejects a missing entry, since null is not a CollectionBase.
            if (!(oObjectCollection is CollectionBase))
                return;
            
            CollectionBase oObjectCollectionBase = oObjectCollection as CollectionBase;
            if(oObjectCollectionBase != null)
			{

                DataLayerBase oFoundObject = null;

                string primaryKeyName = oObject.Table.Primaries[0].Name;
                int pkValue = (int)oObject.Values[primaryKeyName];

                // Replaces the first object with the same key in place; if none matches, the
                // object is not added.
                for (int i = 0; i < oObjectCollectionBase.Count; i++)
                {
                    DataLayerBase  o = oObjectCollectionBase.GetObject(i);
                    if ((int)o.Values[primaryKeyName] == pkValue)
                    {
                        oFoundObject = o;
                        oObjectCollectionBase.UpdateObject(oObject, i);
                        break;
                    }
                }

            }
        }
    }
}
