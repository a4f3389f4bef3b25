/*
 * Provides the data layer the WPF editors bind to: a notifying base entity with XML read helpers,
 * the description of a response element, and the mapping entities with their columns and
 * translations. Each entity writes itself with ToXElement and restores with FromXElement. A
 * mapping nests its columns and its element list inside one Mapping element. Loading assigns
 * through property setters so bound controls see each change, and in most cases a missing child
 * keeps the current value.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CaldeVio;

namespace MarkplexData
{
    /// <summary>
    /// The interpreter that runs the mapping expressions; AmazonDataGet creates it on first use.
    /// </summary>
    public static class MPData
    {
        /// <summary>
        /// Starts null; being static, it is one instance shared by every user, and readers must
        /// allow for it not yet being set.
        /// </summary>
        public static DOES.Does does = null;
    }

    /// <summary>
    /// Base of the entities bound two-way to the WPF controls: each property raises PropertyChanged,
    /// and the XML helpers read an element's value leaving the default when it is missing.
    /// </summary>
    public class MarkplexEntity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Always assigns and raises PropertyChanged, even when the value is unchanged.
        /// CallerMemberName fills in name from the calling property, so the MerchantId setter
        /// raises "MerchantId".
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            NotifyPropertyChanged(name);
        }

        /// <summary>
        /// Returns the text of the first child with that name, or def only when there is none; an
        /// empty child gives "", not def.
        /// </summary>
        public static string XVal(XElement e, string name, string def)
        {
            XElement x = e.Element(name);
            return x == null ? def : x.Value;
        }

        public static int XVal(XElement e, string name, int def)
        {
            XElement x = e.Element(name);
            // Only a missing child falls back to def; a child that is present but empty or
            // non-numeric makes int.Parse throw FormatException.
            return x == null ? def : int.Parse(x.Value);
        }

        public static bool XVal(XElement e, string name, bool def)
        {
            XElement x = e.Element(name);
            // bool.Parse accepts "true" and "false" in any letter case, which is how XElement
            // writes a bool, so IsType and similar flags round-trip.
            return x == null ? def : bool.Parse(x.Value);
        }
    }

    /// <summary>
    /// One element of a marketplace response: Key is its dotted path ("OrderTotal.Amount"), TypeName
    /// one of string, datetime, int, boolean, decimal (null is text), IsType marks a container.
    /// </summary>
    public class MarkplexGetElementDescription
    {
        public string Key { get; set; }
        public string TypeName { get; set; }
        public string Description { get; set; }
        public bool IsType { get; set; }
        public bool IsEssential { get; set; }

        /// <summary>
        /// The blank value of the element's type, as CheckExpression declares it.
        /// </summary>
        public object GetBlank()
        {
            // The name is trimmed and lower-cased, so "DateTime" matches datetime. Null or unknown
            // names fall through to string, and decimal, numeric and currency share the decimal
            // case.
            switch ((TypeName ?? "").Trim().ToLower())
            {
                case "datetime": return dto.GetEmpty(typeof(DateTime));
                case "int": return dto.GetEmpty(typeof(int));
                case "boolean": return dto.GetEmpty(typeof(bool));
                case "decimal":
                case "numeric":
                case "currency": return dto.GetEmpty(typeof(decimal));
                default: return dto.GetEmpty(typeof(string));
            }
        }
    }

    /// <summary>
    /// A pair of a marketplace value and an erp value. The lower-case property names are the
    /// binding paths used by the translation grid's columns.
    /// </summary>
    public class MarkplexTranslation : MarkplexEntity
    {
        string _marketplace = "", _erp = "";
        public string marketplace { get { return _marketplace; } set { Set(ref _marketplace, value); } }
        public string erp { get { return _erp; } set { Set(ref _erp, value); } }
    }

    /// <summary>
    /// The translations of one response element.
    /// </summary>
    public class MarkplexGetElementEntity : MarkplexEntity
    {
        string _key = "";
        bool _istype;
        ObservableCollection<MarkplexTranslation> _translation;
        public string Key { get { return _key; } set { Set(ref _key, value); } }
        public bool IsType { get { return _istype; } set { Set(ref _istype, value); } }
        public ObservableCollection<MarkplexTranslation> Translation { get { return _translation; } set { Set(ref _translation, value); } }

        public void Clear()
        {
            // Sets the list to null rather than emptying it, so a later ToXElement writes no
            // Translation element at all.
            Translation = null;
        }

        public XElement ToXElement()
        {
            XElement e = new XElement("Element", new XElement("Key", Key), new XElement("IsType", IsType));
            // A null list writes nothing here while an empty list writes an empty Translation
            // element; both load back as an empty list or leave the list as it was.
            if (Translation != null)
                e.Add(new XElement("Translation", Translation.Select(t => new XElement("Tr", new XAttribute("marketplace", t.marketplace ?? ""), new XAttribute("erp", t.erp ?? "")))));
            return e;
        }

        public void FromXElement(XElement e)
        {
            Key = XVal(e, "Key", Key);
            IsType = XVal(e, "IsType", IsType);
            XElement t = e.Element("Translation");
            // Without a Translation child the current list is kept. With one, the list is
            // replaced, and a Tr missing an attribute gets "".
            if (t != null)
                Translation = new ObservableCollection<MarkplexTranslation>(t.Elements("Tr").Select(x => new MarkplexTranslation
                {
                    marketplace = (string)x.Attribute("marketplace") ?? "",
                    erp = (string)x.Attribute("erp") ?? ""
                }));
        }
    }

    public class MarkplexGetElementsEntity : MarkplexEntity
    {
        ObservableCollection<MarkplexGetElementEntity> _elements = new ObservableCollection<MarkplexGetElementEntity>();
        /// <summary>
        /// Assigning null stores a fresh empty collection, so Elements is never null and ToXElement
        /// can always enumerate it.
        /// </summary>
        public ObservableCollection<MarkplexGetElementEntity> Elements { get { return _elements; } set { Set(ref _elements, value ?? new ObservableCollection<MarkplexGetElementEntity>()); } }

        public XElement ToXElement()
        {
            return new XElement("RespElements", Elements.Select(el => el.ToXElement()));
        }

        public void FromXElement(XElement e)
        {
            // Replaces the whole list, with an empty one when e has no Element children; unlike
            // the other loaders, nothing of the old list survives.
            Elements = new ObservableCollection<MarkplexGetElementEntity>(e.Elements("Element").Select(x =>
            {
                MarkplexGetElementEntity el = new MarkplexGetElementEntity();
                el.FromXElement(x);
                return el;
            }));
        }
    }

    public class MarkplexGetMappingColumnEntity : MarkplexEntity
    {
        int _columnno;
        string _expression = "", _columnname = "";
        public int ColumnNo { get { return _columnno; } set { Set(ref _columnno, value); } }
        public string Expression { get { return _expression; } set { Set(ref _expression, value); } }
        public string ColumnName { get { return _columnname; } set { Set(ref _columnname, value); } }
    }

    /// <summary>
    /// One mapping: its columns, the translations of the response elements, and where the rows go
    /// in a database (KeyType 1 Guid, 2 Identity, 3 Other).
    /// </summary>
    public class MarkplexGetMappingEntity : MarkplexEntity
    {
        ObservableCollection<MarkplexGetMappingColumnEntity> _mappinglist = new ObservableCollection<MarkplexGetMappingColumnEntity>();
        MarkplexGetElementsEntity _respelements = new MarkplexGetElementsEntity();
        string _table = "", _key = "", _pkey = "", _join = "", _where = "";
        /// <summary>
        /// KeyType starts at 1, the Guid key type.
        /// </summary>
        int _keytype = 1;

        /// <summary>
        /// Null is replaced by an empty collection, as with RespElements below, so ToXElement never
        /// meets a null.
        /// </summary>
        public ObservableCollection<MarkplexGetMappingColumnEntity> MappingList { get { return _mappinglist; } set { Set(ref _mappinglist, value ?? new ObservableCollection<MarkplexGetMappingColumnEntity>()); } }
        public MarkplexGetElementsEntity RespElements { get { return _respelements; } set { Set(ref _respelements, value ?? new MarkplexGetElementsEntity()); } }
        public string Table { get { return _table; } set { Set(ref _table, value); } }
        public string Key { get { return _key; } set { Set(ref _key, value); } }
        public string PKey { get { return _pkey; } set { Set(ref _pkey, value); } }
        public int KeyType { get { return _keytype; } set { Set(ref _keytype, value); } }
        public string Join { get { return _join; } set { Set(ref _join, value); } }
        public string Where { get { return _where; } set { Set(ref _where, value); } }

        public XElement ToXElement()
        {
            return new XElement("Mapping",
                new XElement("Table", Table), new XElement("Key", Key), new XElement("PKey", PKey),
                new XElement("KeyType", KeyType), new XElement("Join", Join), new XElement("Where", Where),
                new XElement("Columns", MappingList.Select(c => new XElement("Column",
                    new XElement("ColumnNo", c.ColumnNo), new XElement("Expression", c.Expression), new XElement("ColumnName", c.ColumnName)))),
                RespElements.ToXElement());
        }

        public void FromXElement(XElement e)
        {
            Table = XVal(e, "Table", Table);
            Key = XVal(e, "Key", Key);
            PKey = XVal(e, "PKey", PKey);
            // Parsed by the int overload of XVal; a present but non-numeric KeyType throws
            // FormatException.
            KeyType = XVal(e, "KeyType", KeyType);
            Join = XVal(e, "Join", Join);
            Where = XVal(e, "Where", Where);
            XElement x = e.Element("Columns");
            // Columns are replaced only when the element exists. A Column missing a child gets 0
            // or "" for it.
            if (x != null)
                MappingList = new ObservableCollection<MarkplexGetMappingColumnEntity>(x.Elements("Column").Select(c => new MarkplexGetMappingColumnEntity
                {
                    ColumnNo = XVal(c, "ColumnNo", 0),
                    Expression = XVal(c, "Expression", ""),
                    ColumnName = XVal(c, "ColumnName", "")
                }));
            x = e.Element("RespElements");
            if (x != null)
                RespElements.FromXElement(x);
        }
    }
}
