/*
 * These xUnit tests exercise a SQLite helper class that reports failures through an out Exception
 * and a sentinel return value (0, false or null). The constructor builds a connection string and
 * creates an items table, which most tests then use. Dispose clears the connection pools before
 * deleting the temp folder. The transaction test keeps one caller-held connection open from Begin,
 * through the _Trans queries, to Commit or Rollback.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using NorleLor;
using Xunit;

namespace NorleLor.Tests
{
    public class Sqlite_Tests : IDisposable
    {
        // The library joins path and name with a backslash, so on Linux the file lands in the
        // parent folder as "sub\test.db"; each test gets its own parent folder.
        private readonly string strFolder = Path.Combine(Path.GetTempPath(), "norlelor_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// All helpers in a test share this builder, which points at the "sub\test.db" data source
        /// made in the constructor.
        /// </summary>
        private readonly SqliteConnectionStringBuilder objBuilder;

        public Sqlite_Tests()
        {
            Directory.CreateDirectory(strFolder);
            // On Linux the backslash-joined data source is a plain file name inside strFolder, so
            // the "sub" folder never has to exist.
            objBuilder = Sqlite_cls.Get_Sqlite_ConnectionString(Path.Combine(strFolder, "sub"), "test.db", "");
            Exception exception;
            // Asserting 1 confirms the setup succeeded; the insert, count and read tests depend on
            // this table existing.
            Assert.Equal(1, Sqlite_cls.Sqlite_UpdateQuery("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT NOT NULL, qty INTEGER);", null, objBuilder, out exception));
        }

        public void Dispose()
        {
            // Pooled connections can keep the database file open, so the pools are cleared before
            // the recursive delete removes it.
            SqliteConnection.ClearAllPools();
            Directory.Delete(strFolder, true);
        }

        private long CountRows()
        {
            Exception exception;
            // SQLite returns COUNT(*) as a 64-bit integer, so the boxed value is cast to long; a
            // failed query would give a null table and this indexing would throw.
            return (long)Sqlite_cls.Sqlite_DataTable("SELECT COUNT(*) AS n FROM items", null, objBuilder, out exception).Rows[0]["n"];
        }

        [Fact]
        public void ConnectionString_JoinsWithBackslashAndSetsPassword()
        {
            // The folder "/data" uses forward slashes, yet the expected data source joins it to
            // the name with a backslash.
            Assert.Equal("/data\\app.db", Sqlite_cls.Get_Sqlite_ConnectionString("/data", "app.db", "").DataSource);
            Assert.Equal("", Sqlite_cls.Get_Sqlite_ConnectionString("/data", "app.db", "").Password);
            Assert.Equal("pw", Sqlite_cls.Get_Sqlite_ConnectionString("/data", "app.db", "pw").Password);
        }

        [Fact]
        public void DBConnection_OpensNewFileAndFailsForMissingFolder()
        {
            Exception exception;
            Assert.True(Sqlite_cls.Sqlite_DBConnection(Sqlite_cls.Get_Sqlite_ConnectionString(strFolder, "new.db", ""), out exception));
            Assert.Null(exception);
            // Here the parent folder "none" does not exist, so opening fails and the message
            // starts with the method-name prefix.
            Assert.False(Sqlite_cls.Sqlite_DBConnection(Sqlite_cls.Get_Sqlite_ConnectionString(Path.Combine(strFolder, "none", "sub"), "new.db", ""), out exception));
            Assert.StartsWith("Sqlite_DBConnection:- ", exception.Message);
        }

        [Fact]
        public void DBConnection_EncryptedFileRefusesWrongPassword()
        {
            Exception exception;
            SqliteConnectionStringBuilder objSecret = Sqlite_cls.Get_Sqlite_ConnectionString(strFolder, "secret.db", "right");
            Assert.Equal(1, Sqlite_cls.Sqlite_UpdateQuery("CREATE TABLE t (a INTEGER);", null, objSecret, out exception));
            Assert.True(Sqlite_cls.Sqlite_DBConnection(objSecret, out exception));
            // The same file opened with the wrong password must fail to connect.
            Assert.False(Sqlite_cls.Sqlite_DBConnection(Sqlite_cls.Get_Sqlite_ConnectionString(strFolder, "secret.db", "wrong"), out exception));
            Assert.StartsWith("Sqlite_DBConnection:- ", exception.Message);
            // An empty password on the encrypted file makes the read fail, so the helper returns
            // null.
            Assert.Null(Sqlite_cls.Sqlite_DataTable("SELECT * FROM t", null, Sqlite_cls.Get_Sqlite_ConnectionString(strFolder, "secret.db", ""), out exception));
        }

        [Fact]
        public void UpdateQuery_BadSqlGivesZeroWithException()
        {
            Exception exception;
            // The missing table makes the update fail, giving 0 and a non-null exception.
            Assert.Equal(0, Sqlite_cls.Sqlite_UpdateQuery("UPDATE nowhere SET a = 1", null, objBuilder, out exception));
            Assert.NotNull(exception);
        }

        [Fact]
        public void InsertQuery_ReturnsNewIdsAndWritesNothingOnFailure()
        {
            Exception exception;
            SqliteParameter[] arrParams = { new SqliteParameter("@name", "bolt"), new SqliteParameter("@qty", 3) };
            // The table starts empty and id is an INTEGER PRIMARY KEY, so the first two inserts
            // get ids 1 and 2; the same parameter array is reused for both.
            Assert.Equal(1L, Sqlite_cls.Sqlite_InsertQuery("INSERT INTO items (name, qty) VALUES (@name, @qty);", arrParams, objBuilder, out exception));
            Assert.Equal(2L, Sqlite_cls.Sqlite_InsertQuery("INSERT INTO items (name, qty) VALUES (@name, @qty);", arrParams, objBuilder, out exception));
            Assert.Null(exception);

            // The second statement breaks NOT NULL on name. The count staying at 2 shows that the
            // 'nut' row from the first statement was not kept either.
            Assert.Equal(0L, Sqlite_cls.Sqlite_InsertQuery("INSERT INTO items (name) VALUES ('nut'); INSERT INTO items (name) VALUES (NULL);", null, objBuilder, out exception));
            Assert.NotNull(exception);
            Assert.Equal(2L, CountRows());
        }

        [Fact]
        public void DataTable_FiltersByParameter()
        {
            Exception exception;
            Sqlite_cls.Sqlite_UpdateQuery("INSERT INTO items (name, qty) VALUES ('bolt', 3), ('nut', 5), ('nut', 7);", null, objBuilder, out exception);
            DataTable objTable = Sqlite_cls.Sqlite_DataTable("SELECT qty FROM items WHERE name = @name ORDER BY qty", new[] { new SqliteParameter("@name", "nut") }, objBuilder, out exception);
            Assert.Null(exception);
            // ORDER BY qty fixes the order, so the two 'nut' rows come back as 5 then 7, and
            // 'bolt' is filtered out.
            Assert.Equal(new object[] { 5L, 7L }, new[] { objTable.Rows[0]["qty"], objTable.Rows[1]["qty"] });

            Assert.Null(Sqlite_cls.Sqlite_DataTable("SELECT nothing FROM items", null, objBuilder, out exception));
            Assert.StartsWith("Sqlite_DataTable:- ", exception.Message);
        }

        [Fact]
        public void DataSet_HoldsEachResultSet()
        {
            Exception exception;
            // Each SELECT becomes its own table. The first echoes 42 back as a long, and the UNION
            // ALL in the second yields two rows.
            DataSet objDs = Sqlite_cls.Sqlite_DataSet("SELECT @a AS a; SELECT 'x' AS b UNION ALL SELECT 'y';", new[] { new SqliteParameter("@a", 42) }, objBuilder, out exception);
            Assert.Null(exception);
            Assert.Equal(2, objDs.Tables.Count);
            Assert.Equal(42L, objDs.Tables[0].Rows[0]["a"]);
            Assert.Equal(2, objDs.Tables[1].Rows.Count);
        }

        [Fact]
        public void Trans_CommitKeepsRowsAndRollbackDiscardsThem()
        {
            // The first pass commits and the second rolls back. Each pass inserts a row whose name
            // is its transaction code.
            foreach (string strTransType in new[] { "C", "R" })
            {
                SqliteConnection objConn;
                SqliteTransaction objTrans;
                Exception exception;
                Sqlite_cls.Sqlite_BeginTrans(out objConn, objBuilder, out objTrans, out exception);
                Assert.Null(exception);

                // This SQL selects last_insert_rowid() itself, and the returned id is passed
                // straight to the update below.
                long lngId = Sqlite_cls.Sqlite_InsertQuery_Trans("INSERT INTO items (name, qty) VALUES (@name, 1); SELECT last_insert_rowid();", new[] { new SqliteParameter("@name", strTransType) }, objConn, out exception);
                Assert.Null(exception);
                Assert.Equal(1, Sqlite_cls.Sqlite_UpdateQuery_Trans("UPDATE items SET qty = 9 WHERE id = @id", new[] { new SqliteParameter("@id", lngId) }, objConn, out exception));
                Assert.Null(exception);

                Sqlite_cls.Sqlite_Commit_Rollback_Trans(objConn, objTrans, strTransType, out exception);
                Assert.Null(exception);
                // Commit or rollback also closes the caller's connection.
                Assert.Equal(ConnectionState.Closed, objConn.State);
            }

            Exception exceptionRead;
            DataTable objTable = Sqlite_cls.Sqlite_DataTable("SELECT name, qty FROM items", null, objBuilder, out exceptionRead);
            // Only the committed "C" row survives, carrying qty 9 from the update in its
            // transaction. The insert and update from the "R" pass were both discarded.
            Assert.Single(objTable.Rows);
            Assert.Equal("C", objTable.Rows[0]["name"]);
            Assert.Equal(9L, objTable.Rows[0]["qty"]);
        }
    }
}
