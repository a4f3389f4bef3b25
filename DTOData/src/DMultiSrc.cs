using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using CaldeVio;
using DTOFirebird;
using EvvaRen;
using FirebirdSql.Data.FirebirdClient;

namespace DTOMultiSource
{
    /// <summary>
    /// The kinds of database the project's own helpers serve (AgOEntity.iERPDataType stores it as
    /// an int).
    /// </summary>
    public enum DBKind
    {
        OleDb = 0,
        Firebird = 1
    }

    /// <summary>
    /// One set of calls over both kinds: each hands on to DFirebird or DOleDb by the connection's
    /// kind.
    /// </summary>
    public static class DMultiSrc
    {
        public static string ErrorMessage = "";

        /// <summary>
        /// That kind's connection, not opened.
        /// </summary>
        public static DbConnection Connect(DBKind type, string connectionString)
        {
            if (type == DBKind.Firebird)
                return new FbConnection(connectionString);
            return new OleDbConnection(connectionString);
        }

        /// <summary>
        /// How the command text names parameter i: OLE DB binds by position.
        /// </summary>
        public static string Placeholder(DbConnection cn, int i)
        {
            return cn is FbConnection ? "@p" + i : "?";
        }

        public static DataAccessParameter Parameter(DbConnection cn, int i, object value)
        {
            return new DataAccessParameter { ParameterName = (cn is FbConnection ? "@p" : "p") + i, Value = value ?? DBNull.Value };
        }

        /// <summary>
        /// The table's columns, with no rows.
        /// </summary>
        public static DataTable Schema(DbConnection cn, string table)
        {
            return Select(cn, "select * from " + table.Trim() + " where 1=2", new DataAccessParameter[0]);
        }

        public static DataTable Select(DbConnection cn, string command, IEnumerable<DataAccessParameter> parameters, string key = "")
        {
            if (cn is FbConnection)
                return DFirebird.Select((FbConnection)cn, command, parameters, key);
            return DOleDb.Select((OleDbConnection)cn, command, parameters, key);
        }

        public static void Execute(DbConnection cn, string command, IEnumerable<DataAccessParameter> parameters)
        {
            if (cn is FbConnection)
                DFirebird.Execute((FbConnection)cn, command, parameters, CommandType.Text);
            else
                DOleDb.Execute((OleDbConnection)cn, command, parameters, CommandType.Text);
        }

        public static bool TableExists(DbConnection cn, string table)
        {
            bool ok = cn is FbConnection ? DFirebird.TableExists((FbConnection)cn, table) : DOleDb.TableExists((OleDbConnection)cn, table);
            ErrorMessage = cn is FbConnection ? DFirebird.ErrorMessage : DOleDb.ErrorMessage;
            return ok;
        }
    }
}
