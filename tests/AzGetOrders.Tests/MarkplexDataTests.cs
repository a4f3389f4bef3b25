/*
 * Unit tests that pin down the data classes. They cover blank values chosen by type name and XML
 * round trips of mapping and account entities, including partial input that must leave other
 * fields untouched. They also check service URL selection by country with an override, the
 * built-in order field lists, and the writing and reading of expando rows with their value types
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using DTOData;
using MarkplexAmazonData;
using MarkplexData;
using Xunit;

namespace AzGetOrders.Tests
{
    public class MarkplexDataTests
    {
        [Fact]
        public void GetBlankByType()
        {
            // Each call builds a description with only TypeName set, so the blank value depends on
            // that name alone.
            Func<string, object> blank = t => new MarkplexGetElementDescription { TypeName = t }.GetBlank();
            Assert.Equal("", blank(null));
            Assert.Equal("", blank("string"));
            Assert.Equal(DateTime.MinValue, blank("DateTime"));
            Assert.Equal(0, blank("int"));
            Assert.Equal(false, blank("boolean"));
            // The padded " decimal " shows that surrounding whitespace in the type name is
            // ignored.
            Assert.Equal(0m, blank(" decimal "));
        }

        [Fact]
        public void MappingXmlRoundTrip()
        {
            MarkplexGetMappingEntity m = new MarkplexGetMappingEntity { Table = "ORDERS", Key = "ID", PKey = "ORDER_ID", KeyType = 3, Join = "join X on 1=1", Where = "A > 1" };
            m.MappingList.Add(new MarkplexGetMappingColumnEntity { ColumnNo = 1, Expression = "AmazonOrderId", ColumnName = "OrderID" });
            m.MappingList.Add(new MarkplexGetMappingColumnEntity { ColumnNo = 2, Expression = "OrderTotal_Amount / 1000", ColumnName = "Total" });
            m.RespElements.Elements.Add(new MarkplexGetElementEntity
            {
                Key = "OrderStatus",
                Translation = new ObservableCollection<MarkplexTranslation> { new MarkplexTranslation { marketplace = "Shipped", erp = "S" } }
            });
            m.RespElements.Elements.Add(new MarkplexGetElementEntity { Key = "ShippingAddress", IsType = true });

            MarkplexGetMappingEntity c = new MarkplexGetMappingEntity();
            // Writing, reparsing from text and reading into a fresh entity must give identical
            // XML, so every field that is written is also read back.
            c.FromXElement(XElement.Parse(m.ToXElement().ToString()));
            Assert.Equal(m.ToXElement().ToString(), c.ToXElement().ToString());
            Assert.Equal(3, c.KeyType);
            Assert.Equal("Total", c.MappingList[1].ColumnName);
            Assert.Equal("S", c.RespElements.Elements[0].Translation[0].erp);
            // An element saved without translations comes back with null Translation, not an empty
            // collection.
            Assert.Null(c.RespElements.Elements[1].Translation);
            Assert.True(c.RespElements.Elements[1].IsType);

            // missing elements keep what the object had
            c.FromXElement(new XElement("Mapping", new XElement("Table", "T2")));
            Assert.Equal("T2", c.Table);
            // Key and the two mapping columns survive from the earlier read, because the partial
            // XML names only Table.
            Assert.Equal("ID", c.Key);
            Assert.Equal(2, c.MappingList.Count);
            MarkplexGetMappingEntity d = new MarkplexGetMappingEntity();
            d.FromXElement(new XElement("Mapping"));
            // A fresh entity read from an empty Mapping element keeps its defaults: KeyType 1 and
            // empty lists.
            Assert.Equal(1, d.KeyType);
            Assert.Empty(d.MappingList);
            Assert.Empty(d.RespElements.Elements);

            var changed = new List<string>();
            d.PropertyChanged += (s, a) => changed.Add(a.PropertyName);
            d.Where = "x";
            // Setting Where raises PropertyChanged exactly once, under its own name, with no other
            // property reported.
            Assert.Equal(new[] { "Where" }, changed);
        }

        [Fact]
        public void AccountXmlRoundTrip()
        {
            AmazonMWCPropEntity a = new AmazonMWCPropEntity { MerchantId = "M", MarketPlaceId = "P", AccessKey = "A", SecretKey = "S", Country = "DE", ServiceUrl = "http://127.0.0.1:1" };
            AmazonMWCPropEntity b = new AmazonMWCPropEntity { Country = "US" };
            // b starts with Country US. Reading a's XML overwrites every field, so both serialize
            // the same.
            b.FromXElement(a.ToXElement());
            Assert.Equal(a.ToXElement().ToString(), b.ToXElement().ToString());
            b.FromXElement(new XElement("AmazonMWC", new XElement("Country", "UK")));
            Assert.Equal("UK", b.Country);
            // The partial XML changes only Country. MerchantId keeps the value read before.
            Assert.Equal("M", b.MerchantId);
        }

        [Fact]
        public void ServiceUrl()
        {
            // A non-blank override is trimmed and wins over the country. Blank, null or whitespace
            // overrides fall back to the country table, which matches "de" as well as "DE". An
            // unknown country yields "".
            Assert.Equal("http://localhost:8089", AmazonData.AmazonGetServiceURL("DE", " http://localhost:8089 "));
            Assert.Equal("https://mws-eu.amazonservices.com", AmazonData.AmazonGetServiceURL("de", ""));
            Assert.Equal("https://mws.amazonservices.com", AmazonData.AmazonGetServiceURL("US", null));
            Assert.Equal("https://mws.amazonservices.jp", AmazonData.AmazonGetServiceURL("JP", "  "));
            Assert.Equal("", AmazonData.AmazonGetServiceURL("XX", ""));
        }

        [Fact]
        public void ElementListsAreWhole()
        {
            // null counts as a valid type name, and the lists use lower-case names such as
            // "datetime".
            string[] known = { null, "string", "datetime", "int", "boolean", "decimal" };
            foreach (var l in new[] { AmazonMapping.CreateOrderHeaderFieldsList(), AmazonMapping.CreateOrderItemFieldsList(), AmazonMapping.CreateOrderPaymentFieldsList() })
            {
                Assert.Single(l, e => e.Key == "AmazonOrderId" && e.IsEssential);
                Assert.Equal(l.Count, l.Select(e => e.Key).Distinct().Count());
                foreach (var e in l)
                {
                    Assert.Contains(e.TypeName, known);
                    Assert.False(string.IsNullOrWhiteSpace(e.Description));
                    // A dotted key needs a parent entry marked IsType, named by the part before
                    // the last dot. For example, "OrderTotal.Amount" requires an IsType entry
                    // "OrderTotal".
                    if (e.Key.Contains("."))
                        Assert.Contains(l, p => p.IsType && p.Key == e.Key.Substring(0, e.Key.LastIndexOf('.')));
                    // The reverse rule also holds: every IsType entry must have at least one child
                    // key.
                    if (e.IsType)
                        Assert.Contains(l, ch => ch.Key.StartsWith(e.Key + "."));
                }
            }
            Assert.Contains(AmazonMapping.CreateOrderHeaderFieldsList(), e => e.Key == "OrderTotal.Amount" && e.TypeName == "decimal");
            Assert.Contains(AmazonMapping.CreateOrderItemFieldsList(), e => e.Key == "PointsGranted.PointsMonetaryValue.Amount");
            Assert.Contains(AmazonMapping.CreateOrderPaymentFieldsList(), e => e.Key == "Payment.Amount");
        }

        [Fact]
        public void ExpandoRowsKeepTheirTypes()
        {
            IDictionary<string, object> r = new ExpandoObject();
            // Quotes, angle brackets and the ampersand check that text values are escaped and
            // restored.
            r["text"] = "a <b> & \"c\"";
            r["dec"] = 1234.5678m;
            r["date"] = new DateTime(2024, 5, 1, 10, 20, 30, DateTimeKind.Unspecified);
            r["int"] = 42;
            r["bool"] = true;
            r["null"] = null;
            r["empty"] = "";
            // A second, empty row checks that a row with no fields still round-trips as an empty
            // row.
            var rows = new ObservableCollection<object> { r, new ExpandoObject() };
            XElement x = rows.OCollectionOfExpandoObjectToXElement();
            // The element is renamed before it is read back, so reading must work with a root
            // named headers.
            x.Name = "headers";
            var back = XElement.Parse(x.ToString()).OCollectionOfExpandoObjectFromXElement();
            Assert.Equal(2, back.Count);
            var b = (IDictionary<string, object>)back[0];
            Assert.Equal(r.Keys, b.Keys);
            foreach (string k in r.Keys)
            {
                Assert.Equal(r[k], b[k]);
                // Runtime types must match as well as values, so the decimal, DateTime, int and
                // bool come back as those types, not strings. The null value must stay null.
                Assert.Equal(r[k]?.GetType(), b[k]?.GetType());
            }
            Assert.Empty((IDictionary<string, object>)back[1]);
        }
    }
}
