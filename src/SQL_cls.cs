/*
 * Wraps SQL Server access through Microsoft.Data.SqlClient: it builds a connection string, tests
 * it, runs stored procedures into a DataTable, a DataSet or an array of output values, and groups
 * several calls in one transaction. Each method catches exceptions raised in its main body and
 * hands them back through an out parameter, returning null, false or nothing as the result. The
 * builder from Get_SQL_ConnectionString is the input of most other methods. A transaction runs as
 * SQL_BeginTrans, then SQL_Excute_SP or SQL_Excute_SP_OutPara with the returned connection and
 * transaction, then SQL_Commit_Rollback_Trans, which ends it and closes that connection.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace NorleLor
{
    public class SQL_cls
    {
        /// <summary>
        /// SourcePort "1433", SQL Server's default port, leaves the server name alone; any other
        /// port is appended after a comma, so server "db01" with "1450" gives "db01,1450".
        /// SQLAuthentication "S" selects a SQL login with user name and password. Any other value
        /// selects Windows integrated security and ignores both. Failures come back as null, with
        /// the message prefixed by the method name.
        /// </summary>
        public static SqlConnectionStringBuilder Get_SQL_ConnectionString(string SQLAuthentication, string SQLServerName, string SQLDatabaseName, string SQLUserName, string SQLPassword, out Exception exception, string SourcePort = "1433")
        {
            string ConnectionString = String.Empty;
            string strDataSource = String.Empty;
            exception = null;
            try
            {
                if (SourcePort == "1433")
                {
                    strDataSource = SQLServerName;
                }
                else
                {
                    strDataSource = SQLServerName + "," + SourcePort;
                }

                if (SQLAuthentication == "S")
                {
                    ConnectionString = "Data Source=" + strDataSource + ";Initial Catalog=" + SQLDatabaseName + ";Persist Security Info=True;User ID=" + SQLUserName + ";password=" + SQLPassword + ";Connect Timeout=300; Max Pool Size=200";
                }
                else
                {
                    ConnectionString = "Data Source=" + strDataSource + ";Initial Catalog=" + SQLDatabaseName + ";Integrated Security=SSPI;persist security info=True;Trusted_Connection=Yes;";
                }

                // The builder parses the string and throws on a malformed one, which the catch
                // turns into the prefixed exception.
                return new SqlConnectionStringBuilder(ConnectionString);
            }
            catch (Exception ex)
            {
                exception = new Exception("Get_SQL_ConnectionString:- " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tests reachability by opening and closing a connection. A failed Open throws and arrives
        /// as false, with the driver's message after the method-name prefix.
        /// </summary>
        public static bool SQL_DBConnection(SqlConnectionStringBuilder connectionStringBuilder_SQL, out Exception exception)
        {
            try
            {
                using (SqlConnection SQLCon = new SqlConnection(connectionStringBuilder_SQL.ConnectionString))
                {
                    SQLCon.Open();
                    if (SQLCon.State == ConnectionState.Open)
                    {
                        SQLCon.Close();
                        SQLCon.Dispose();
                        exception = null;
                        return true;
                    }
                    else
                    {
                        if (SQLCon != null)
                        {
                            SQLCon.Dispose();
                        }
                        exception = new Exception("SQL_DBConnection UNABLE TO OPEN DATABASE");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                exception = new Exception("SQL_DBConnection:- " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs strStoredProc as a stored procedure on a connection opened here and closed when the
        /// using block ends. CommandTimeout 0 means SqlClient waits without a time limit.
        /// </summary>
        public static DataTable SQL_DataDatable(SqlConnectionStringBuilder connectionStringBuilder_SQL, string strStoredProc, SqlParameter[] sqlParams, out Exception exception, int CommandTimeout = 0)
        {
            SqlDataAdapter objSqlDA = null;
            DataTable objDT = null;

            try
            {
                using (SqlConnection SQLConn = new SqlConnection(connectionStringBuilder_SQL.ConnectionString))
                {
                    SQLConn.Open();
                    objSqlDA = new SqlDataAdapter(strStoredProc, SQLConn);
                    objSqlDA.SelectCommand.CommandType = CommandType.StoredProcedure;
                    objSqlDA.SelectCommand.CommandTimeout = CommandTimeout;

                    if (sqlParams != null)
                    {
                        foreach (SqlParameter oParam in sqlParams)
                        {
                            // The caller's SqlParameter objects are added as they are, not copied,
                            // so any output values land in those same objects.
                            objSqlDA.SelectCommand.Parameters.Add(oParam);
                        }
                    }

                    objDT = new DataTable();
                    // Fill into a DataTable loads the first result set the procedure returns.
                    objSqlDA.Fill(objDT);
                    // A SqlParameter can belong to only one command's collection at a time, so
                    // clearing releases the caller's objects for use in a later call.
                    objSqlDA.SelectCommand.Parameters.Clear();
                    exception = null;
                    return objDT;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
            finally
            {
                if (objDT != null)
                {
                    objDT.Dispose();
                }
                if (objSqlDA != null)
                {
                    objSqlDA.Dispose();
                }
            }
        }

        /// <summary>
        /// A caller-supplied connection is used instead of a new one, with its transaction passed as
        /// SQLTrans when it has one.
        /// </summary>
        public static DataTable SQL_Excute_SP(SqlConnectionStringBuilder connectionStringBuilder_SQL, string strStoredProc, SqlParameter[] sqlParams, out Exception exception, SqlConnection SQLConn = null, int CommandTimeout = 0, SqlTransaction SQLTrans = null)
        {
            DataTable objDT = null;
            SqlDataAdapter objSqlDA = null;
            try
            {
                // A new connection is built even when SQLConn is supplied, and it is disposed when
                // the using block ends. The adapter uses it only when SQLConn is null.
                using (SqlConnection SqlCon = new SqlConnection(connectionStringBuilder_SQL.ConnectionString))
                {
                    // The connection is not opened here; Fill opens a closed connection and closes
                    // it again, and leaves an open one open.
                    objSqlDA = new SqlDataAdapter(strStoredProc, SQLConn ?? SqlCon);
                    objSqlDA.SelectCommand.CommandType = CommandType.StoredProcedure;
                    objSqlDA.SelectCommand.CommandTimeout = CommandTimeout;
                    // When SQLConn has a pending transaction, SqlClient refuses to run a command
                    // unless that transaction is set on it; for the new connection, SQLTrans stays
                    // null.
                    objSqlDA.SelectCommand.Transaction = SQLTrans;

                    if (sqlParams != null)
                    {
                        foreach (SqlParameter oParam in sqlParams)
                        {
                            objSqlDA.SelectCommand.Parameters.Add(oParam);
                        }
                    }

                    objDT = new DataTable();
                    objSqlDA.Fill(objDT);
                    objSqlDA.SelectCommand.Parameters.Clear();
                    exception = null;
                    return objDT;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
            finally
            {
                if (objDT != null)
                {
                    objDT.Dispose();
                }
                if (objSqlDA != null)
                {
                    objSqlDA.Dispose();
                }
            }
        }

        /// <summary>
        /// Same steps as SQL_DataDatable, but Fill into a DataSet adds one table for each result
        /// set the procedure returns.
        /// </summary>
        public static DataSet SQL_DataSet(SqlConnectionStringBuilder connectionStringBuilder_SQL, string strStoredProc, SqlParameter[] sqlParams, out Exception exception, int CommandTimeout = 0)
        {
            SqlDataAdapter objSqlDA = null;
            DataSet objDs = null;

            try
            {
                using (SqlConnection SQLConn = new SqlConnection(connectionStringBuilder_SQL.ConnectionString))
                {
                    SQLConn.Open();
                    objSqlDA = new SqlDataAdapter(strStoredProc, SQLConn);
                    objSqlDA.SelectCommand.CommandType = CommandType.StoredProcedure;
                    objSqlDA.SelectCommand.CommandTimeout = CommandTimeout;

                    if (sqlParams != null)
                    {
                        foreach (SqlParameter oParam in sqlParams)
                        {
                            objSqlDA.SelectCommand.Parameters.Add(oParam);
                        }
                    }

                    objDs = new DataSet();
                    objSqlDA.Fill(objDs);
                    objSqlDA.SelectCommand.Parameters.Clear();
                    exception = null;
                    return objDs;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
            finally
            {
                if (objDs != null)
                {
                    objDs.Dispose();
                }
                if (objSqlDA != null)
                {
                    objSqlDA.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the values of the Output parameters as strings, in parameter order, or null with
        /// an exception. A caller-supplied connection is used as is and left open, with its
        /// transaction passed as SQLTrans when it has one; otherwise one is opened and closed here.
        /// </summary>
        public static string[] SQL_Excute_SP_OutPara(SqlConnectionStringBuilder connectionStringBuilder_SQL, string strStoredProc, SqlParameter[] sqlParams, out Exception exception, SqlConnection SQLConn = null, int CommandTimeout = 0, SqlTransaction SQLTrans = null)
        {
            SqlConnection SqlCon = null;
            int paramCount = 0;
            int outParamIndex = 0;
            int paramIndex = 0;
            SqlCommand SqlCmdStoreProc = null;
            SqlDataAdapter objSqlDA = null;
            bool blnConFromCaller = false;
            try
            {
                if (SQLConn == null)
                {
                    SqlCon = new SqlConnection(connectionStringBuilder_SQL.ConnectionString);
                    SqlCon.Open();
                }
                else
                {
                    blnConFromCaller = true;
                    SqlCon = SQLConn;
                }

                objSqlDA = new SqlDataAdapter(strStoredProc, SqlCon);
                objSqlDA.SelectCommand.CommandType = CommandType.StoredProcedure;
                objSqlDA.SelectCommand.CommandTimeout = CommandTimeout;
                SqlCmdStoreProc = objSqlDA.SelectCommand;
                SqlCmdStoreProc.Transaction = SQLTrans;

                paramIndex = 0;

                // The loop records where the first Output-direction parameter sits and counts
                // Output parameters; InputOutput and ReturnValue parameters are not counted. With
                // parameters [in, in, out, out], outParamIndex becomes 2 and paramCount 2.
                if (sqlParams != null)
                {
                    foreach (SqlParameter oParam in sqlParams)
                    {
                        if (oParam.Direction == ParameterDirection.Output)
                        {
                            if (outParamIndex == 0)
                            {
                                outParamIndex = paramIndex;
                            }
                            paramCount = paramCount + 1;
                        }

                        SqlCmdStoreProc.Parameters.Add(oParam);
                        paramIndex = paramIndex + 1;
                    }
                }

                // Output values are written back into the parameter objects once ExecuteNonQuery
                // returns.
                SqlCmdStoreProc.ExecuteNonQuery();

                if (outParamIndex > 0)
                {
                    string[] strOutArray = new string[paramCount];
                    paramIndex = 0;
                    // Reads from outParamIndex to the end of the list, so the output parameters
                    // are expected after all the inputs; in the example, indexes 2 and 3 go to
                    // array slots 0 and 1.
                    for (int i = outParamIndex; i <= SqlCmdStoreProc.Parameters.Count - 1; i++)
                    {
                        // A DBNull value converts to an empty string, as does an empty string
                        // value.
                        if (SqlCmdStoreProc.Parameters[i].Value.ToString() == "")
                        {
                            strOutArray[paramIndex] = "";
                        }
                        else
                        {
                            strOutArray[paramIndex] = SqlCmdStoreProc.Parameters[i].Value.ToString();
                        }
                        paramIndex = paramIndex + 1;
                    }
                    exception = null;
                    return strOutArray;
                }
                else
                {
                    // When outParamIndex stays 0, the call returns null with this exception, after
                    // the procedure has already run.
                    exception = new Exception("intOutPutParametersStart Parameters Error");
                    return null;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return null;
            }
            finally
            {
                if (objSqlDA != null)
                {
                    objSqlDA.Dispose();
                }
                if (SqlCon != null)
                {
                    // Only a connection opened here is closed and disposed; a caller's connection
                    // stays open for the rest of its transaction.
                    if (!blnConFromCaller)
                    {
                        if (SqlCon.State == ConnectionState.Open)
                        {
                            SqlCon.Close();
                        }
                        SqlCon.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Opens a connection and starts a transaction on it, handing both out for SQL_Excute_SP
        /// and SQL_Excute_SP_OutPara calls. The caller owns them until SQL_Commit_Rollback_Trans.
        /// On failure both are null and the exception is set.
        /// </summary>
        public static void SQL_BeginTrans(SqlConnectionStringBuilder connectionStringBuilder_SQL, out SqlConnection SQLConn, out SqlTransaction SQLTrans, out Exception exception)
        {
            SqlConnection _con = null;
            try
            {
                _con = new SqlConnection(connectionStringBuilder_SQL.ConnectionString);
                _con.Open();
                SQLConn = _con;
                SQLTrans = _con.BeginTransaction();
                exception = null;
            }
            catch (Exception ex)
            {
                SQLConn = null;
                SQLTrans = null;
                exception = ex;
            }
        }

        /// <summary>
        /// "C" commits and any other value rolls back. The finally closes the connection and
        /// disposes the transaction even when Commit or Rollback throws, so the pair cannot run
        /// further commands after this call.
        /// </summary>
        public static void SQL_Commit_Rollback_Trans(SqlConnection SQLConn, SqlTransaction SQLTrans, string strTransType, out Exception exception)
        {
            try
            {
                if (strTransType == "C")
                {
                    SQLTrans.Commit();
                }
                else
                {
                    SQLTrans.Rollback();
                }
                exception = null;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                if (SQLConn != null)
                {
                    if (SQLConn.State == ConnectionState.Open)
                    {
                        SQLConn.Close();
                    }
                }

                if (SQLTrans != null)
                {
                    SQLTrans.Dispose();
                }
            }
        }
    }

}
