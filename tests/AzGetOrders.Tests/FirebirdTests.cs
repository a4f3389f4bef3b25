/*
 * Runs DFirebird's helpers and the AgO order run against real Firebird databases. FirebirdDb
 * creates a database with a unique name, applies the given statements and drops it on Dispose.
 * DFirebirdTests opens one connection per test over a two-row table T and covers selects with
 * parameters and keys, SaveChanges, TableExists and parameterised Execute. AgODatabaseTests sets
 * up AgORunner's Cfg to write headers, items and payments into three linked tables. It then checks
 * keys, links, repeated runs, update runs and errors about missing tables and columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CaldeVio;
using DTOFirebird;
using FirebirdSql.Data.FirebirdClient;
using Xunit;
using static AzGetOrders.Tests.Helpers;

namespace AzGetOrders.Tests
{
    /// <summary>
    /// A new database on the Firebird server that .ci/run starts (127.0.0.1:3050, SYSDBA with the
    /// password the package wrote), dropped afterwards.
    /// </summary>
    public class FirebirdDb : IDisposable
    {
        public string ConnString;

        public FirebirdDb(params string[] ddl)
        {
            // The quote in the pattern is optional, so the password is read whether or not it is
            // quoted.
            string pw = Regex.Match(File.ReadAllText("/etc/firebird/3.0/SYSDBA.password"), "ISC_PASSWORD=\"?([^\"\\n]*)").Groups[1].Value;
            // A GUID file name gives each test its own database. Turning pooling off means no
            // connection stays attached after disposal, which the drop needs.
            ConnString = "DataSource=127.0.0.1;Port=3050;Database=/tmp/ago" + Guid.NewGuid().ToString("N") + ".fdb;User=SYSDBA;Password=" + pw + ";Charset=UTF8;Pooling=false";
            FbConnection.CreateDatabase(ConnString);
            // The statements run in order, each on its own connection opened by Query.
            foreach (string s in ddl)
                Query(s);
        }

        public DataTable Query(string sql)
        {
            using (FbConnection cn = new FbConnection(ConnString))
            {
                cn.Open();
                // The check is case-sensitive, so only text starting with lowercase "select"
                // returns a table. Anything else is executed and gives null.
                if (!sql.StartsWith("select"))
                {
                    DFirebird.Execute(cn, sql);
                    return null;
                }
                return DFirebird.Select(cn, sql);
            }
        }

        public void Dispose()
        {
            FbConnection.DropDatabase(ConnString);
        }
    }

    public class DFirebirdTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor, so T and its two rows exist before the
        /// connection opens.
        /// </summary>
        FirebirdDb db = new FirebirdDb("create table T (ID integer not null primary key, NAME varchar(20), AMOUNT numeric(10,2))",
            "insert into T values (1, 'one', 1.50)", "insert into T values (2, 'two', 2.00)");
        FbConnection cn;

        public DFirebirdTests()
        {
            cn = new FbConnection(db.ConnString);
            cn.Open();
        }

        /// <summary>
        /// The connection is disposed first so that it is not attached when the database is
        /// dropped.
        /// </summary>
        public void Dispose()
        {
            cn.Dispose();
            db.Dispose();
        }

        [Fact]
        public void SelectWithAndWithoutParametersAndKey()
        {
            DataTable t = DFirebird.Select(cn, "select * from T order by ID");
            Assert.Equal(2, t.Rows.Count);
            // numeric(10,2) comes back as a decimal, 1.50.
            Assert.Equal(1.50m, t.Rows[0]["AMOUNT"]);
            // Parameters are given as name and value pairs. The last argument names the key
            // column, which is what makes Rows.Find work by NAME.
            t = DFirebird.Select(cn, "select * from T where ID > @id", new object[][] { new object[] { "@id", 1 } }, "NAME");
            Assert.Equal(2, t.Rows.Find("two")["ID"]);
            Assert.Single(t.Rows);
            t = DFirebird.Select(cn, "select NAME from T where NAME = @n", new[] { new DataAccessParameter { ParameterName = "@n", Value = "one" } });
            Assert.Equal("one", t.Rows[0][0]);
            // An empty result still carries the three columns of T.
            t = DFirebird.Select(cn, "select * from T where 1=2");
            Assert.Equal(3, t.Columns.Count);
        }

        [Fact]
        public void SaveChangesInsertsAndUpdates()
        {
            // With ID as the key, SaveChanges updates the changed row 2 and inserts the added row
            // 3.
            DataTable t = DFirebird.Select(cn, "select * from T where ID >= @id", new object[][] { new object[] { "@id", 2 } }, "ID");
            t.Rows[0]["NAME"] = "TWO";
            t.Rows.Add(3, "three", 3.25m);
            DFirebird.SaveChanges(cn, t);
            t = DFirebird.Select(cn, "select * from T where NAME <> @n", new[] { new DataAccessParameter { ParameterName = "@n", Value = "x" } }, "ID");
            // Only row 1 is changed in this second table, to AMOUNT 9, and the asserts show the
            // earlier changes are kept.
            t.Rows.Find(1)["AMOUNT"] = 9m;
            DFirebird.SaveChanges(cn, t);
            DataTable all = db.Query("select ID, NAME, AMOUNT from T order by ID");
            Assert.Equal(new object[] { "one", "TWO", "three" }, all.Rows.Cast<DataRow>().Select(r => r["NAME"]));
            Assert.Equal(9m, all.Rows[0]["AMOUNT"]);
            Assert.Equal(3.25m, all.Rows[2]["AMOUNT"]);
        }

        [Fact]
        public void TableExists()
        {
            // The name is trimmed before the lookup, and success leaves ErrorMessage empty.
            Assert.True(DFirebird.TableExists(cn, " T "));
            Assert.Equal("", DFirebird.ErrorMessage);
            Assert.False(DFirebird.TableExists(cn, "NOPE"));
            Assert.NotEqual("", DFirebird.ErrorMessage);
            // A name with other characters is refused with this message, and the last assert
            // confirms T still exists.
            Assert.False(DFirebird.TableExists(cn, "T; drop table T"));
            Assert.Equal("Invalid table name", DFirebird.ErrorMessage);
            Assert.False(DFirebird.TableExists(cn, " "));
            Assert.True(DFirebird.TableExists(cn, "T"));
        }

        [Fact]
        public void ExecuteWithParameters()
        {
            // Parameters can also come as a two-dimensional array, one row per parameter starting
            // with its name and value. The text "5.5" ends up as 5.5 in the numeric column.
            DFirebird.Execute(cn, "insert into T (ID, NAME, AMOUNT) values (@id, @name, @amount)",
                new object[,] { { "@id", 5, DbType.Int32, null, null, null }, { "@name", "five", null, 20, ParameterDirection.Input, null }, { "@amount", "5.5", null, null, null, DbType.Decimal } }, CommandType.Text);
            DFirebird.Execute(cn, "update T set NAME = @name where ID = @id",
                new List<DataAccessParameter> { new DataAccessParameter { ParameterName = "@name", Value = "uno" }, new DataAccessParameter { ParameterName = "@id", Value = 1 } }, CommandType.Text);
            DataTable t = db.Query("select ID, NAME, AMOUNT from T order by ID");
            Assert.Equal("uno", t.Rows[0]["NAME"]);
            Assert.Equal("five", t.Rows[2]["NAME"]);
            Assert.Equal(5.5m, t.Rows[2]["AMOUNT"]);
        }
    }

    /// <summary>
    /// AgO saving the stand-in's orders into a Firebird database.
    /// </summary>
    public class AgODatabaseTests : AgORunner
    {
        /// <summary>
        /// Each test gets new tables. The asserts show that ORDERS IDs come from the identity
        /// column, ITEMS IDs are GUID text and PAYID is filled from its mapped expression.
        /// </summary>
        FirebirdDb db = new FirebirdDb(
            "create table ORDERS (ID integer generated by default as identity primary key, ORDERID varchar(30), STATUS varchar(10), TOTAL numeric(12,2), CREATED timestamp)",
            "create table ITEMS (ID varchar(36) not null primary key, ORDER_ID integer, SKU varchar(20), QTY integer)",
            "create table PAYMENTS (PAYID varchar(40) not null primary key, ORDER_ID integer, AMOUNT numeric(12,2))");

        public AgODatabaseTests()
        {
            // These settings point the run at this test database through the Firebird kind and its
            // connection string.
            Cfg.iERPSourceType = 2;
            Cfg.iERPDataType = (int)DTOMultiSource.DBKind.Firebird;
            Cfg.ERPConnString = db.ConnString;
            Cfg.HeadersMapping = Mapping("ORDERID", "AmazonOrderId", "STATUS", "OrderStatus", "TOTAL", "OrderTotal_Amount", "CREATED", "PurchaseDate");
            Cfg.HeadersMapping.Table = "ORDERS"; Cfg.HeadersMapping.Key = "ID"; Cfg.HeadersMapping.KeyType = 2;
            // The join condition is never true, so PAYMENTS.PAYID is always null in the joined
            // rows and the where clause keeps every order.
            Cfg.HeadersMapping.Join = "left join PAYMENTS on 1 = 0"; Cfg.HeadersMapping.Where = "PAYMENTS.PAYID is null";
            Cfg.ItemsMapping = Mapping("SKU", "SellerSKU", "QTY", "QuantityOrdered");
            // PKey names the child column that receives the order's ID, and the asserts join
            // ITEMS.ORDER_ID to ORDERS.ID.
            Cfg.ItemsMapping.Table = "ITEMS"; Cfg.ItemsMapping.Key = "ID"; Cfg.ItemsMapping.KeyType = 1; Cfg.ItemsMapping.PKey = "ORDER_ID";
            // PAYID joins the order id and the payment method, for example O1-GC.
            Cfg.PaymentMapping = Mapping("PAYID", "AmazonOrderId + \"-\" + PaymentMethod", "AMOUNT", "Payment_Amount");
            Cfg.PaymentMapping.Table = "PAYMENTS"; Cfg.PaymentMapping.Key = "PAYID"; Cfg.PaymentMapping.KeyType = 3; Cfg.PaymentMapping.PKey = "ORDER_ID";
        }

        /// <summary>
        /// The base cleanup runs first, then the database is dropped.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            db.Dispose();
        }

        /// <summary>
        /// Returns the first column of every row of the query.
        /// </summary>
        object[] Col(string sql)
        {
            return db.Query(sql).Rows.Cast<DataRow>().Select(r => r[0]).ToArray();
        }

        [Fact]
        public void OrdersItemsAndPaymentsAreInsertedAndLinked()
        {
            // f and t give the window as yyyyMMddHHmmss text.
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            // No errors journal file means the run recorded no problems.
            Assert.False(File.Exists(Cfg.ErrorsJournal));
            Assert.Equal(new object[] { "O1", "O2", "O3", "O4", "O5" }, Col("select ORDERID from ORDERS order by ID"));
            // TOTAL keeps the raw amount, 1500.00, because this mapping does not divide by 1000.
            Assert.Equal(new object[] { 1500.00m }, Col("select TOTAL from ORDERS where ORDERID = 'O1'"));
            Assert.Equal(new object[] { new DateTime(2024, 5, 2, 10, 0, 0) }, Col("select CREATED from ORDERS where ORDERID = 'O2'"));
            Assert.Equal(new object[] { "O1A", "O1B", "O1C", "O2D", "O3E", "O4F", "O5G" }, Col("select o.ORDERID || i.SKU from ITEMS i join ORDERS o on o.ID = i.ORDER_ID order by 1"));
            // Every ITEMS key must parse as a GUID.
            Assert.All(Col("select ID from ITEMS"), id => Guid.Parse((string)id));
            Assert.Equal(new object[] { "O1-COD/O1/1000.00", "O1-GC/O1/500.00" }, Col("select p.PAYID || '/' || o.ORDERID || '/' || p.AMOUNT from PAYMENTS p join ORDERS o on o.ID = p.ORDER_ID order by 1"));
        }

        [Fact]
        public void SecondRunLeavesOrdersAndUpdateReplacesItems()
        {
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            // Marking every status lets the later runs show which orders they rewrote.
            db.Query("update ORDERS set STATUS = 'Changed'");
            object[] items = Col("select ID from ITEMS order by ID");
            // A second run over the same window inserts no orders again and keeps the item IDs.
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            Assert.Equal(5, Col("select ORDERID from ORDERS").Length);
            Assert.Equal(items, Col("select ID from ITEMS order by ID"));
            Assert.Equal(new object[] { "Changed" }, Col("select distinct STATUS from ORDERS"));

            // u: the orders updated from 05-10 (O1, O3, O5)
            Run("c={cfg}", "f=20240510000000", "t=20240513000000", "u");
            Assert.False(File.Exists(Cfg.ErrorsJournal));
            // The update run rewrites the status only of O1, O3 and O5, while O2 and O4 keep
            // Changed.
            Assert.Equal(new object[] { "O1/Shipped", "O2/Changed", "O3/Shipped", "O4/Changed", "O5/Shipped" }, Col("select ORDERID || '/' || STATUS from ORDERS order by ID"));
            Assert.Equal(new object[] { "O1A", "O1B", "O1C", "O2D", "O3E", "O4F", "O5G" }, Col("select o.ORDERID || i.SKU from ITEMS i join ORDERS o on o.ID = i.ORDER_ID order by 1"));
            // Only the two items of O2 and O4 keep their IDs. The five items of the updated orders
            // have new IDs, while their SKUs stay the same.
            Assert.Equal(2, Col("select ID from ITEMS").Intersect(items).Count());
            // Payments are not duplicated by the update run.
            Assert.Equal(2, Col("select PAYID from PAYMENTS").Length);
        }

        [Fact]
        public void MissingTableOrKeyIsReported()
        {
            // A missing target table is written to the errors journal instead of being thrown.
            Cfg.ItemsMapping.Table = "NOPE";
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            Assert.Contains("Problems during saving orders to ERP (Table \"NOPE\" doesn't exist", File.ReadAllText(Cfg.ErrorsJournal));
            Cfg.ItemsMapping.Table = "ITEMS";
            // A parent key column that does not exist in the payment table is reported the same
            // way.
            Cfg.PaymentMapping.PKey = "ORDERNO";
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            Assert.Contains("Column \"ORDERNO\" doesn't exist in table PAYMENTS", File.ReadAllText(Cfg.ErrorsJournal));
            // ORDERS stays empty after both failing runs.
            Assert.Empty(Col("select ID from ORDERS"));
        }
    }
}
