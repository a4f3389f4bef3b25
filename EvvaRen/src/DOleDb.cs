/*
 * Wraps OleDb access in static helpers. Select fills a DataTable from a query and stores the query
 * text and its parameters in the table's ExtendedProperties. SaveChanges reads these back to
 * rebuild an adapter whose generated commands write the table's changes to the source. The Execute
 * overloads run non-query commands, and TableExists probes for a table, leaving any failure text
 * in the shared ErrorMessage. Each method works on a connection supplied by the caller.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Linq;
using CaldeVio;

namespace EvvaRen {
    public static class DOleDb {

        public static string ConnString="";
        /// <summary>
        /// Set only by TableExists, which clears it on each call and fills it with the exception
        /// message when the probe fails. Being static, it is shared by all callers.
        /// </summary>
        public static string ErrorMessage="";
        /// <summary>
        /// FillSchema runs before Fill so the table gets the source's column types and key
        /// information, not only types inferred from values. A non-empty Key then replaces the
        /// primary key with that single column. Only the command text is stored, with no
        /// SelectParameters entry.
        /// </summary>
        public static DataTable Select(OleDbConnection cn, string Command, string Key = "") {
            using (OleDbCommand cmm = new OleDbCommand(Command)) {
                DataTable Tb = new DataTable();
                // Zero makes the command wait without a time limit.
                cmm.CommandTimeout = 0;
                cmm.Connection = cn;
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmm)) {
                    da.FillSchema(Tb, SchemaType.Mapped);
                    da.Fill(Tb);
                    Tb.ExtendedProperties.Add("SelectCommand", Command);
                    if (Key != "") {
                        Tb.PrimaryKey = new DataColumn[] { Tb.Columns[Key] };
                    } 
                    return (Tb);
                }
            }
        }

        /// <summary>
        /// Each inner array holds the parameter name at index 0 and the value at index 1. Values go
        /// in unchanged, without the DateTime trimming the DataAccessParameter overload applies.
        /// OleDb text commands bind by position, so the arrays must follow the order of the ?
        /// placeholders.
        /// </summary>
        public static DataTable Select(OleDbConnection cn, string Command, Object[][] Parameters, string Key = "") {
            using (OleDbCommand cmm = new OleDbCommand(Command)) {
                DataTable Tb = new DataTable();
                cmm.CommandTimeout = 0;
                cmm.Connection = cn;
                foreach (Object[] _Par in Parameters) {
                    cmm.Parameters.AddWithValue((string)_Par[0], _Par[1]);
                }
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmm)) {
                    da.FillSchema(Tb, SchemaType.Mapped);
                    da.Fill(Tb);
                    Tb.ExtendedProperties.Add("SelectCommand", Command);
                    // Stored alongside the command; SaveChanges runs the select again with them.
                    Tb.ExtendedProperties.Add("SelectParameters", Parameters);
                    if (Key != "") {
                        Tb.PrimaryKey = new DataColumn[] { Tb.Columns[Key] };
                    } 
                    return (Tb);
                }
            }
        }

        /// <summary>
        /// Each value passes through _CheckParmVal first. The enumerable itself is stored, so
        /// SaveChanges enumerates the same sequence a second time.
        /// </summary>
        public static DataTable Select(OleDbConnection cn, string Command, IEnumerable<DataAccessParameter> Parameters, string Key = "") {
            using (OleDbCommand cmm = new OleDbCommand(Command)) {
                DataTable Tb = new DataTable();
                cmm.CommandTimeout = 0;
                cmm.Connection = cn;
                foreach (DataAccessParameter _Par in Parameters)
                    cmm.Parameters.AddWithValue(_Par.ParameterName, _CheckParmVal(_Par.Value));
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmm)) {
                    da.FillSchema(Tb, SchemaType.Mapped);
                    da.Fill(Tb);
                    Tb.ExtendedProperties.Add("SelectCommand", Command);
                    Tb.ExtendedProperties.Add("SelectParameters", Parameters);
                    if (Key != "") {
                        Tb.PrimaryKey = new DataColumn[] { Tb.Columns[Key] };
                    } 
                    return (Tb);
                }
            }
        }

        /// <summary>
        /// Null and non-DateTime values come back unchanged. A DateTime is rebuilt from year down
        /// to second, which drops fractions: 10:15:30.750 becomes 10:15:30, and its Kind becomes
        /// Unspecified.
        /// </summary>
        private static object _CheckParmVal(object vl) {
            if (vl == null)
                return vl;
            if (vl.GetType() == typeof(DateTime) || vl.GetType() == typeof(DateTime?)) {
                DateTime val = (DateTime)vl;
                return new DateTime(val.Year, val.Month, val.Day, val.Hour, val.Minute, val.Second);
            } else
                return vl;
        }

        public static void SaveChanges(OleDbConnection cn, DataTable Table) {
            // Table must come from a Select overload, because without a stored SelectCommand the
            // ToString call throws. The select is rebuilt with the same parameters so the command
            // builder can derive its INSERT, UPDATE and DELETE statements from it.
            using (OleDbCommand cmm = new OleDbCommand(Table.ExtendedProperties["SelectCommand"].ToString())) {
                cmm.CommandTimeout = 0;
                cmm.Connection = cn;
                // The select's placeholders get the values Select stored, in the shape it stored them.
                if (Table.ExtendedProperties["SelectParameters"] is Object[][] opars)
                    foreach (Object[] _Par in opars) cmm.Parameters.AddWithValue((string)_Par[0], _Par[1]);
                else if (Table.ExtendedProperties["SelectParameters"] is IEnumerable<DataAccessParameter> dpars)
                    foreach (DataAccessParameter _Par in dpars) cmm.Parameters.AddWithValue(_Par.ParameterName, _CheckParmVal(_Par.Value));
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmm)) {
                    // The builder generates the write commands from the select's metadata, so
                    // updates and deletes need key information among the selected columns.
                    // Square-bracket quoting keeps names with spaces or reserved words valid in
                    // the generated SQL.
                    OleDbCommandBuilder ocb = new OleDbCommandBuilder(da);
                    ocb.QuotePrefix="[";
                    ocb.QuoteSuffix="]";
                    da.Update(Table);
                }
            }
        }


        /// <summary>
        /// The probe query's Where 1=2 returns no rows, so the result only shows whether the query
        /// runs. Any exception, not only a missing table, yields false. A closing bracket in the
        /// name is doubled so it stays inside the quoted identifier. For example, dbname Sales and
        /// table Orders give Select * from Sales.[Orders] Where 1=2.
        /// </summary>
        public static bool TableExists(OleDbConnection cn, string _tbl, string dbname="") {
            if (dbname != "") dbname+=".";
            _tbl = _tbl.Trim();
            using (OleDbCommand cmmd = new OleDbCommand()) {
                cmmd.CommandText = "Select * from ";
                cmmd.CommandText += dbname + "[" + _tbl.Replace("]", "]]") + "] Where 1=2";
                cmmd.Connection = cn;
                ErrorMessage = "";
                try {
                    cmmd.ExecuteScalar();
                } catch (Exception Ex) {
                    ErrorMessage = Ex.Message;
                    return (false);
                }
                return (true);
            }
        }


        public static void Execute(OleDbConnection cn, string Command) {
            using (OleDbCommand cmmd = new OleDbCommand(Command)) {
                cmmd.CommandTimeout = 0;
                cmmd.Connection = cn;
                cmmd.CommandType = CommandType.Text;
                cmmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Row i describes one parameter. Columns 0 to 4 hold name, value, OleDbType, Size and
        /// Direction, and each of the last three is applied only when not null. A DbType is read
        /// from column 5 when the array has more than five columns. A null array runs the command
        /// without parameters.
        /// </summary>
        public static void Execute(OleDbConnection cn, string Command, object[,] _Parameters, CommandType _CTp) {
            using (OleDbCommand cmmd = new OleDbCommand(Command)) {
                if (_Parameters != null) {
                    OleDbParameter Par;
                    for (int i = 0; i < _Parameters.GetLength(0); i++) {
                        Par = new OleDbParameter();
                        Par.ParameterName = (string)_Parameters[i, 0];
                        if (_Parameters[i, 2] != null) Par.OleDbType = (OleDbType)_Parameters[i, 2];
                        if (_Parameters[i, 3] != null) Par.Size = (int)_Parameters[i, 3];
                        if (_Parameters[i, 4] != null) Par.Direction = (ParameterDirection)_Parameters[i, 4];
                        // Setting DbType also resets OleDbType to its mapped type, so column 5
                        // overrides column 2 when both are given.
                        if (_Parameters.GetLength(1) > 5)
                            if (_Parameters[i, 5] != null)
                                Par.DbType = (DbType)_Parameters[i, 5];
                        Par.Value = _Parameters[i, 1];
                        cmmd.Parameters.Add(Par);
                    }
                }
                cmmd.Connection = cn;
                cmmd.CommandTimeout = 0;
                cmmd.CommandType = _CTp;
                cmmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Parameters are added in enumeration order through _CheckParmVal, so DateTime values lose
        /// their fractional seconds. _CTp chooses between text and stored-procedure execution.
        /// </summary>
        public static void Execute(OleDbConnection cn, string Command, IEnumerable<DataAccessParameter> Parameters, CommandType _CTp) {
            using (OleDbCommand cmmd = new OleDbCommand(Command)) {
                foreach (DataAccessParameter _Par in Parameters)
                    cmmd.Parameters.AddWithValue(_Par.ParameterName, _CheckParmVal(_Par.Value));
                cmmd.Connection = cn;
                cmmd.CommandTimeout = 0;
                cmmd.CommandType = _CTp;
                cmmd.ExecuteNonQuery();
            }
        }
    }
}
