/*
 * Converts a collection of ExpandoObject rows to a rows element of row and v children and back.
 * The writer stores each member as a v element with the name in attribute n and the runtime type's
 * full name in attribute t. The reader uses that type name to rebuild the value as the same type.
 * Both sides format and parse with the invariant culture, so they must stay in step when either
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace DTOData
{
    /// <summary>
    /// Rows of ExpandoObjects to XML and back; each value keeps its type through the round trip.
    /// </summary>
    public static class ExpandoXml
    {
        /// <summary>
        /// Every element of rows must be an ExpandoObject or other IDictionary&lt;string,
        /// object&gt;, or the cast throws. A null value gets no t attribute and no text. A DateTime
        /// is written in the round-trip "o" format so its kind and ticks survive. Other values go
        /// through Convert.ToString, so 1.5m becomes "1.5" whatever the machine culture.
        /// </summary>
        public static XElement OCollectionOfExpandoObjectToXElement(this ObservableCollection<object> rows)
        {
            return new XElement("rows", rows.Select(r => new XElement("row",
                ((IDictionary<string, object>)r).Select(kv => kv.Value == null
                    ? new XElement("v", new XAttribute("n", kv.Key))
                    : new XElement("v", new XAttribute("n", kv.Key), new XAttribute("t", kv.Value.GetType().FullName),
                        kv.Value is DateTime ? ((DateTime)kv.Value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture))))));
        }

        public static ObservableCollection<object> OCollectionOfExpandoObjectFromXElement(this XElement e)
        {
            ObservableCollection<object> rows = new ObservableCollection<object>();
            foreach (XElement r in e.Elements("row"))
            {
                IDictionary<string, object> row = new ExpandoObject();
                foreach (XElement v in r.Elements("v"))
                {
                    string t = (string)v.Attribute("t");
                    // Type.GetType with a bare full name searches the calling assembly and the
                    // core library, and returns null for a name it cannot resolve; the value then
                    // stays as its text.
                    Type tp = t == null ? null : Type.GetType(t);
                    object val = v.Value;
                    // A missing t marks a value the writer saw as null, so the element's empty
                    // text is dropped rather than kept as "".
                    if (t == null) val = null;
                    else if (tp == typeof(DateTime)) val = DateTime.Parse(v.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    else if (tp == typeof(Guid)) val = Guid.Parse(v.Value);
                    else if (tp != null && typeof(IConvertible).IsAssignableFrom(tp)) val = Convert.ChangeType(v.Value, tp, CultureInfo.InvariantCulture);
                    // The indexer sets rather than adds, so a name repeated within one row keeps
                    // the last value instead of throwing.
                    row[(string)v.Attribute("n")] = val;
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
