using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using NorleLor;
using SqlServerStandIn;
using Xunit;

namespace NorleLor.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once, on a free port of 127.0.0.1, over a copy of its sample
    /// database.
    /// </summary>
    public class StandIn_Fixture
    {
        public const string strUser = "norlelor_test";
        public const string strPassword = "Secret#1";
        public readonly int intPort;

        public StandIn_Fixture()
        {
            // A GUID in the folder name keeps each run on its own database file, so rows from
            // earlier runs never show up.
            string strFolder = Path.Combine(Path.GetTempPath(), "norlelor_standin_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            foreach (string strFile in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "sample")))
            {
                File.Copy(strFile, Path.Combine(strFolder, Path.GetFileName(strFile)));
            }
            // Port 0 lets the listener take any free port, and the field keeps the port that Start
            // reports.
            intPort = StandInServer_cls.Start(0, strUser, strPassword, strFolder);
        }
    }

    public class SQL_Tests : IClassFixture<StandIn_Fixture>
    {
        private readonly StandIn_Fixture objStandIn;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own item name while the
        /// fixture and its database stay shared; the row counts and sums below only see that test's
        /// rows.
        /// </summary>
        private readonly string strName = "item_" + Guid.NewGuid().ToString("N");

        public SQL_Tests(StandIn_Fixture objFixture)
        {
            objStandIn = objFixture;
        }

        private SqlConnectionStringBuilder Builder(string strPassword = StandIn_Fixture.strPassword)
        {
            Exception exception;
            SqlConnectionStringBuilder objBuilder = SQL_cls.Get_SQL_ConnectionString("S", "127.0.0.1", "items", StandIn_Fixture.strUser, strPassword, out exception, objStandIn.intPort.ToString());
            // The stand-in does not encrypt.
            objBuilder.Encrypt = false;
            return objBuilder;
        }

        private static SqlParameter[] AddItemParams(string strName, int intQty)
        {
            return new[]
            {
                new SqlParameter("@name", strName),
                new SqlParameter("@qty", intQty),
                new SqlParameter("@new_id", SqlDbType.Int) { Direction = ParameterDirection.Output },
                new SqlParameter("@message", SqlDbType.NVarChar, 100) { Direction = ParameterDirection.Output },
            };
        }

        private int CountItems()
        {
            Exception exception;
            // Reads through a fresh connection, so it sees only committed rows of this test's
            // name; a failed call gives a null table, and this line then throws.
            return SQL_cls.SQL_DataDatable(Builder(), "dbo.GetItems", new[] { new SqlParameter("@name", strName) }, out exception).Rows.Count;
        }

        [Fact]
        public void ConnectionString_SqlLoginPortsAndIntegratedSecurity()
        {
            Exception exception;
            SqlConnectionStringBuilder objBuilder = SQL_cls.Get_SQL_ConnectionString("S", "db01", "shop", "app", "pw", out exception);
            Assert.Null(exception);
            // Beyond the given values, the builder sets a 300-second connect timeout, a pool of at
            // most 200 and no integrated security.
            Assert.Equal(new object[] { "db01", "shop", "app", "pw", 300, 200, false }, new object[] { objBuilder.DataSource, objBuilder.InitialCatalog, objBuilder.UserID, objBuilder.Password, objBuilder.ConnectTimeout, objBuilder.MaxPoolSize, objBuilder.IntegratedSecurity });
            Assert.Equal("db01,1444", SQL_cls.Get_SQL_ConnectionString("S", "db01", "shop", "app", "pw", out exception, "1444").DataSource);
            // Type "W" asks for Windows login, so user and password may be empty.
            Assert.True(SQL_cls.Get_SQL_ConnectionString("W", "db01", "shop", "", "", out exception).IntegratedSecurity);

            // A user name holding ";" and "=" makes the function return null and an exception
            // whose message starts with the function name.
            Assert.Null(SQL_cls.Get_SQL_ConnectionString("S", "db01", "shop", "x;y=z", "pw", out exception));
            Assert.StartsWith("Get_SQL_ConnectionString:- ", exception.Message);
        }

        [Fact]
        public void DBConnection_OpensAndRefusesWrongPassword()
        {
            Exception exception;
            Assert.True(SQL_cls.SQL_DBConnection(Builder(), out exception));
            Assert.Null(exception);
            Assert.False(SQL_cls.SQL_DBConnection(Builder("wrong"), out exception));
            Assert.StartsWith("SQL_DBConnection:- ", exception.Message);
            Assert.Contains("Login failed", exception.Message);
        }

        [Fact]
        public void DataTableAndExcuteSP_ListRowsAndReuseParameters()
        {
            Exception exception;
            SQL_cls.SQL_Excute_SP_OutPara(Builder(), "dbo.AddItem", AddItemParams(strName, 4), out exception);
            SQL_cls.SQL_Excute_SP_OutPara(Builder(), "dbo.AddItem", AddItemParams(strName, 6), out exception);
            SqlParameter[] arrParams = { new SqlParameter("@name", strName) };

            DataTable objTable = SQL_cls.SQL_DataDatable(Builder(), "dbo.GetItems", arrParams, out exception);
            Assert.Null(exception);
            // Both rows of this test's name come back in insertion order, so the second row holds
            // quantity 6.
            Assert.Equal(2, objTable.Rows.Count);
            Assert.Equal(strName, objTable.Rows[0]["name"]);
            Assert.Equal(6L, objTable.Rows[1]["qty"]);

            objTable = SQL_cls.SQL_Excute_SP(Builder(), "dbo.GetItems", arrParams, out exception);
            Assert.Null(exception);
            Assert.Equal(2, objTable.Rows.Count);

            Assert.Null(SQL_cls.SQL_DataDatable(Builder(), "dbo.NoSuchProc", null, out exception));
            Assert.Contains("Could not find stored procedure 'dbo.NoSuchProc'", exception.Message);
            Assert.Null(SQL_cls.SQL_Excute_SP(Builder(), "dbo.NoSuchProc", null, out exception));
            Assert.NotNull(exception);
        }

        [Fact]
        public void DataSet_HoldsBothResultSets()
        {
            Exception exception;
            SQL_cls.SQL_Excute_SP_OutPara(Builder(), "dbo.AddItem", AddItemParams(strName, 5), out exception);
            DataSet objDs = SQL_cls.SQL_DataSet(Builder(), "dbo.GetItemsAndTotals", null, out exception);
            Assert.Null(exception);
            Assert.Equal(2, objDs.Tables.Count);
            // Other tests' items share the database, so the second table is searched for this
            // test's name instead of being counted.
            Assert.Contains(objDs.Tables[1].Rows.Cast<DataRow>(), objRow => (string)objRow["name"] == strName && (long)objRow["total_qty"] == 5);
        }

        [Fact]
        public void ExcuteSPOutPara_ReturnsOutputsAndLeavesCallerConnectionOpen()
        {
            Exception exception;
            using (SqlConnection objConn = new SqlConnection(Builder().ConnectionString))
            {
                objConn.Open();
                // The caller's open connection is passed in, and the library must use it and leave
                // it open, as the next assertions check.
                string[] arrOut = SQL_cls.SQL_Excute_SP_OutPara(Builder(), "dbo.AddItem", AddItemParams(strName, 2), out exception, objConn);
                Assert.Null(exception);
                Assert.True(int.Parse(arrOut[0]) > 0);
                Assert.Equal("Added " + strName, arrOut[1]);
                Assert.Equal(ConnectionState.Open, objConn.State);
            }
            // One row is found through a new connection after the caller's connection was closed,
            // so the added row stayed.
            Assert.Equal(1, CountItems());

            SqlParameter[] arrParams = AddItemParams(strName, 3);
            // Output parameters placed before the inputs make the call return null with this exact
            // message, so they must come after all inputs.
            Assert.Null(SQL_cls.SQL_Excute_SP_OutPara(Builder(), "dbo.AddItem", new[] { arrParams[2], arrParams[0], arrParams[1] }, out exception));
            Assert.Equal("intOutPutParametersStart Parameters Error", exception.Message);
        }

        [Fact]
        public void Trans_CommitKeepsRowAndRollbackDiscardsIt()
        {
            // The first pass commits a row with quantity 1 and the second rolls back a row with
            // quantity 2, so the final read must find only the first.
            foreach (string strTransType in new[] { "C", "R" })
            {
                SqlConnection objConn;
                SqlTransaction objTrans;
                Exception exception;
                SQL_cls.SQL_BeginTrans(Builder(), out objConn, out objTrans, out exception);
                Assert.Null(exception);

                string[] arrOut = SQL_cls.SQL_Excute_SP_OutPara(Builder(), "dbo.AddItem", AddItemParams(strName, strTransType == "C" ? 1 : 2), out exception, objConn, SQLTrans: objTrans);
                Assert.Null(exception);
                // Run on the caller's connection, the procedure sees the row not yet committed.
                DataTable objInTrans = SQL_cls.SQL_Excute_SP(Builder(), "dbo.GetItems", new[] { new SqlParameter("@name", strName) }, out exception, objConn, SQLTrans: objTrans);
                Assert.Equal(arrOut[0], objInTrans.Rows[objInTrans.Rows.Count - 1]["id"].ToString());

                SQL_cls.SQL_Commit_Rollback_Trans(objConn, objTrans, strTransType, out exception);
                Assert.Null(exception);
                // Committing or rolling back also closes the connection the transaction was begun
                // on.
                Assert.Equal(ConnectionState.Closed, objConn.State);
            }

            Exception exceptionRead;
            DataTable objTable = SQL_cls.SQL_DataDatable(Builder(), "dbo.GetItems", new[] { new SqlParameter("@name", strName) }, out exceptionRead);
            Assert.Single(objTable.Rows);
            Assert.Equal(1L, objTable.Rows[0]["qty"]);
        }
    }
}
