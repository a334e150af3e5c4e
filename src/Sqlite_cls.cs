/*
 * Wraps SQLite database files through Microsoft.Data.Sqlite: it builds a connection string, tests
 * it, reads query results into a DataTable or DataSet, runs other statements, and inserts rows
 * while returning the new rowid. The standalone methods open a connection per call and close it
 * before returning. The _Trans variants instead run on a connection from Sqlite_BeginTrans, which
 * the caller later passes to Sqlite_Commit_Rollback_Trans to commit or roll back and close.
 * Exceptions are caught and returned through an out parameter, with null or 0 as the result, and
 * parameters are copied into each command by name and value only.
 */
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace NorleLor
{
    public class Sqlite_cls
    {
        /// <summary>
        /// Joins path and file name with a backslash, a Windows path separator, so "C:\data" and
        /// "app.db" give C:\data\app.db. Password is set only when it is not the empty string.
        /// </summary>
        public static SqliteConnectionStringBuilder Get_Sqlite_ConnectionString(string DataBasePath, string DataBaseName, string DatabasePassword)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder();

            if (DatabasePassword != string.Empty)
            {
                connectionStringBuilder.Password = DatabasePassword;
            }

            connectionStringBuilder.DataSource = DataBasePath + "\\" + DataBaseName;

            return connectionStringBuilder;
        }       

        /// <summary>
        /// Tests the settings by opening and closing a connection; a failure returns false, with
        /// the message prefixed by the method name.
        /// </summary>
        public static bool Sqlite_DBConnection(SqliteConnectionStringBuilder connectionStringBuilder, out Exception exception)
        {
            SqliteConnection con = null;
            try
            {
                con = new SqliteConnection(connectionStringBuilder.ConnectionString);
                con.Open();
                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                    con.Dispose();
                    exception = null;
                    return true;
                }
                else
                {
                    exception = new Exception("UNABLE TO OPEN DATABASE");
                    return false;
                }
            }
            catch (Exception ex)
            {
                exception = new Exception("Sqlite_DBConnection:- " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs strQuery as plain text and loads the first result set into a table. A
        /// CommandTimeout of 0 means no timeout.
        /// </summary>
        public static DataTable Sqlite_DataTable(string strQuery, SqliteParameter[] sqlParams, SqliteConnectionStringBuilder connectionStringBuilder, out Exception exception)
        {
            SqliteConnection objConn = null;
            SqliteCommand objCmd = null;
            DataTable objDtTable = null;

            try
            {
                objConn = new SqliteConnection(connectionStringBuilder.ConnectionString);
                objConn.Open();
                objCmd = new SqliteCommand(strQuery, objConn);
                objCmd.CommandTimeout = 0;

                if (sqlParams != null && sqlParams.Length > 0)
                {
                    foreach (SqliteParameter param in sqlParams)
                    {
                        // AddWithValue builds new parameters from the name and value only, so
                        // SqliteType, Size and any other settings on the passed parameters are not
                        // carried over.
                        objCmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                    }
                }

                objDtTable = new DataTable();
                objDtTable.Load(objCmd.ExecuteReader());
                exception = null;
                return objDtTable;
            }
            catch (Exception ex)
            {
                exception = new Exception("Sqlite_DataTable:- " + ex.Message);
                return null;
            }
            finally
            {
                if (objCmd != null)
                {
                    objCmd.Dispose();
                }
                if (objDtTable != null)
                {
                    objDtTable.Dispose();
                }
                if (objConn != null && objConn.State == ConnectionState.Open)
                {
                    objConn.Close();
                }

            }
        }

        /// <summary>
        /// Reads every result set the query text produces into one DataSet, one table per result
        /// set, on a connection opened and closed here.
        /// </summary>
        public static DataSet Sqlite_DataSet(string strQuery, SqliteParameter[] sqlParams, SqliteConnectionStringBuilder connectionStringBuilder, out Exception exception)
        {
            SqliteConnection objConn = null;
            SqliteCommand objCmd = null;
            DataSet objDs = null;
            SqliteDataReader objRdr = null;
            DataTable objDtTable = null;

            try
            {
                objConn = new SqliteConnection(connectionStringBuilder.ConnectionString);
                objConn.Open();
                objCmd = new SqliteCommand(strQuery, objConn);
                objCmd.CommandTimeout = 0;

                if (sqlParams != null && sqlParams.Length > 0)
                {
                    foreach (SqliteParameter param in sqlParams)
                    {
                        objCmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                    }
                }

                objDs = new DataSet();
                objRdr = objCmd.ExecuteReader();

                // DataTable.Load moves the reader to the next result set after loading one and
                // closes the reader when none remain, which is what ends this loop.
                while (objRdr.IsClosed == false)
                {
                    objDtTable = new DataTable();
                    objDtTable.Load(objRdr);
                    objDs.Tables.Add(objDtTable);

                    if (objDtTable != null)
                    {
                        objDtTable.Dispose();
                    }
                }

                exception = null;
                return objDs;
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
            finally
            {
                if (objCmd != null)
                {
                    objCmd.Dispose();
                }
                if (objRdr != null)
                {
                    objRdr.Dispose();
                }
                if (objDs != null)
                {
                    objDs.Dispose();
                }
                if (objConn != null && objConn.State == ConnectionState.Open)
                {
                    objConn.Close();
                }

            }
        }

        /// <summary>
        /// Runs any statement text and ignores the value ExecuteScalar returns, so 1 only means
        /// that no exception occurred; an UPDATE matching no rows still returns 1.
        /// </summary>
        public static int Sqlite_UpdateQuery(string strQuery, SqliteParameter[] sqlParams, SqliteConnectionStringBuilder connectionStringBuilder, out Exception exception)
        {
            SqliteConnection objConn = null;
            SqliteCommand objCmd = null;
            try
            {
                objConn = new SqliteConnection(connectionStringBuilder.ConnectionString);
                objConn.Open();
                objCmd = new SqliteCommand(strQuery, objConn);
                objCmd.CommandTimeout = 0;

                if (sqlParams != null && sqlParams.Length > 0)
                {
                    foreach (SqliteParameter param in sqlParams)
                    {
                        objCmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                    }
                }

                objCmd.ExecuteScalar();
                exception = null;
                return 1;
            }
            catch (Exception ex)
            {
                exception = ex;
                return 0;
            }
            finally
            {
                if (objCmd != null)
                {
                    objCmd.Dispose();
                }
                if (objConn != null && objConn.State == ConnectionState.Open)
                {
                    objConn.Close();
                }
            }
        }

        /// <summary>
        /// Returns the rowid of the last row inserted by strQuery, or 0 with the exception set. In
        /// that case the transaction is rolled back, so no row from this call remains.
        /// </summary>
        public static long Sqlite_InsertQuery(string strQuery, SqliteParameter[] sqlParams, SqliteConnectionStringBuilder connectionStringBuilder, out Exception exception)
        {
            SqliteConnection SqliteConn = null;
            SqliteCommand SqliteCmd = null;
            SqliteTransaction SqliteTrans = null;
            long result = 0;
            try
            {

                // last_insert_rowid is kept per connection, so the select shares this command,
                // connection and transaction. strQuery must end in ';' to make the two texts
                // separate statements: "INSERT INTO t(a) VALUES (@a);" becomes that text followed
                // by "select last_insert_rowid();".
                strQuery = strQuery + "select last_insert_rowid();";
                SqliteConn = new SqliteConnection(connectionStringBuilder.ConnectionString);
                SqliteConn.Open();
                SqliteTrans = SqliteConn.BeginTransaction();

                SqliteCmd = new SqliteCommand(strQuery, SqliteConn);
                SqliteCmd.CommandTimeout = 0;
                SqliteCmd.CommandType = CommandType.Text;
                SqliteCmd.Transaction = SqliteTrans;

                if (sqlParams != null && sqlParams.Length > 0)
                {
                    foreach (SqliteParameter param in sqlParams)
                    {
                        SqliteCmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                    }
                }

                object objValue = null;
                if (SqliteCmd != null)
                {
                    // The INSERT produces no rows, so the scalar is the first column of the
                    // select's single row.
                    objValue = SqliteCmd.ExecuteScalar();
                }

                if (objValue != null)
                {
                    // SQLite integers come back as Int64, which matches the cast; a null result
                    // leaves result at 0.
                    result = (long)objValue;
                }

                SqliteTrans.Commit();
                exception = null;
                return result;
            }
            catch (Exception ex)
            {
                if (SqliteTrans != null)
                {
                    SqliteTrans.Rollback();
                }

                exception = ex;
                return 0;
            }
            finally
            {
                if (SqliteCmd != null)
                {
                    SqliteCmd.Dispose();
                }

                if (SqliteTrans != null)
                {
                    SqliteTrans.Dispose();
                }

                if (SqliteConn != null)
                {
                    if (SqliteConn.State == ConnectionState.Open)
                    {
                        SqliteConn.Close();
                    }

                    SqliteConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens a connection and starts a transaction on it. The caller passes the connection to
        /// the _Trans methods and finishes with Sqlite_Commit_Rollback_Trans. Both outs are null
        /// when opening or starting fails.
        /// </summary>
        public static void Sqlite_BeginTrans(out SqliteConnection SqliteConn, SqliteConnectionStringBuilder connectionStringBuilder, out SqliteTransaction SqliteTrans, out Exception exception)
        {
            try
            {
                SqliteConn = new SqliteConnection(connectionStringBuilder.ConnectionString);
                SqliteConn.Open();
                SqliteTrans = SqliteConn.BeginTransaction();
                exception = null;
            }
            catch (Exception ex)
            {
                SqliteConn = null;
                SqliteTrans = null;
                exception = ex;
            }
        }

        /// <summary>
        /// Unlike Sqlite_InsertQuery, no rowid select is appended, so strQuery must produce the id
        /// itself; Convert.ToInt64 turns a null scalar into 0. The caller's connection is left
        /// open.
        /// </summary>
        public static long Sqlite_InsertQuery_Trans(string strQuery, SqliteParameter[] sqlParams, SqliteConnection objSqliteConn, out Exception exception)
        {
            SqliteCommand SqliteCmd = null;
            long result = 0;
            try
            {
                // CreateCommand sets the command's Transaction to the connection's current one,
                // which Microsoft.Data.Sqlite requires while a transaction is open on that
                // connection.
                SqliteCmd = objSqliteConn.CreateCommand();
                SqliteCmd.CommandText = strQuery;
                SqliteCmd.CommandTimeout = 0;
                if (sqlParams != null && sqlParams.Length > 0)
                {
                    foreach (SqliteParameter param in sqlParams)
                    {
                        SqliteCmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                    }
                }

                if (SqliteCmd != null)
                {
                    result = Convert.ToInt64(SqliteCmd.ExecuteScalar());
                }

                exception = null;
                return result;
            }
            catch (Exception ex)
            {
                exception = ex;
                return 0;
            }
            finally
            {
                if (SqliteCmd != null)
                {
                    SqliteCmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Same contract as Sqlite_UpdateQuery, returning 1 on success and 0 on an exception, but
        /// it runs on the caller's connection and its open transaction and leaves that connection
        /// open.
        /// </summary>
        public static int Sqlite_UpdateQuery_Trans(string strQuery, SqliteParameter[] sqlParams, SqliteConnection objSqliteConn, out Exception exception)
        {
            SqliteCommand SqliteCmd = null;
            try
            {
                SqliteCmd = objSqliteConn.CreateCommand();
                SqliteCmd.CommandText = strQuery;
                SqliteCmd.CommandTimeout = 0;
                if (sqlParams != null && sqlParams.Length > 0)
                {
                    foreach (SqliteParameter param in sqlParams)
                    {
                        SqliteCmd.Parameters.AddWithValue(param.ParameterName, param.Value);
                    }
                }
                SqliteCmd.ExecuteScalar();
                exception = null;
                return 1;
            }
            catch (Exception ex)
            {
                exception = ex;
                return 0;
            }
            finally
            {
                if (SqliteCmd != null)
                {
                    SqliteCmd.Dispose();
                }
            }
        }

        /// <summary>
        /// "C" commits and any other value rolls back. The finally closes the connection and
        /// disposes the transaction even when Commit or Rollback throws, so neither can be used
        /// again after this call.
        /// </summary>
        public static void Sqlite_Commit_Rollback_Trans(SqliteConnection SqliteConn, SqliteTransaction SqliteTrans, string strTransType, out Exception exception)
        {
            try
            {
                if (strTransType == "C")
                {
                    SqliteTrans.Commit();
                }
                else
                {
                    SqliteTrans.Rollback();
                }
                exception = null;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                if (SqliteConn != null)
                {
                    if (SqliteConn.State == ConnectionState.Open)
                    {
                        SqliteConn.Close();
                    }
                }

                if (SqliteTrans != null)
                {
                    SqliteTrans.Dispose();
                }
            }
        }
    }
}
