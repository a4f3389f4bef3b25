/*
 * Holds one order-fetch configuration: the marketplace account properties, the header, item and
 * payment column mappings, and where the ERP reads its input. ToXElement and FromXElement write
 * and read it under the same element names, with the three mappings stored under their property
 * names through Mappings. SaveResponseToERP locates the header column whose expression is
 * AmazonOrderId and gathers the per-row errors of the fetch. It then writes the rows either
 * through SaveToDatabase or to flat files through SaveToFlats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CaldeVio;
using MarkplexAmazonData;
using MarkplexData;
using PriteLix;
using ZenviZo;

namespace AzGetOrders
{
    /// <summary>
    /// An AgO configuration: the marketplace account, the three mappings and the ERP source
    /// (iERPSourceType 1 flat files, 2 database).
    /// </summary>
    public partial class AgOEntity : MarkplexEntity
    {
        /// <summary>
        /// Extensions of the flat files of headers, items and payments.
        /// </summary>
        public const string HeadersExt = ".hdr", ItemsExt = ".itm", PaymentExt = ".pay";

        AmazonMWCPropEntity _amazonmwc = new AmazonMWCPropEntity();
        MarkplexGetMappingEntity _headersmapping = new MarkplexGetMappingEntity(), _itemsmapping = new MarkplexGetMappingEntity(), _paymentmapping = new MarkplexGetMappingEntity();
        string _errorsjournal = "", _erpinputdir = "", _erpflatcoldelim = ",", _erpconnstring = "";
        /// <summary>
        /// By default the ERP source is flat files, and the data type is 0, which DBKind names
        /// OleDb.
        /// </summary>
        int _ierpsourcetype = 1, _ierpdatatype = 0;

        public AmazonMWCPropEntity AmazonMWC { get { return _amazonmwc; } set { Set(ref _amazonmwc, value); } }
        public MarkplexGetMappingEntity HeadersMapping { get { return _headersmapping; } set { Set(ref _headersmapping, value); } }
        public MarkplexGetMappingEntity ItemsMapping { get { return _itemsmapping; } set { Set(ref _itemsmapping, value); } }
        public MarkplexGetMappingEntity PaymentMapping { get { return _paymentmapping; } set { Set(ref _paymentmapping, value); } }
        public string ErrorsJournal { get { return _errorsjournal; } set { Set(ref _errorsjournal, value); } }
        public int iERPSourceType { get { return _ierpsourcetype; } set { Set(ref _ierpsourcetype, value); } }
        public string ERPInputDir { get { return _erpinputdir; } set { Set(ref _erpinputdir, value); } }
        public string ERPFlatColDelim { get { return _erpflatcoldelim; } set { Set(ref _erpflatcoldelim, value); } }
        public int iERPDataType { get { return _ierpdatatype; } set { Set(ref _ierpdatatype, value); } }
        public string ERPConnString { get { return _erpconnstring; } set { Set(ref _erpconnstring, value); } }

        /// <summary>
        /// The element names here match those FromXElement reads, so the output can be read back
        /// in.
        /// </summary>
        public XElement ToXElement()
        {
            XElement e = new XElement("AgO", AmazonMWC.ToXElement(),
                new XElement("ErrorsJournal", ErrorsJournal), new XElement("iERPSourceType", iERPSourceType),
                new XElement("ERPInputDir", ERPInputDir), new XElement("ERPFlatColDelim", ERPFlatColDelim),
                new XElement("iERPDataType", iERPDataType), new XElement("ERPConnString", ERPConnString));
            foreach (var m in Mappings())
            {
                XElement x = m.Value.ToXElement();
                // Each mapping's element is renamed to its property name so that FromXElement can
                // tell the three apart.
                x.Name = m.Key;
                e.Add(x);
            }
            return e;
        }

        /// <summary>
        /// Fills this object; elements missing from the XML keep what it has.
        /// </summary>
        public void FromXElement(XElement e)
        {
            // The account object is filled in place rather than replaced.
            if (e.Element("AmazonMWC") != null) AmazonMWC.FromXElement(e.Element("AmazonMWC"));
            ErrorsJournal = XVal(e, "ErrorsJournal", ErrorsJournal);
            iERPSourceType = XVal(e, "iERPSourceType", iERPSourceType);
            ERPInputDir = XVal(e, "ERPInputDir", ERPInputDir);
            ERPFlatColDelim = XVal(e, "ERPFlatColDelim", ERPFlatColDelim);
            iERPDataType = XVal(e, "iERPDataType", iERPDataType);
            ERPConnString = XVal(e, "ERPConnString", ERPConnString);
            foreach (var m in Mappings())
                if (e.Element(m.Key) != null) m.Value.FromXElement(e.Element(m.Key));
        }

        /// <summary>
        /// The dictionary is built anew on each call but holds the current mapping objects, so
        /// FromXElement fills the live mappings.
        /// </summary>
        Dictionary<string, MarkplexGetMappingEntity> Mappings()
        {
            return new Dictionary<string, MarkplexGetMappingEntity> { { "HeadersMapping", HeadersMapping }, { "ItemsMapping", ItemsMapping }, { "PaymentMapping", PaymentMapping } };
        }

        /// <summary>
        /// Raises PropertyChanged for every property, so that a bound window shows this entity.
        /// </summary>
        public void Dispay()
        {
            foreach (var p in GetType().GetProperties())
                NotifyPropertyChanged(p.Name);
        }

        /// <summary>
        /// Saves the fetched tables to the ERP source; returns "" or the problems found.
        /// </summary>
        public string SaveResponseToERP(AmazonDataGetOrdersTables res, bool update)
        {
            // The expression is trimmed but compared case-sensitively; this column identifies an
            // order both in the database and in imported flat files.
            MarkplexGetMappingColumnEntity key = HeadersMapping.MappingList.FirstOrDefault(c => (c.Expression ?? "").Trim() == "AmazonOrderId");
            if (key == null)
                return "Header mapping has no column with the expression AmazonOrderId";
            // Every row's s__error is gathered from all three tables, with missing tables counted
            // as empty; Distinct keeps one line when, for example, a header and its item carry the
            // same message for the same order.
            string errs = string.Join("\r\n", (res.Headers ?? new ObservableCollection<object>()).Concat(res.Items ?? new ObservableCollection<object>()).Concat(res.Payment ?? new ObservableCollection<object>())
                .Select(r => (IDictionary<string, object>)r).Where(r => !string.IsNullOrWhiteSpace(r["s__error"] as string))
                .Select(r => "Order " + r["s__orderid"] + ": " + r["s__error"]).Distinct());
            string saved;
            try
            {
                // Any source type other than 2 goes to flat files.
                saved = iERPSourceType == 2 ? SaveToDatabase(res, update, key) : SaveToFlats(res, update, key);
            }
            catch (Exception e)
            {
                // An exception from either writer becomes a message, so the row errors already
                // gathered are still returned.
                saved = dto.GetExceptionMessage(e);
            }
            // Empty parts are dropped, so the result is "" only when nothing went wrong.
            return string.Join("\r\n", new[] { errs, saved }.Where(s => s != ""));
        }

        /// <summary>
        /// Only columns with both a name and an expression are kept, ordered by ColumnNo; this
        /// order sets the flat file's column order and the key index passed to
        /// GetKeysFromImportedFlats.
        /// </summary>
        static List<string> Columns(MarkplexGetMappingEntity m)
        {
            return m.MappingList.Where(c => !string.IsNullOrEmpty(c.ColumnName) && !string.IsNullOrEmpty(c.Expression)).OrderBy(c => c.ColumnNo).Select(c => c.ColumnName).ToList();
        }

        /// <summary>
        /// Headers, items and payments each to their own file in ERPInputDir, named for the run's
        /// time; orders already in the Imported folder are left out unless update is set.
        /// </summary>
        string SaveToFlats(AmazonDataGetOrdersTables res, bool update, MarkplexGetMappingColumnEntity key)
        {
            // Without update, the ids of orders already in imported header flats are fetched,
            // found by the key column's position; with update the list stays null and every row is
            // written.
            List<string> done = update ? null : ERP.GetKeysFromImportedFlats(ERPInputDir, HeadersExt, Columns(HeadersMapping).IndexOf(key.ColumnName), ERPFlatColDelim);
            // One stamp serves the whole run, down to milliseconds, so the header, item and
            // payment files share a name and differ only in extension.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string errs = "";
            foreach (var t in new[] { Tuple.Create(res.Headers, HeadersMapping, HeadersExt), Tuple.Create(res.Items, ItemsMapping, ItemsExt), Tuple.Create(res.Payment, PaymentMapping, PaymentExt) })
            {
                if (t.Item1 == null) continue;
                // Rows of orders already imported are left out by comparing their s__orderid with
                // those ids.
                var rows = new ObservableCollection<object>(t.Item1.Where(r => done == null || !done.Contains(Convert.ToString(((IDictionary<string, object>)r)["s__orderid"]))));
                // A table with no rows left writes no file.
                if (rows.Count == 0) continue;
                string e = ERP.SaveTableToFlat(rows, Path.Combine(ERPInputDir, stamp + t.Item3), Columns(t.Item2), ERPFlatColDelim);
                // A failed file is reported, and the other files are still written.
                if (e != "")
                    errs += (errs == "" ? "" : "\r\n") + e;
            }
            return errs;
        }
    }
}
