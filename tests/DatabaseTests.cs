/*
 * Runs the data layer against a SQLite database file. Messpunkt and Tageswert declare their tables
 * in initialize, and MesspunktCollection names the relation table and its columns. xUnit builds a
 * new DatabaseTests for each test; its constructor points the session at the db test folder,
 * creates the connection and the tables, and inserts one row with ID 41. The tests lean on that
 * row: new Messpunkte are expected to be saved with the keys 42 and then 43, and counts and sums
 * are checked against it. Calls that may show an error box run inside a MessageBoxAnswerer, whose
 * Texts and AllTexts show what would have appeared.
 */
extern alias framework;
using System;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EVDANO.FrameworkBase;
using NorveVel;
using Xunit;
using CollectionBase = EVDANO.FrameworkBase.CollectionBase;

namespace EVDANO.Tests
{
    /// <summary>A caller's table: a Numeric key and Char, Date, Double and Boolean columns.</summary>
    public class Messpunkt : DataLayerBase
    {
        public Messpunkt(EltaRio oSession) : base(oSession)
        {
        }

        protected override void initialize()
        {
            Table.Name = "Messpunkt";
            // ID is the only column built with true, making it the key by which Load, Delete and
            // the collections find a row.
            Table.Columns.Add(new DataColumn("ID", OleDbType.Numeric, true));
            Table.Columns.Add(new DataColumn("Name", OleDbType.Char, false));
            Table.Columns.Add(new DataColumn("Datum", OleDbType.Date, false));
            Table.Columns.Add(new DataColumn("Wert", OleDbType.Double, false));
            Table.Columns.Add(new DataColumn("Aktiv", OleDbType.Boolean, false));
        }

        protected override DataLayerBase CreateInstance(EltaRio oSession)
        {
            return new Messpunkt(oSession);
        }

        protected override CollectionBase CreateCollection()
        {
            return new MesspunktCollection();
        }

        /// <summary>
        /// With bLike true, the values set on this object are matched in part, so Name "Dach" finds
        /// both "Dach" and "Dachboden" in the first test. sOrderBy gives the sort order.
        /// </summary>
        public CollectionBase Suche(bool bLike, string sOrderBy)
        {
            return GetCollection(bLike, sOrderBy, null);
        }

        /// <summary>
        /// The second test shows that Copy takes the stored values rather than unsaved edits. It
        /// also leaves the key at NoValueInt, so the copy saves as a new row.
        /// </summary>
        public Messpunkt Kopie()
        {
            return (Messpunkt)Copy(new Messpunkt(EltaRio));
        }
    }

    /// <summary>A caller's table with a Date key.</summary>
    public class Tageswert : DataLayerBase
    {
        public Tageswert(EltaRio oSession) : base(oSession)
        {
        }

        protected override void initialize()
        {
            Table.Name = "Tageswert";
            Table.Columns.Add(new DataColumn("Tag", OleDbType.Date, true));
            Table.Columns.Add(new DataColumn("Wert", OleDbType.Double, false));
        }

        public Tageswert Kopie()
        {
            return (Tageswert)Copy(new Tageswert(EltaRio));
        }
    }

    /// <summary>Messpunkte of a group; their relation rows go to the table Zuordnung.</summary>
    public class MesspunktCollection : CollectionBase
    {
        protected override bool SetRelationVariables(DataLayerBase oObj, CollectionBase oColl)
        {
            m_sRelationTab = "Zuordnung";
            m_sRelColumnName = "GruppeID";
            // Each relation row pairs this GruppeID, taken from the group object's ID, with the ID
            // of one member of the collection.
            m_sObjectID = oObj.Values["ID"].ToString();
            return true;
        }
    }

    public class DatabaseTests
    {
        /// <summary>
        /// Built once per test instance, before the constructor body gives it a connection.
        /// </summary>
        private readonly EltaRio m_oSession = TestData.Session();

        public DatabaseTests()
        {
            string sFile = Path.Combine(TestData.Folder("db"), "evdano.db");
            m_oSession.SetConnectionString("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sFile);
            m_oSession.DBConnectioCreate();
            Utilities.ExecuteNonQuery("CREATE TABLE Messpunkt (ID INT, Name CHAR(50), Datum DATETIME, Wert DOUBLE, Aktiv BIT)", m_oSession);
            Utilities.ExecuteNonQuery("CREATE TABLE Zuordnung (GruppeID INT, ID INT)", m_oSession);
            // The @Param names are bound by position, so 41, "Halle" and 2.5 land in ID, Name and
            // Wert, while Datum and Aktiv stay NULL.
            Utilities.ExecuteNonQuery(m_oSession, "INSERT INTO Messpunkt (ID, Name, Wert) VALUES (@Param0, @Param1, @Param2)", 41, "Halle", 2.5);
        }

        private Messpunkt neu(string sName, double dWert)
        {
            Messpunkt oPunkt = new Messpunkt(m_oSession);
            oPunkt.Values["Name"] = sName;
            oPunkt.Values["Datum"] = new DateTime(2024, 5, 6, 7, 8, 9);
            oPunkt.Values["Wert"] = dWert;
            oPunkt.Values["Aktiv"] = true;
            return oPunkt;
        }

        [DllImport("libc")]
        private static extern int readlink(string sPath, byte[] abBuffer, int nSize);

        /// <summary>
        /// How many of this process's file descriptors are open on the database file, once the
        /// connections that no one holds are collected.
        /// </summary>
        private int offeneVerbindungen()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The path is built by hand and has to name the same file that TestData.Folder("db")
            // gives, or no descriptor matches and the count stays 0.
            string sFile = Path.Combine(Path.GetTempPath(), "evdano-tests", "db", "evdano.db");
            byte[] ab = new byte[4096];
            // readlink returns the byte count without a terminator, or -1 on error, for example
            // for a descriptor closed after the listing. So only the first n bytes are compared,
            // and failures are not counted.
            return Directory.GetFiles("/proc/self/fd").Count(s => { int n = readlink(s, ab, ab.Length); return n > 0 && Encoding.UTF8.GetString(ab, 0, n) == sFile; });
        }

        private Messpunkt laden(int nID)
        {
            Messpunkt oPunkt = new Messpunkt(m_oSession);
            oPunkt.Values["ID"] = nID;
            return oPunkt.Load() ? oPunkt : null;
        }

        [Fact]
        public void ObjectsAreSavedLoadedChangedFoundAndDeleted()
        {
            Messpunkt oPunkt = neu("Keller", 1.25);
            Assert.True(oPunkt.IsDirty);
            // Row 41 already exists, so the first saved Messpunkt is expected to get 42, and
            // Changed is empty once the object matches its row.
            Assert.True(oPunkt.Save());
            Assert.False(oPunkt.IsNew);
            Assert.Equal(42, oPunkt.Values["ID"]);
            Assert.Empty(oPunkt.Changed);

            Messpunkt oGeladen = laden(42);
            Assert.Equal("Keller", oGeladen.Values["Name"]);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), oGeladen.Values["Datum"]);
            Assert.Equal(1.25, oGeladen.Values["Wert"]);
            Assert.Equal(true, oGeladen.Values["Aktiv"]);

            oGeladen.Values["Name"] = "Dach";
            Assert.Equal(new[] { "Name" }, oGeladen.Changed.Keys);
            // Saving an edit needs the changed column plus the key, which gives 2 entries: Name
            // and ID.
            Assert.Equal(2, oGeladen.NeededForSaving.Count);
            Assert.True(oGeladen.NeededForSaving.ContainsKey("ID"));
            Assert.True(oGeladen.Save());
            Assert.Equal("Dach", laden(42).Values["Name"]);
            Assert.Equal("Halle", laden(41).Values["Name"]);

            Assert.True(neu("Dachboden", 3.0).Save());
            // The names are now Halle, Dach and Dachboden, so sorted descending Halle comes first.
            CollectionBase oAlle = new Messpunkt(m_oSession).Suche(false, "Name DESC");
            Assert.Equal(3, oAlle.Count);
            Assert.Equal("Halle", oAlle.GetObject(0).Values["Name"]);
            Messpunkt oSuche = new Messpunkt(m_oSession);
            oSuche.Values["Name"] = "Dach";
            CollectionBase oGefunden = oSuche.Suche(true, "ID");
            Assert.Equal(2, oGefunden.Count);
            // Ordered by ID, the two partial matches are Dach (42) and Dachboden (43), so index 1
            // holds 43.
            Assert.Equal(43, oGefunden.GetObject(1).Values["ID"]);
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // criteria that match two rows load nothing and leave the object new
                Assert.False(oSuche.Load(true, null));
                Assert.True(oSuche.IsNew);
                Assert.Equal(DataLayerBase.NoValueInt, oSuche.OriginalValues["ID"]);

                // a session without a connection object gets one for each command
                EltaRio oOhne = TestData.Session();
                oOhne.SetConnectionString(m_oSession.ConnectionString);
                Messpunkt oOhneVerbindung = new Messpunkt(oOhne);
                oOhneVerbindung.Values["ID"] = 41;
                Assert.True(oOhneVerbindung.Load());
                Assert.Equal("Halle", oOhneVerbindung.Values["Name"]);
                // No box was shown, neither for the two-row Load nor for the load through a
                // session without a connection object.
                Assert.Empty(oAnswerer.Texts);
            }

            Assert.True(oGeladen.Delete());
            Assert.True(oGeladen.IsDeleted);
            Assert.Null(laden(42));
            // A Messpunkt that was never saved has no stored row, so Delete returns false.
            Assert.False(neu("nie gespeichert", 0).Delete());

            // an edited key deletes the stored row, not the one the new key names
            Messpunkt oDachboden = laden(43);
            oDachboden.Values["ID"] = 41;
            Assert.True(oDachboden.Delete());
            Assert.Null(laden(43));
            Assert.NotNull(laden(41));

            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // Nichts is not a column, so the query fails: Load returns false and the error
                // text reaches the box.
                Assert.False(new Messpunkt(m_oSession).Load(false, "Nichts = 1"));
                Assert.Contains("Datenbankfehler", oAnswerer.AllTexts);
            }
        }

        [Fact]
        public void CloneKeepsTheValuesAndCopyMakesANewObject()
        {
            Messpunkt oPunkt = laden(41);
            oPunkt.Values["Name"] = "Halle 2";
            // Clone keeps both the current and the original values, so the clone counts as dirty,
            // with Name "Halle 2" against the stored "Halle".
            Messpunkt oClone = (Messpunkt)oPunkt.Clone();
            Assert.Equal("Halle 2", oClone.Values["Name"]);
            Assert.Equal("Halle", oClone.OriginalValues["Name"]);
            Assert.True(oClone.IsDirty);

            Messpunkt oKopie = oPunkt.Kopie();
            Assert.Equal("Halle", oKopie.Values["Name"]);
            Assert.Equal(DataLayerBase.NoValueInt, oKopie.Values["ID"]);
            Assert.True(oKopie.IsNew);
            // The copy saves as a new row and gets 42, the key after 41, carrying Wert 2.5 from
            // row 41.
            Assert.True(oKopie.Save());
            Assert.Equal(42, oKopie.Values["ID"]);
            Assert.Equal(2.5, laden(42).Values["Wert"]);

            // a copy of an object with a Date key gets a new key when it is saved
            Utilities.ExecuteNonQuery("CREATE TABLE Tageswert (Tag DATETIME, Wert DOUBLE)", m_oSession);
            Tageswert oTag = new Tageswert(m_oSession);
            oTag.Values["Tag"] = new DateTime(2024, 1, 2);
            oTag.Values["Wert"] = 4.5;
            Assert.True(oTag.Save());
            Assert.True(oTag.Kopie().Save());
            // Two rows with Wert 4.5 show that the copy did not overwrite the first. SQLite
            // returns count(*) as a long, hence 2L.
            Assert.Equal(2L, Utilities.ExecuteScalar("select count(*) from Tageswert where Wert = 4.5", m_oSession));
        }

        [Fact]
        public void CollectionsFindRemoveAndSaveRelations()
        {
            neu("A", 1).Save();
            neu("B", 2).Save();
            CollectionBase oAlle = new Messpunkt(m_oSession).Suche(false, "ID");
            // GetObjectWithPrimary gives null for a key the collection lacks, such as 7 here, or
            // 41 after RemoveObjectWithID.
            Assert.Equal("A", oAlle.GetObjectWithPrimary(42).Values["Name"]);
            Assert.Null(oAlle.GetObjectWithPrimary(7));
            oAlle.RemoveObjectWithID(41);
            Assert.Equal(2, oAlle.Count);
            Assert.Null(oAlle.GetObjectWithPrimary(41));

            Messpunkt oGruppe = laden(41);
            Utilities.ExecuteNonQuery(m_oSession, "INSERT INTO Zuordnung (GruppeID, ID) VALUES (@Param0, @Param1)", 41, 99);
            // The collection now holds 42 and 43. Saving the relations for group 41 replaces its
            // row for 99, leaving two rows whose IDs add up to 42 + 43 = 85.
            oAlle.SaveRelationsToObject(oGruppe);
            Assert.Equal(2L, Utilities.ExecuteScalar("select count(*) from Zuordnung where GruppeID=41", m_oSession));
            Assert.Equal(85L, Utilities.ExecuteScalar("select sum(ID) from Zuordnung", m_oSession));

            // a failing insert rolls the whole set back
            Utilities.ExecuteNonQuery("DROP TABLE Zuordnung", m_oSession);
            Utilities.ExecuteNonQuery("CREATE TABLE Zuordnung (GruppeID INT, ID INT CHECK (ID < 43))", m_oSession);
            Utilities.ExecuteNonQuery(m_oSession, "INSERT INTO Zuordnung (GruppeID, ID) VALUES (@Param0, @Param1)", 41, 1);
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
                oAlle.SaveRelationsToObject(oGruppe);
            Assert.Equal(1L, Utilities.ExecuteScalar("select sum(ID) from Zuordnung", m_oSession));
        }

        [Fact]
        public void DBMgrWorksWithAndWithoutTheSessionConnection()
        {
            EltaRio oOhne = TestData.Session();
            oOhne.SetConnectionString(m_oSession.ConnectionString);
            // This session never had DBConnectioCreate called, yet DBMgr still runs the query.
            // SQLite returns max(ID) as a long, hence 41L.
            Assert.Equal(41L, new DBMgr(oOhne).ExecuteScalar("select max(ID) from Messpunkt"));
            // closing the reader closes the connection that ExecuteReader opened
            int nOffen = offeneVerbindungen();
            OleDbDataReader oOhneReader = new DBMgr(oOhne).ExecuteReader("select Name from Messpunkt");
            Assert.True(oOhneReader.Read());
            Assert.Equal(nOffen + 1, offeneVerbindungen());
            oOhneReader.Close();
            Assert.Equal(nOffen, offeneVerbindungen());

            DBMgr oDB = new DBMgr(m_oSession);
            m_oSession.DBConnectionOpen();
            Assert.Equal(framework::System.Data.ConnectionState.Open, m_oSession.DBConnection.State);
            // Only row 41 exists at this point, so the update touches one row.
            Assert.Equal(1, oDB.ExecuteNonQuery("update Messpunkt set Wert = 3.5"));
            OleDbDataReader oReader = oDB.ExecuteReader("select Wert from Messpunkt");
            Assert.True(oReader.Read());
            Assert.Equal(3.5, oReader["Wert"]);
            oReader.Close();
            // With the session connection opened by DBConnectionOpen, closing a reader leaves it
            // open. An ExecuteScalar after DBConnectionClose leaves it closed.
            Assert.Equal(framework::System.Data.ConnectionState.Open, m_oSession.DBConnection.State);
            m_oSession.DBConnectionClose();
            Assert.Equal(framework::System.Data.ConnectionState.Closed, m_oSession.DBConnection.State);
            Assert.Equal(3.5, oDB.ExecuteScalar("select Wert from Messpunkt"));
            Assert.Equal(framework::System.Data.ConnectionState.Closed, m_oSession.DBConnection.State);

            Assert.Equal(3.5, Utilities.ExecuteScalar("select Wert from Messpunkt", m_oSession));
            using (MessageBoxAnswerer oAnswerer = new MessageBoxAnswerer())
            {
                // a null value keeps its place among the parameters
                Utilities.ExecuteNonQuery(m_oSession, "INSERT INTO Messpunkt (ID, Name, Wert) VALUES (@Param0, @Param1, @Param2)", 50, null, 7.5);
                Assert.Empty(oAnswerer.Texts);
                // Wert is 7.5 only if the null Name kept the second place, so that 7.5 went to the
                // third parameter.
                Assert.Equal(7.5, Utilities.ExecuteScalar("select Wert from Messpunkt where ID = 50", m_oSession));

                // A failing query yields the string "0" instead of throwing, and the error text
                // goes to the box.
                Assert.Equal("0", Utilities.ExecuteScalar("select x from nichts", m_oSession));
                Assert.Contains("Datenbankfehler", oAnswerer.AllTexts);
            }
        }

        [Fact]
        public void TheCacheFollowsSavesAndDeletes()
        {
            // The cache is static, so it is reset here and again at the end to keep other tests
            // from seeing its objects.
            MainObjectCache.InitMainCache();
            MainObjectCache.EltaRio = m_oSession;
            Messpunkt oMuster = new Messpunkt(m_oSession);
            MainObjectCache.AddToCache(oMuster.Suche(false, null), oMuster);
            Assert.Equal("Halle", oMuster.LoadFromCacheByPrimaryKey(41).Values["Name"]);

            Messpunkt oNeu = neu("Keller", 1);
            oNeu.Save();
            // Save puts the saved object itself in the cache, not an equal one. An update of 41
            // likewise replaces the cached entry with the edited object.
            Assert.Same(oNeu, MainObjectCache.GetFromCache(42, oMuster));

            Messpunkt oGeaendert = laden(41);
            oGeaendert.Values["Name"] = "Werkhalle";
            oGeaendert.Save();
            Assert.Same(oGeaendert, MainObjectCache.GetFromCache(41, oMuster));
            Assert.Equal("Werkhalle", MainObjectCache.GetFromCache(41, oMuster).Values["Name"]);

            oGeaendert.Delete();
            // Delete takes the object out of the cache.
            Assert.Null(MainObjectCache.GetFromCache(41, oMuster));
            MainObjectCache.InitMainCache();
        }
    }
}
