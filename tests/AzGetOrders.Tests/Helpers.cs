using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MarkplexAmazonData;
using MarkplexData;

namespace AzGetOrders.Tests
{
    /// <summary>
    /// The orders service stand-in, started in-process on a free loopback port.
    /// </summary>
    public class Service : IDisposable
    {
        public MwsServer.MwsServer Server;
        public string Url;

        public Service(string file = "orders.xml", int page = 2, int throttle = 0)
        {
            // Binding to port 0 makes the operating system pick an unused port. The listener is
            // stopped right away so the server can bind that port itself.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The page and throttle arguments are passed through to the server unchanged.
            Server = new MwsServer.MwsServer(Helpers.DataFile(file), page, throttle);
            Server.Start(port);
            Url = "http://127.0.0.1:" + port;
        }

        public void Dispose() { Server.Stop(); }
    }

    public static class Helpers
    {
        public static string DataFile(string name)
        {
            // Data files are looked up under a Data folder beside the test binaries, not relative
            // to the current working directory.
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        /// <summary>
        /// A mapping of column name / expression pairs.
        /// </summary>
        public static MarkplexGetMappingEntity Mapping(params string[] nameExpr)
        {
            MarkplexGetMappingEntity m = new MarkplexGetMappingEntity();
            // Arguments are read in pairs: a column name, then its expression. Column numbers
            // start at 1, so ("A", "x", "B", "y") gives column 1 A = x and column 2 B = y. An odd
            // count makes the last nameExpr[i + 1] read throw IndexOutOfRangeException.
            for (int i = 0; i < nameExpr.Length; i += 2)
                m.MappingList.Add(new MarkplexGetMappingColumnEntity { ColumnNo = i / 2 + 1, ColumnName = nameExpr[i], Expression = nameExpr[i + 1] });
            return m;
        }

        public static void Translate(MarkplexGetMappingEntity m, string key, string marketplace, string erp)
        {
            // Adds a new element entry for the key with a single marketplace-to-ERP value
            // translation.
            m.RespElements.Elements.Add(new MarkplexGetElementEntity
            {
                Key = key,
                Translation = new ObservableCollection<MarkplexTranslation> { new MarkplexTranslation { marketplace = marketplace, erp = erp } }
            });
        }

        public static AmazonMWCPropEntity Account(string url, string seller = "S1")
        {
            // Marketplace, keys and country DE are fixed, so only the seller and service URL vary
            // between tests.
            return new AmazonMWCPropEntity { MerchantId = seller, MarketPlaceId = "M1", AccessKey = "AK", SecretKey = "SK", Country = "DE", ServiceUrl = url };
        }

        public static IDictionary<string, object> Row(object o)
        {
            // Rows are read as string-keyed dictionaries, which ExpandoObject implements. Anything
            // else throws InvalidCastException.
            return (IDictionary<string, object>)o;
        }
    }
}
