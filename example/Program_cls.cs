/*
 * Runs the library end to end against a local SQLite file and, given enough arguments, a SQL
 * Server reached by SQL login. The SQLite part creates a notes table if needed, inserts two notes
 * with parameters, then reads them back and prints them. The SQL Server part builds a connection
 * string, tests the connection, runs dbo.AddItem with output parameters and lists dbo.GetItems.
 * Each library call reports failure through an out exception, which Report prints after the call,
 * so a failed step does not stop the steps after it.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using NorleLor;

namespace NorleLor.Example
{
    /// <summary>
    /// Calls the library as a caller would and prints what comes back.
    /// Arguments: FOLDER [SQLITE_PASSWORD [SERVER PORT USER PASSWORD]].
    /// </summary>
    public static class Program_cls
    {
        public static void Main(string[] args)
        {
            Exception exception;
            // The file example.db sits in the folder args[0]; the second argument, when given, is
            // the SQLite password, else an empty string is passed.
            SqliteConnectionStringBuilder objSqlite = Sqlite_cls.Get_Sqlite_ConnectionString(args[0], "example.db", args.Length > 1 ? args[1] : "");
            Console.WriteLine("SQLite file: " + objSqlite.DataSource);

            // IF NOT EXISTS lets the program run again on the same file, so each run adds two more
            // notes to those already there.
            Sqlite_cls.Sqlite_UpdateQuery("CREATE TABLE IF NOT EXISTS notes (id INTEGER PRIMARY KEY, text TEXT NOT NULL, written TEXT NOT NULL);", null, objSqlite, out exception);
            Report(exception);
            foreach (string strText in new[] { "first note", "second note" })
            {
                // The time is stored as text from TranslateDateTime, for example "2024-03-07
                // 14:05:09", which FormatDateTime below shows as "07/03/2024 14:05".
                SqliteParameter[] arrParams = { new SqliteParameter("@text", strText), new SqliteParameter("@written", GenFunctions_cls.TranslateDateTime(DateTime.Now)) };
                long lngId = Sqlite_cls.Sqlite_InsertQuery("INSERT INTO notes (text, written) VALUES (@text, @written);", arrParams, objSqlite, out exception);
                Console.WriteLine("Sqlite_InsertQuery: new id " + lngId);
                Report(exception);
            }

            DataTable objNotes = Sqlite_cls.Sqlite_DataTable("SELECT id, text, written FROM notes ORDER BY id", null, objSqlite, out exception);
            Report(exception);
            if (objNotes != null)
            {
                foreach (DataRow objRow in objNotes.Rows)
                {
                    Console.WriteLine("  " + objRow["id"] + " | " + objRow["text"] + " | " + GenFunctions_cls.FormatDateTime(objRow["written"], "dd/MM/yyyy HH:mm"));
                }
            }

            // The SQL Server part needs all six arguments: folder, SQLite password, server, port,
            // user and password; with fewer, the program ends after the notes.
            if (args.Length < 6)
            {
                return;
            }

            // Server and port go in separately, and the builder joins them as "server,port", as
            // the tests show for "db01,1444".
            SqlConnectionStringBuilder objSql = SQL_cls.Get_SQL_ConnectionString("S", args[2], "items", args[4], args[5], out exception, args[3]);
            Report(exception);
            if (objSql == null)
            {
                return;
            }
            // The stand-in does not encrypt, so the client must not ask for encryption.
            objSql.Encrypt = false;
            Console.WriteLine("SQL_DBConnection: " + SQL_cls.SQL_DBConnection(objSql, out exception));
            Report(exception);

            // The two output parameters come last, and arrOut gives their values in the same
            // order: new_id, then message.
            SqlParameter[] arrItem =
            {
                new SqlParameter("@name", "example"),
                new SqlParameter("@qty", 3),
                new SqlParameter("@new_id", SqlDbType.Int) { Direction = ParameterDirection.Output },
                new SqlParameter("@message", SqlDbType.NVarChar, 100) { Direction = ParameterDirection.Output },
            };
            string[] arrOut = SQL_cls.SQL_Excute_SP_OutPara(objSql, "dbo.AddItem", arrItem, out exception);
            Report(exception);
            if (arrOut != null)
            {
                Console.WriteLine("dbo.AddItem: new_id " + arrOut[0] + ", message " + arrOut[1]);
            }

            DataTable objItems = SQL_cls.SQL_DataDatable(objSql, "dbo.GetItems", new[] { new SqlParameter("@name", "example") }, out exception);
            Report(exception);
            if (objItems != null)
            {
                foreach (DataRow objRow in objItems.Rows)
                {
                    Console.WriteLine("  " + objRow["id"] + " | " + objRow["name"] + " | " + objRow["qty"]);
                }
            }
        }

        private static void Report(Exception exception)
        {
            if (exception != null)
            {
                Console.WriteLine("Failed: " + exception.Message);
            }
        }
    }
}
