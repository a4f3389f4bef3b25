/*
 * Writes fetched orders into an ERP database reached through DMultiSrc, for OLE DB or Firebird
 * alike. SaveToDatabase checks every needed table and key column before it writes anything. It
 * then handles each header row on its own: it finds or inserts the order, then inserts that
 * order's items and payments with the order's key in their PKey column. Values converts a row to
 * the schema's column types, and Insert and Update build parameterised statements from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using CaldeVio;
using DTOMultiSource;
using MarkplexData;
using PriteLix;

namespace AzGetOrders
{
    public partial class AgOEntity
    {
        /// <summary>
        /// Each order is looked up in the header Table by the column mapped from AmazonOrderId,
        /// with the user's Join and Where as typed; a new order is inserted with its items and
        /// payments (PKey = the order's key), an order already there is left alone or, with update,
        /// updated and its items and payments replaced.
        /// </summary>
        string SaveToDatabase(AmazonDataGetOrdersTables res, bool update, MarkplexGetMappingColumnEntity key)
        {
            // With no header rows there is nothing to save, so no connection is opened and no
            // error is reported.
            if (res.Headers == null)
                return "";
            using (DbConnection cn = DMultiSrc.Connect((DBKind)iERPDataType, ERPConnString))
            {
                cn.Open();
                var tables = new List<Tuple<MarkplexGetMappingEntity, IEnumerable<object>, DataTable>>();
                foreach (var t in new[] { Tuple.Create(HeadersMapping, res.Headers), Tuple.Create(ItemsMapping, res.Items), Tuple.Create(PaymentMapping, res.Payment) })
                {
                    // Item or payment tables with no rows in the whole fetch are skipped, so an
                    // update deletes nothing from them.
                    if (t.Item1 != HeadersMapping && (t.Item2 == null || t.Item2.Count == 0))
                        continue;
                    string tbl = (t.Item1.Table ?? "").Trim();
                    // All checks run before any write, so a missing table or column stops the save
                    // with nothing written.
                    if (!DMultiSrc.TableExists(cn, tbl))
                        return "Table \"" + tbl + "\" doesn't exist (" + DMultiSrc.ErrorMessage + ")";
                    DataTable schema = DMultiSrc.Schema(cn, tbl);
                    // The header needs its Key and the column mapped from AmazonOrderId; items and
                    // payments need their Key and the PKey column that links them to the order.
                    foreach (string c in new[] { t.Item1.Key, t.Item1 == HeadersMapping ? key.ColumnName : t.Item1.PKey })
                        if (string.IsNullOrWhiteSpace(c) || !schema.Columns.Contains(c.Trim()))
                            return "Column \"" + c + "\" doesn't exist in table " + tbl;
                    // The header entry comes first and is never skipped, so it is always
                    // tables[0].
                    tables.Add(Tuple.Create(t.Item1, (IEnumerable<object>)t.Item2, schema));
                }
                string hkey = key.ColumnName.Trim(), errs = "";
                foreach (IDictionary<string, object> order in tables[0].Item2)
                {
                    string orderid = Convert.ToString(order["s__orderid"]);
                    try
                    {
                        // Columns are qualified with the header table name because the user's Join
                        // can bring in other tables, and the user's Where is wrapped in
                        // parentheses so an or inside it can't widen the match.
                        string where = " where " + HeadersMapping.Table.Trim() + "." + hkey + " = " + DMultiSrc.Placeholder(cn, 0)
                            + (string.IsNullOrWhiteSpace(HeadersMapping.Where) ? "" : " and (" + HeadersMapping.Where + ")");
                        DataTable found = DMultiSrc.Select(cn, "select " + HeadersMapping.Table.Trim() + "." + HeadersMapping.Key.Trim() + " from " + HeadersMapping.Table.Trim()
                            + " " + (HeadersMapping.Join ?? "") + where, new[] { DMultiSrc.Parameter(cn, 0, order[hkey]) });
                        object orderkey;
                        if (found.Rows.Count == 0)
                        {
                            // Insert hands back the key it wrote, or null when KeyType 2 leaves
                            // the key to the database.
                            orderkey = Insert(cn, tables[0], order, null);
                            // the identity the database gave the new order
                            if (HeadersMapping.KeyType == 2)
                                orderkey = DMultiSrc.Select(cn, "select " + HeadersMapping.Key.Trim() + " from " + HeadersMapping.Table.Trim() + " where " + hkey + " = " + DMultiSrc.Placeholder(cn, 0),
                                    new[] { DMultiSrc.Parameter(cn, 0, order[hkey]) }).Rows[0][0];
                        }
                        else if (update)
                        {
                            orderkey = found.Rows[0][0];
                            Update(cn, tables[0], order, orderkey);
                            // The order's old items and payments are deleted by PKey, so the
                            // inserts below replace them rather than add to them.
                            foreach (var t in tables.Skip(1))
                                DMultiSrc.Execute(cn, "delete from " + t.Item1.Table.Trim() + " where " + t.Item1.PKey.Trim() + " = " + DMultiSrc.Placeholder(cn, 0), new[] { DMultiSrc.Parameter(cn, 0, orderkey) });
                        }
                        else
                            continue;
                        // Child rows are matched to the order by comparing s__orderid as text, and
                        // each one gets the order's key in its PKey column.
                        foreach (var t in tables.Skip(1))
                            foreach (IDictionary<string, object> row in t.Item2.Where(r => Convert.ToString(((IDictionary<string, object>)r)["s__orderid"]) == orderid))
                                Insert(cn, t, row, orderkey);
                    }
                    catch (Exception e)
                    {
                        // A failing order is reported with its id and the loop moves on;
                        // statements already run for that order are not undone here.
                        errs += (errs == "" ? "" : "\r\n") + "Order " + orderid + ": " + dto.GetExceptionMessage(e);
                    }
                }
                return errs;
            }
        }

        /// <summary>
        /// The row's mapped columns as the table's types.
        /// </summary>
        static Dictionary<string, object> Values(Tuple<MarkplexGetMappingEntity, IEnumerable<object>, DataTable> t, IDictionary<string, object> row)
        {
            var v = new Dictionary<string, object>();
            // Columns gives the mapped names in ColumnNo order; a name is looked up in the row as
            // written but stored trimmed, the form used in the statement's column list.
            foreach (string c in Columns(t.Item1))
            {
                object o = row[c];
                DataColumn col = t.Item3.Columns[c.Trim()];
                // Only a value not already of the column's type is converted: Guid columns parse
                // its text, and others use Convert.ChangeType with the invariant culture, so
                // "12.50" becomes 12.50m for a decimal column on any locale. Nulls and names
                // missing from the schema pass through unchanged.
                if (o != null && col != null && !col.DataType.IsInstanceOfType(o))
                    o = col.DataType == typeof(Guid) ? Guid.Parse(o.ToString()) : Convert.ChangeType(o, col.DataType, System.Globalization.CultureInfo.InvariantCulture);
                v[c.Trim()] = o;
            }
            return v;
        }

        /// <summary>
        /// Inserts a row, filling its Key by KeyType (1 a new Guid, 2 the database's identity, 3
        /// the mapped column) and its PKey with the order's key; returns the row's key, or null for
        /// an identity.
        /// </summary>
        static object Insert(DbConnection cn, Tuple<MarkplexGetMappingEntity, IEnumerable<object>, DataTable> t, IDictionary<string, object> row, object orderkey)
        {
            MarkplexGetMappingEntity m = t.Item1;
            string k = m.Key.Trim();
            Dictionary<string, object> v = Values(t, row);
            if (orderkey != null)
                v[m.PKey.Trim()] = orderkey;
            // KeyType 1 writes a new Guid, as a Guid or as its text to suit the column; KeyType 2
            // drops the column so the database fills it; any other KeyType keeps the mapped value.
            if (m.KeyType == 1)
                v[k] = t.Item3.Columns[k].DataType == typeof(Guid) ? (object)Guid.NewGuid() : Guid.NewGuid().ToString();
            else if (m.KeyType == 2)
                v.Remove(k);
            var cols = v.Keys.ToList();
            DMultiSrc.Execute(cn, "insert into " + m.Table.Trim() + " (" + string.Join(", ", cols) + ") values (" + string.Join(", ", cols.Select((c, i) => DMultiSrc.Placeholder(cn, i))) + ")",
                cols.Select((c, i) => DMultiSrc.Parameter(cn, i, v[c])).ToList());
            return v.ContainsKey(k) ? v[k] : null;
        }

        static void Update(DbConnection cn, Tuple<MarkplexGetMappingEntity, IEnumerable<object>, DataTable> t, IDictionary<string, object> row, object key)
        {
            MarkplexGetMappingEntity m = t.Item1;
            Dictionary<string, object> v = Values(t, row);
            v.Remove(m.Key.Trim());
            var cols = v.Keys.ToList();
            DMultiSrc.Execute(cn, "update " + m.Table.Trim() + " set " + string.Join(", ", cols.Select((c, i) => c + " = " + DMultiSrc.Placeholder(cn, i)))
                + " where " + m.Key.Trim() + " = " + DMultiSrc.Placeholder(cn, cols.Count),
                cols.Select((c, i) => DMultiSrc.Parameter(cn, i, v[c])).Concat(new[] { DMultiSrc.Parameter(cn, cols.Count, key) }).ToList());
        }
    }
}
