/*
 * Tests ERP's flat-file helpers. SaveTableToFlat writes rows held as ExpandoObjects, one line per
 * row, and reports failures as a message instead of throwing. GetKeysFromImportedFlats reads one
 * column back from files with a given extension in an Imported subfolder. Each test instance works
 * in its own temporary directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using Xunit;
using ZenviZo;

namespace AzGetOrders.Tests
{
    public class ERPTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test instance's directory apart from the others.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), "erp" + Guid.NewGuid().ToString("N"));

        public ERPTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Builds a row from alternating names and values. Rows may have different members, as the
        /// second row below shows.
        /// </summary>
        static object Row(params object[] kv)
        {
            IDictionary<string, object> r = new ExpandoObject();
            for (int i = 0; i < kv.Length; i += 2) r.Add((string)kv[i], kv[i + 1]);
            return r;
        }

        [Fact]
        public void SaveTableToFlatWritesListedColumns()
        {
            var t = new ObservableCollection<object> { Row("id", "A1", "sum", 1.5m, "name", "x,y"), Row("id", "A2", "name", null) };
            string f = Path.Combine(dir, "h.txt");
            // Columns are written in the order of the list, and null or missing members give empty
            // fields. With "," as the delimiter, a comma inside a value is written as ".", so
            // "x,y" becomes "x.y".
            Assert.Equal("", ERP.SaveTableToFlat(t, f, new[] { "name", "id", "sum" }, ","));
            Assert.Equal(new[] { "x.y,A1,1.5", ",A2," }, File.ReadAllLines(f));
            // no list: every member in row order; another delimiter is replaced by a space
            Assert.Equal("", ERP.SaveTableToFlat(t, f, null, ";"));
            Assert.Equal(new[] { "A1;1.5;x,y", "A2;" }, File.ReadAllLines(f));
            t[0] = Row("id", "a\tb", "sum", 2);
            // The two characters backslash-t are taken as a tab delimiter.
            Assert.Equal("", ERP.SaveTableToFlat(t, f, new[] { "id", "sum" }, "\\t"));
            Assert.Equal(new[] { "a b\t2", "A2\t" }, File.ReadAllLines(f));
        }

        [Fact]
        public void SaveTableToFlatWritesManyRowsAndReportsErrors()
        {
            var t = new ObservableCollection<object>(Enumerable.Range(1, 250).Select(i => Row("n", i)));
            string f = Path.Combine(dir, "many.txt");
            // The old content is replaced, not appended to, and the default delimiter is used when
            // none is given.
            File.WriteAllText(f, "old\nold\n");
            Assert.Equal("", ERP.SaveTableToFlat(t, f, new[] { "n" }));
            string[] lines = File.ReadAllLines(f);
            Assert.Equal(250, lines.Length);
            Assert.Equal("1", lines[0]);
            Assert.Equal("250", lines[249]);
            // A missing target directory gives a non-empty error message instead of an exception,
            // even for an empty table.
            Assert.NotEqual("", ERP.SaveTableToFlat(t, Path.Combine(dir, "no", "x.txt"), null));
            Assert.NotEqual("", ERP.SaveTableToFlat(new ObservableCollection<object>(), Path.Combine(dir, "no", "y.txt"), null));
        }

        [Fact]
        public void GetKeysFromImportedFlats()
        {
            // Null comes back when the folder or its Imported subfolder is missing, or when no
            // file has the extension.
            Assert.Null(ERP.GetKeysFromImportedFlats(Path.Combine(dir, "none"), ".h", 0));
            Assert.Null(ERP.GetKeysFromImportedFlats(dir, ".h", 0));
            string imp = Path.Combine(dir, "Imported");
            Directory.CreateDirectory(imp);
            File.WriteAllText(Path.Combine(imp, "a.i"), "x;K9");
            Assert.Null(ERP.GetKeysFromImportedFlats(dir, ".h", 0));
            File.WriteAllLines(Path.Combine(imp, "1.h"), new[] { "1;K1;x", "2", "3; ;y", "4;K2" });
            File.WriteAllLines(Path.Combine(imp, "2.h"), new[] { "5;K1" });
            // Keys come from the zero-based column 1 of every matching file. Lines too short for
            // the column and blank keys are skipped, and duplicates such as K1 are kept.
            List<string> keys = ERP.GetKeysFromImportedFlats(dir, ".h", 1, ";");
            Assert.Equal(new[] { "K1", "K1", "K2" }, keys.OrderBy(k => k));
            File.WriteAllLines(Path.Combine(imp, "3.t"), new[] { "T1\tq" });
            Assert.Equal(new[] { "T1" }, ERP.GetKeysFromImportedFlats(dir, ".t", 0, "\\t"));
            File.WriteAllText(Path.Combine(imp, "4.e"), "");
            // An empty matching file gives an empty list, not null.
            Assert.Empty(ERP.GetKeysFromImportedFlats(dir, ".e", 0));
        }
    }
}
