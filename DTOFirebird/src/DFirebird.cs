/*
 * Wraps the Firebird ADO.NET client so callers can load query results into DataTables, write
 * edited tables back, check whether a table exists and run non-query commands on a connection they
 * supply. Each Select overload stores its SQL text, and any parameters, in the table's
 * ExtendedProperties. SaveChanges reads them back to rebuild the same select, from which the
 * command builder derives the write statements, so a table must come from Select before it can be
 * saved. ErrorMessage is static state shared by all callers and is set only by TableExists.
 */
using System;
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using CaldeVio;

namespace DTOFirebird
{
    public class DFirebird
    {


        public static string ConnString = "";
        public static string ErrorMessage = "";


        /// <summary>
        /// Loads the schema before the data so that column types and constraints exist on the
        /// table. A non-empty Key must name a returned column, and it becomes the single-column
        /// primary key that lets the table be saved later.
        /// </summary>
        public static DataTable Select(FbConnection cn, string Command, string Key = "")
        {
            using (FbCommand Cmd = new FbCommand(Command))
            {
                DataTable Tbl = new DataTable();
                // A timeout of zero places no time limit on the query.
                Cmd.CommandTimeout = 0;
                Cmd.Connection = cn;
                using (FbDataAdapter Adp = new FbDataAdapter(Cmd))
                {
                    Adp.FillSchema(Tbl, SchemaType.Mapped);
                    Adp.Fill(Tbl);
                    // SaveChanges needs this entry; without it the table cannot be written back.
                    Tbl.ExtendedProperties.Add("SelectCommand", Command);
                    if (Key != "")
                    {
                        Tbl.PrimaryKey = new DataColumn[] { Tbl.Columns[Key] };
                    }
                    return Tbl;
                }
            }
        }

        /// <summary>
        /// Each inner array is a pair: element 0 is the parameter name, cast to string, and element
        /// 1 is its value.
        /// </summary>
        public static DataTable Select(FbConnection cn, string Command, object[][] Parameters, string Key = "")
        {
            using (FbCommand Cmd = new FbCommand(Command))
            {
                DataTable Tbl = new DataTable();
                Cmd.CommandTimeout = 0;
                Cmd.Connection = cn;
                foreach (object[] Par in Parameters)
                {
                    Cmd.Parameters.AddWithValue((string)Par[0], Par[1]);
                }
                using (FbDataAdapter Adp = new FbDataAdapter(Cmd))
                {
                    Adp.FillSchema(Tbl, SchemaType.Mapped);
                    Adp.Fill(Tbl);
                    Tbl.ExtendedProperties.Add("SelectCommand", Command);
                    // The array itself is stored, so SaveChanges binds the same parameter values
                    // again when it rebuilds the select.
                    Tbl.ExtendedProperties.Add("SelectParameters", Parameters);
                    if (Key != "")
                    {
                        Tbl.PrimaryKey = new DataColumn[] { Tbl.Columns[Key] };
                    }
                    return Tbl;
                }
            }
        }

        /// <summary>
        /// Same flow as the pair-array overload, but each parameter comes from a
        /// DataAccessParameter's name and value.
        /// </summary>
        public static DataTable Select(FbConnection cn, string Command, IEnumerable<DataAccessParameter> Parameters, string Key = "")
        {
            using (FbCommand Cmd = new FbCommand(Command))
            {
                DataTable Tbl = new DataTable();
                Cmd.CommandTimeout = 0;
                Cmd.Connection = cn;
                foreach (DataAccessParameter Par in Parameters)
                {
                    Cmd.Parameters.AddWithValue(Par.ParameterName, Par.Value);
                }
                using (FbDataAdapter Adp = new FbDataAdapter(Cmd))
                {
                    Adp.FillSchema(Tbl, SchemaType.Mapped);
                    Adp.Fill(Tbl);
                    Tbl.ExtendedProperties.Add("SelectCommand", Command);
                    // The enumerable itself is stored, and SaveChanges enumerates it again later,
                    // so it must still give the same parameters at save time.
                    Tbl.ExtendedProperties.Add("SelectParameters", Parameters);
                    if (Key != "")
                    {
                        Tbl.PrimaryKey = new DataColumn[] { Tbl.Columns[Key] };
                    }
                    return Tbl;
                }
            }
        }

        /// <summary>
        /// Rebuilds the adapter from the stored select text and parameters. The command builder
        /// then supplies insert, update and delete commands, and Update writes the table's added,
        /// changed and deleted rows.
        /// </summary>
        public static void SaveChanges(FbConnection cn, DataTable Table)
        {
            using (FbCommand Cmd = new FbCommand(Table.ExtendedProperties["SelectCommand"].ToString()))
            {
                Cmd.CommandTimeout = 0;
                Cmd.Connection = cn;
                using (FbDataAdapter Adp = new FbDataAdapter(Cmd))
                {
                    if (Table.ExtendedProperties.ContainsKey("SelectParameters"))
                    {
                        object SelectParameters = Table.ExtendedProperties["SelectParameters"];
                        // The stored object is matched against both parameter shapes that Select
                        // stores; any other type is ignored and no parameters are bound.
                        if (SelectParameters is object[][])
                        {
                            foreach (object[] Par in (object[][])SelectParameters)
                            {
                                Cmd.Parameters.AddWithValue((string)Par[0], Par[1]);
                            }
                        }
                        else if (SelectParameters is IEnumerable<DataAccessParameter>)
                        {
                            foreach (DataAccessParameter Par in (IEnumerable<DataAccessParameter>)SelectParameters)
                            {
                                Cmd.Parameters.AddWithValue(Par.ParameterName, Par.Value);
                            }
                        }
                    }
                    // The builder attaches to the adapter on creation, so no reference to it has
                    // to be kept.
                    new FbCommandBuilder(Adp);
                    Adp.Update(Table);
                }
            }
        }

        /// <summary>
        /// Returns true when a query against the name succeeds without returning any rows. For
        /// example, dbname "DB" and table " ORDERS " become "DB.ORDERS". On failure, ErrorMessage
        /// holds the reason.
        /// </summary>
        public static bool TableExists(FbConnection cn, string _tbl, string dbname = "")
        {
            if (dbname != "") dbname += ".";
            _tbl = _tbl.Trim();
            using (FbCommand Cmd = new FbCommand())
            {
                // ErrorMessage is cleared first, so after a true result it is empty rather than
                // left over from an earlier call.
                ErrorMessage = "";
                if (!IsPlainIdentifier(dbname + _tbl))
                {
                    ErrorMessage = "Invalid table name";
                    return false;
                }
                Cmd.CommandText = "Select * from ";
                // The condition 1=2 is never true, so the query checks the name without reading
                // any rows.
                Cmd.CommandText += dbname + _tbl + " Where 1=2";
                Cmd.Connection = cn;
                try
                {
                    Cmd.ExecuteScalar();
                }
                catch (Exception e)
                {
                    ErrorMessage = e.Message;
                    return false;
                }
                return true;
            } // Using
        }

        /// <summary>
        /// Accepts only letters, digits, '_', '$' and '.'. An empty string returns false, because
        /// the loop finds nothing to reject and the length test fails.
        /// </summary>
        private static bool IsPlainIdentifier(string name)
        {
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '$' && c != '.') return false;
            }
            return name.Length > 0;
        }

        public static void Execute(FbConnection cn, string Command)
        {
            using (FbCommand Cmd = new FbCommand(Command))
            {
                Cmd.CommandTimeout = 0;
                Cmd.Connection = cn;
                Cmd.CommandType = CommandType.Text;
                Cmd.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Each row describes one parameter. Column 0 is the name, 1 the value, 2 a DbType, 3 the
        /// size and 4 the direction, and a null in columns 2 to 4 leaves that setting as it is. The
        /// array needs at least five columns. For example, {"ID", 5, DbType.Int32, null, null}
        /// binds ID as an Int32 with value 5.
        /// </summary>
        public static void Execute(FbConnection cn, string Command, object[,] _Parameters, CommandType _CTp)
        {
            using (FbCommand Cmd = new FbCommand(Command))
            {
                if (_Parameters != null)
                {
                    FbParameter _Prm;
                    for (int i = 0; i < _Parameters.GetLength(0); i++)
                    {
                        _Prm = new FbParameter();
                        _Prm.ParameterName = (string)_Parameters[i, 0];
                        if (_Parameters[i, 2] != null) { _Prm.DbType = (DbType)(_Parameters[i, 2]); }
                        if (_Parameters[i, 3] != null) { _Prm.Size = (int)_Parameters[i, 3]; }
                        if (_Parameters[i, 4] != null) { _Prm.Direction = (ParameterDirection)_Parameters[i, 4]; }
                        // An optional sixth column overrides the DbType from column 2.
                        if (_Parameters.GetLength(1) > 5 && _Parameters[i, 5] != null) { _Prm.DbType = (DbType)(_Parameters[i, 5]); }
                        _Prm.Value = _Parameters[i, 1];
                        Cmd.Parameters.Add(_Prm);
                    }
                }
                Cmd.Connection = cn;
                Cmd.CommandTimeout = 0;
                Cmd.CommandType = _CTp;
                Cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The command type lets the text run as a stored procedure as well as plain SQL.
        /// </summary>
        public static void Execute(FbConnection cn, string Command, IEnumerable<DataAccessParameter> Parameters, CommandType _CTp)
        {
            using (FbCommand Cmd = new FbCommand(Command))
            {
                foreach (DataAccessParameter Par in Parameters)
                {
                    Cmd.Parameters.AddWithValue(Par.ParameterName, Par.Value);
                }
                Cmd.Connection = cn;
                Cmd.CommandTimeout = 0;
                Cmd.CommandType = _CTp;
                Cmd.ExecuteNonQuery();
            }
        }

    }
}
