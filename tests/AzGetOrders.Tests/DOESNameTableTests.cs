/*
 * Tests the DOES name tables. ObjectTable stores values under names that are trimmed and
 * upper-cased, grows or compacts its slot array as needed, and reports conflicts through ErrorCode
 * and ErrorName. FunctionTable keeps DOESFunction entries that hold a parameter list and code, and
 * it folds names the same way.
 */
using DOES;
using Xunit;

namespace AzGetOrders.Tests
{
    public class DOESNameTableTests
    {
        [Fact]
        public void ObjectTableFoldsCaseAndSpaces()
        {
            ObjectTable t = new ObjectTable();
            // Declaring a name again returns the same index and replaces the value, so the length
            // stays 1.
            int i = t.Declare(" Total ", 5, false);
            Assert.Equal(i, t.Declare("TOTAL", 6, false));
            Assert.Equal(1, t.Length);
            DOESRet r = t.Get("total ");
            Assert.True(r.Ok);
            Assert.Equal(6, r.Value);
            Assert.True(t.Set(" tOtal", "x"));
            Assert.Equal("x", t.Get("TOTAL").Value);
            Assert.False(t.Set("missing", 1));
            Assert.False(t.Get("missing").Ok);
            Assert.Null(t.Get("missing").Value);
        }

        [Fact]
        public void LocalConflictIsAnError()
        {
            ObjectTable t = new ObjectTable();
            t.Declare("a", 1, false);
            // A local declaration of a name that already exists fails with -1 and ErrorCode 1,
            // names the clash in ErrorName and keeps the old value.
            Assert.Equal(-1, t.Declare("A", 2, true));
            Assert.Equal(1, t.ErrorCode);
            Assert.Contains("A", t.ErrorName);
            Assert.Equal(1, t.Get("a").Value);
        }

        [Fact]
        public void NextGrowsAFullTableAndPurgeCompacts()
        {
            // Created with room for two entries, the table grows to 3002 slots on the third
            // declaration.
            ObjectTable t = new ObjectTable(2);
            t.Declare("a", 1, false);
            t.Declare("b", 2, false);
            t.Declare("c", 3, false);
            Assert.Equal(3, t.Length);
            Assert.Equal(3002, t.Table.Length);
            Assert.Equal(3, t.Get("c").Value);

            t.Declare("d", 4, false);
            // Purge removes null entries and entries with an empty name and keeps the rest in
            // order, so A and D stay and lookups still find them.
            t.Table[1] = null;
            t.Table[2].Name = "";
            t.Purge();
            Assert.Equal(2, t.Length);
            Assert.Equal("A", t.Table[0].Name);
            Assert.Equal("D", t.Table[1].Name);
            Assert.Equal(4, t.Get("d").Value);

            // a full table with a free slot is purged rather than grown
            ObjectTable f = new ObjectTable(2);
            f.Declare("a", 1, false);
            f.Declare("b", 2, false);
            f.Table[0] = null;
            // Next returns 1, the first free slot after compaction, and the array length stays 2.
            Assert.Equal(1, f.Next());
            Assert.Equal(2, f.Table.Length);
        }

        [Fact]
        public void FunctionTableKeepsParameters()
        {
            FunctionTable t = new FunctionTable();
            // Names are trimmed and folded, so Find("sum") locates " Sum ".
            int i = t.Declare(" Sum ", new string[] { "A", "B" }, "A+B", false);
            DOESFunction f = (DOESFunction)t.Table[t.Find("sum")].Object;
            Assert.Equal("A,B", f.GetParmStr());
            Assert.Equal("A+B", f.Code);
            // Redeclaring with null parameters replaces the entry at the same index, and
            // GetParmStr then returns null, while an empty array gives "".
            t.Declare("SUM", null, "1", false);
            Assert.Null(((DOESFunction)t.Table[i].Object).GetParmStr());
            Assert.Equal("", new DOESFunction(new string[0], "").GetParmStr());
            // A local clash fails with -1, and the message names the function in upper case.
            Assert.Equal(-1, t.Declare("sum", null, "", true));
            Assert.Contains("Function SUM", t.ErrorName);
        }
    }
}
