// Stand-in for SQL Server, for the tests and the example only: it is not SQL Server. It speaks
// just the part of TDS that SQL_cls uses through Microsoft.Data.SqlClient (pre-login without
// encryption, SQL login, stored procedure calls, begin/commit/rollback) on 127.0.0.1. A procedure
// is the SQLite text <name>.sql in the data folder, run on one SQLite database file there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class StandInServer_cls
    {
        private static readonly byte[] arrCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly byte[] arrTransDescriptor = { 1, 0, 0, 0, 0, 0, 0, 0 };

        private class Param_cls
        {
            public string strName;
            public bool blnOutput;
            public byte bytType;
            public int intMaxLen;
            public object objValue;
        }

        /// <summary>
        /// Usage: SqlServerStandIn PORT USER PASSWORD DATA_FOLDER (port 0 takes a free one).
        /// </summary>
        public static void Main(string[] args)
        {
            int intPort = Start(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + intPort);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs the folder's schema.sql, then serves each connection on a thread of its own.
        /// Returns the port it listens on.
        /// </summary>
        public static int Start(int intPort, string strUser, string strPassword, string strDataFolder)
        {
            using (SqliteConnection objDb = OpenDatabase(strDataFolder))
            using (SqliteCommand objCmd = objDb.CreateCommand())
            {
                objCmd.CommandText = File.ReadAllText(Path.Combine(strDataFolder, "schema.sql"));
                objCmd.ExecuteNonQuery();
            }

            TcpListener objListener = new TcpListener(IPAddress.Loopback, intPort);
            objListener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient objClient = objListener.AcceptTcpClient();
                    new Thread(() => Serve(objClient, strUser, strPassword, strDataFolder)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)objListener.LocalEndpoint).Port;
        }

        private static SqliteConnection OpenDatabase(string strDataFolder)
        {
            SqliteConnection objDb = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(strDataFolder, "standin.db") }.ConnectionString);
            objDb.Open();
            return objDb;
        }

        private static void Serve(TcpClient objClient, string strUser, string strPassword, string strDataFolder)
        {
            using (objClient)
            using (NetworkStream objStream = objClient.GetStream())
            using (SqliteConnection objDb = OpenDatabase(strDataFolder))
            {
                try
                {
                    byte bytType;
                    byte[] arrMessage;
                    bool blnClose = false;
                    while (!blnClose && (arrMessage = ReadMessage(objStream, out bytType)) != null)
                    {
                        MemoryStream objReply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(objReply);
                        BinaryReader r = new BinaryReader(new MemoryStream(arrMessage));
                        switch (bytType)
                        {
                            case 0x12:
                                // Pre-login: one option, ENCRYPTION at offset 6, length 1, value 2 (not supported).
                                w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                                break;
                            case 0x10:
                                blnClose = !Login(arrMessage, w, strUser, strPassword);
                                break;
                            case 0x03:
                                Rpc(r, w, objDb, strDataFolder);
                                break;
                            case 0x0E:
                                TransactionManager(r, w, objDb);
                                break;
                            default:
                                WriteError(w, 50000, "Request type " + bytType + " is not served by the SQL Server stand-in.");
                                WriteDone(w, 0xFD, 0x02, 0);
                                break;
                        }
                        SendMessage(objStream, objReply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] ReadMessage(Stream objStream, out byte bytType)
        {
            MemoryStream objMessage = new MemoryStream();
            byte[] arrHeader = new byte[8];
            do
            {
                if (objStream.ReadAtLeast(arrHeader, 8, false) < 8)
                {
                    bytType = 0;
                    return null;
                }
                bytType = arrHeader[0];
                byte[] arrData = new byte[((arrHeader[2] << 8) | arrHeader[3]) - 8];
                objStream.ReadExactly(arrData);
                objMessage.Write(arrData);
            } while ((arrHeader[1] & 0x01) == 0);
            return objMessage.ToArray();
        }

        private static void SendMessage(Stream objStream, byte[] arrMessage)
        {
            int intOffset = 0;
            for (int intPacket = 1; ; intPacket++)
            {
                int intLength = Math.Min(4088, arrMessage.Length - intOffset);
                bool blnLast = intOffset + intLength == arrMessage.Length;
                objStream.Write(new byte[] { 0x04, (byte)(blnLast ? 1 : 0), (byte)((intLength + 8) >> 8), (byte)(intLength + 8), 0, 51, (byte)intPacket, 0 });
                objStream.Write(arrMessage, intOffset, intLength);
                intOffset += intLength;
                if (blnLast)
                {
                    return;
                }
            }
        }

        private static bool Login(byte[] arrLogin, BinaryWriter w, string strUser, string strPassword)
        {
            // Offsets and lengths in characters, from the start of LOGIN7: user name at 40, password at 44.
            string strLoginUser = Encoding.Unicode.GetString(arrLogin, BitConverter.ToUInt16(arrLogin, 40), BitConverter.ToUInt16(arrLogin, 42) * 2);
            int intPasswordOffset = BitConverter.ToUInt16(arrLogin, 44);
            byte[] arrPassword = new byte[BitConverter.ToUInt16(arrLogin, 46) * 2];
            for (int i = 0; i < arrPassword.Length; i++)
            {
                // The client swapped the nibbles, then XORed with 0xA5; undo in reverse order.
                int intByte = arrLogin[intPasswordOffset + i] ^ 0xA5;
                arrPassword[i] = (byte)((intByte << 4) | (intByte >> 4));
            }

            if (strLoginUser != strUser || Encoding.Unicode.GetString(arrPassword) != strPassword)
            {
                WriteError(w, 18456, "Login failed for user '" + strLoginUser + "'.", 14);
                WriteDone(w, 0xFD, 0x02, 0);
                return false;
            }

            WriteToken(w, 0xE3, b =>
            {
                b.Write((byte)7);
                b.Write((byte)arrCollation.Length);
                b.Write(arrCollation);
                b.Write((byte)0);
            });
            WriteToken(w, 0xAD, b =>
            {
                b.Write((byte)1);
                b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(b, "SqlServerStandIn");
                b.Write(new byte[] { 16, 0, 0, 0 });
            });
            WriteDone(w, 0xFD, 0, 0);
            return true;
        }

        private static void Rpc(BinaryReader r, BinaryWriter w, SqliteConnection objDb, string strDataFolder)
        {
            try
            {
                r.BaseStream.Position = r.ReadUInt32();
                string strProc = ReadUnicode(r, r.ReadUInt16());
                r.ReadUInt16();
                List<Param_cls> lstParams = new List<Param_cls>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    Param_cls objParam = new Param_cls { strName = ReadUnicode(r, r.ReadByte()), blnOutput = (r.ReadByte() & 0x01) != 0, bytType = r.ReadByte() };
                    if (objParam.bytType == 0x26)
                    {
                        objParam.intMaxLen = r.ReadByte();
                        int intLength = r.ReadByte();
                        objParam.objValue = intLength == 0 ? DBNull.Value : intLength == 4 ? (object)r.ReadInt32() : r.ReadInt64();
                    }
                    else if (objParam.bytType == 0xE7)
                    {
                        objParam.intMaxLen = r.ReadUInt16();
                        r.ReadBytes(arrCollation.Length);
                        int intLength = r.ReadUInt16();
                        objParam.objValue = intLength == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(intLength));
                    }
                    else
                    {
                        // SQL Server accepts many more parameter types; here any type other than
                        // int, bigint or nvarchar ends the call with error 50000 from the catch
                        // below.
                        throw new NotSupportedException("Parameter " + objParam.strName + " has a type the SQL Server stand-in does not serve (int, bigint and nvarchar only).");
                    }
                    lstParams.Add(objParam);
                }

                // The procedure name becomes a file name as given, schema prefix included, so
                // dbo.AddItem runs dbo.AddItem.sql; SQL Server would look the procedure up in its
                // catalog instead.
                string strFile = Path.Combine(strDataFolder, strProc + ".sql");
                if (!File.Exists(strFile))
                {
                    WriteError(w, 2812, "Could not find stored procedure '" + strProc + "'.");
                    WriteDone(w, 0xFE, 0x02, 0);
                    return;
                }

                Dictionary<string, object> dicLastRow = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                using (SqliteCommand objCmd = objDb.CreateCommand())
                {
                    objCmd.CommandText = File.ReadAllText(strFile);
                    foreach (Param_cls objParam in lstParams)
                    {
                        objCmd.Parameters.AddWithValue(objParam.strName, objParam.objValue);
                    }

                    using (SqliteDataReader objRdr = objCmd.ExecuteReader())
                    {
                        do
                        {
                            if (objRdr.FieldCount == 0)
                            {
                                continue;
                            }

                            // A column whose first value (or, with no rows, declared type) is an
                            // integer goes back as bigint, any other as nvarchar.
                            byte[] arrTypes = new byte[objRdr.FieldCount];
                            w.Write((byte)0x81);
                            w.Write((ushort)arrTypes.Length);
                            for (int i = 0; i < arrTypes.Length; i++)
                            {
                                // A declared int column therefore reaches the client as a long,
                                // where SQL Server would give an Int32.
                                arrTypes[i] = objRdr.GetFieldType(i) == typeof(long) ? (byte)0x26 : (byte)0xE7;
                                WriteTypeInfo(w, arrTypes[i], arrTypes[i] == 0x26 ? 8 : 8000);
                                WriteBVarChar(w, objRdr.GetName(i));
                            }

                            long lngRows = 0;
                            while (objRdr.Read())
                            {
                                w.Write((byte)0xD1);
                                for (int i = 0; i < arrTypes.Length; i++)
                                {
                                    object objValue = objRdr.GetValue(i);
                                    WriteValue(w, arrTypes[i], 8, objValue);
                                    dicLastRow[objRdr.GetName(i)] = objValue;
                                }
                                lngRows++;
                            }
                            WriteDone(w, 0xFF, 0x10, lngRows);
                        } while (objRdr.NextResult());
                    }
                }

                for (int i = 0; i < lstParams.Count; i++)
                {
                    Param_cls objParam = lstParams[i];
                    if (objParam.blnOutput)
                    {
                        object objValue;
                        // An output parameter gets the value of the same-named column, without the
                        // @, in the last row the procedure text returned, or NULL if there is
                        // none; in SQL Server the procedure sets it by assignment and need return
                        // no row for it.
                        dicLastRow.TryGetValue(objParam.strName.TrimStart('@'), out objValue);
                        w.Write((byte)0xAC);
                        w.Write((ushort)i);
                        WriteBVarChar(w, objParam.strName);
                        w.Write((byte)0x01);
                        WriteTypeInfo(w, objParam.bytType, objParam.intMaxLen);
                        WriteValue(w, objParam.bytType, objParam.intMaxLen, objValue ?? DBNull.Value);
                    }
                }
                // No return status is sent after the call, though SQL Server sends one for each
                // procedure call.
                WriteDone(w, 0xFE, 0, 0);
            }
            catch (Exception ex)
            {
                WriteError(w, 50000, ex.Message);
                WriteDone(w, 0xFE, 0x02, 0);
            }
        }

        private static void TransactionManager(BinaryReader r, BinaryWriter w, SqliteConnection objDb)
        {
            r.BaseStream.Position = r.ReadUInt32();
            int intRequest = r.ReadUInt16();
            // Only begin, commit and rollback are served; other transaction manager requests, such
            // as save points, get error 50000 here.
            string strStatement = intRequest == 5 ? "BEGIN" : intRequest == 7 ? "COMMIT" : intRequest == 8 ? "ROLLBACK" : null;
            try
            {
                if (strStatement == null)
                {
                    throw new NotSupportedException("Transaction request " + intRequest + " is not served by the SQL Server stand-in.");
                }
                using (SqliteCommand objCmd = objDb.CreateCommand())
                {
                    objCmd.CommandText = strStatement;
                    objCmd.ExecuteNonQuery();
                }

                // ENVCHANGE 8 (begin) gives the new descriptor; 9 (commit) and 10 (rollback) the old one.
                WriteToken(w, 0xE3, b =>
                {
                    b.Write((byte)(intRequest == 5 ? 8 : intRequest + 2));
                    if (intRequest != 5)
                    {
                        b.Write((byte)0);
                    }
                    // The descriptor is the same fixed value for every transaction, where SQL
                    // Server hands out a new one each time.
                    b.Write((byte)arrTransDescriptor.Length);
                    b.Write(arrTransDescriptor);
                    if (intRequest == 5)
                    {
                        b.Write((byte)0);
                    }
                });
                WriteDone(w, 0xFD, 0, 0);
            }
            catch (Exception ex)
            {
                WriteError(w, 50000, ex.Message);
                WriteDone(w, 0xFD, 0x02, 0);
            }
        }

        private static string ReadUnicode(BinaryReader r, int intChars)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(intChars * 2));
        }

        private static void WriteBVarChar(BinaryWriter w, string strText)
        {
            w.Write((byte)strText.Length);
            w.Write(Encoding.Unicode.GetBytes(strText));
        }

        private static void WriteToken(BinaryWriter w, byte bytToken, Action<BinaryWriter> actBody)
        {
            MemoryStream objBody = new MemoryStream();
            actBody(new BinaryWriter(objBody));
            w.Write(bytToken);
            w.Write((ushort)objBody.Length);
            w.Write(objBody.ToArray());
        }

        private static void WriteDone(BinaryWriter w, byte bytToken, int intStatus, long lngRows)
        {
            w.Write(bytToken);
            w.Write((ushort)intStatus);
            w.Write((ushort)0);
            w.Write(lngRows);
        }

        private static void WriteError(BinaryWriter w, int intNumber, string strMessage, byte bytClass = 16)
        {
            WriteToken(w, 0xAA, b =>
            {
                b.Write(intNumber);
                b.Write((byte)1);
                b.Write(bytClass);
                b.Write((ushort)strMessage.Length);
                b.Write(Encoding.Unicode.GetBytes(strMessage));
                WriteBVarChar(b, "SqlServerStandIn");
                WriteBVarChar(b, "");
                b.Write(0);
            });
        }

        // UserType 0 and Flags "nullable", then the type: int/bigint (0x26) or nvarchar (0xE7).
        private static void WriteTypeInfo(BinaryWriter w, byte bytType, int intMaxLen)
        {
            w.Write(0u);
            w.Write((ushort)0x01);
            w.Write(bytType);
            if (bytType == 0x26)
            {
                w.Write((byte)intMaxLen);
            }
            else
            {
                w.Write((ushort)intMaxLen);
                w.Write(arrCollation);
            }
        }

        // int/bigint: a length byte (0 for NULL) then the value; nvarchar: a byte count (0xFFFF for
        // NULL) then UTF-16.
        private static void WriteValue(BinaryWriter w, byte bytType, int intMaxLen, object objValue)
        {
            if (bytType == 0x26)
            {
                w.Write((byte)(objValue == DBNull.Value ? 0 : intMaxLen));
                if (objValue == DBNull.Value)
                {
                    return;
                }
                if (intMaxLen == 4)
                {
                    w.Write(Convert.ToInt32(objValue));
                }
                else
                {
                    w.Write(Convert.ToInt64(objValue));
                }
            }
            else if (objValue == DBNull.Value)
            {
                w.Write((ushort)0xFFFF);
            }
            else
            {
                byte[] arrText = Encoding.Unicode.GetBytes(Convert.ToString(objValue, CultureInfo.InvariantCulture));
                w.Write((ushort)arrText.Length);
                w.Write(arrText);
            }
        }
    }
}
