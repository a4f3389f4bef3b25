// Stand-in for the marketplace Orders service (version 2013-09-01), listening on 127.0.0.1 only.
// It serves the orders of an XML file in the service's own Order / OrderItem format (each Order
// carrying its items in OrderItems, its seller in a SellerId attribute of the Order or of the
// root), answers ListOrders, ListOrdersByNextToken, ListOrderItems and ListOrderItemsByNextToken
// a page at a time, and can answer the first requests with RequestThrottled.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace MwsServer
{
    public class MwsServer
    {
        public static readonly XNamespace Ns = "https://mws.amazonservices.com/Orders/2013-09-01";

        List<XElement> orders;
        HttpListener listener;
        ConcurrentDictionary<string, Tuple<string, List<XElement>, string>> tokens = new ConcurrentDictionary<string, Tuple<string, List<XElement>, string>>();
        int throttle;

        /// <summary>
        /// Orders and items a page holds at the most.
        /// </summary>
        public int PageSize = 100;

        /// <summary>
        /// Requests answered so far, throttled ones included.
        /// </summary>
        public int Requests;

        public MwsServer(string ordersFile, int pageSize = 100, int throttleFirst = 0)
        {
            XElement root = XElement.Load(ordersFile);
            orders = root.Elements("Order").ToList();
            foreach (XElement o in orders)
                if (o.Attribute("SellerId") == null && root.Attribute("SellerId") != null)
                    o.SetAttributeValue("SellerId", (string)root.Attribute("SellerId"));
            PageSize = pageSize;
            throttle = throttleFirst;
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    Answer(ctx);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext ctx)
        {
            string requestId = Guid.NewGuid().ToString();
            int status = 200;
            XElement res;
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                NameValueCollection q = HttpUtility.ParseQueryString(body);
                // Throttling here counts only the first requests of the run, whatever the action.
                // The real service throttles each operation by a request quota that refills over
                // time.
                if (Interlocked.Increment(ref Requests) <= throttle)
                {
                    status = 503;
                    res = Error("RequestThrottled", "Request is throttled", requestId);
                }
                else
                    res = Action(q, requestId);
            }
            catch (ArgumentException e)
            {
                status = 400;
                res = Error("InvalidParameterValue", e.Message, requestId);
            }
            if (res.Name.LocalName == "ErrorResponse" && status == 200)
                status = 400;
            byte[] data = Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), res).ToString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml";
            ctx.Response.Headers.Add("x-mws-request-id", requestId);
            ctx.Response.Headers.Add("x-mws-timestamp", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        static XElement Error(string code, string message, string requestId)
        {
            return new XElement(Ns + "ErrorResponse",
                new XElement(Ns + "Error", new XElement(Ns + "Type", "Sender"), new XElement(Ns + "Code", code), new XElement(Ns + "Message", message)),
                new XElement(Ns + "RequestID", requestId));
        }

        static DateTime? Date(NameValueCollection q, string name)
        {
            string s = q[name];
            if (s == null) return null;
            DateTime d;
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                throw new ArgumentException("Invalid " + name + ": " + s);
            return d;
        }

        static DateTime OrderDate(XElement o, string name)
        {
            return DateTime.Parse((string)o.Element(name) ?? "0001-01-01", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        XElement Action(NameValueCollection q, string requestId)
        {
            string action = q["Action"] ?? "";
            string seller = q["SellerId"];
            // Only SellerId is checked here, and AWSAccessKeyId and MarketplaceId are ignored. The
            // real service rejects unsigned requests and ListOrders calls that lack a
            // MarketplaceId.
            if (string.IsNullOrEmpty(seller))
                throw new ArgumentException("SellerId is required");
            switch (action)
            {
                case "ListOrders":
                    DateTime? ca = Date(q, "CreatedAfter"), cb = Date(q, "CreatedBefore"), ua = Date(q, "LastUpdatedAfter"), ub = Date(q, "LastUpdatedBefore");
                    if ((ca == null) == (ua == null))
                        throw new ArgumentException("Exactly one of CreatedAfter and LastUpdatedAfter is required");
                    string field = ca != null ? "PurchaseDate" : "LastUpdateDate";
                    DateTime after = (ca ?? ua).Value;
                    DateTime? before = ca != null ? cb : ub;
                    var found = orders.Where(o => (string)o.Attribute("SellerId") == seller
                        && OrderDate(o, field) >= after && (before == null || OrderDate(o, field) < before.Value)).ToList();
                    return Page(action, found, null, requestId);
                case "ListOrderItems":
                    string id = q["AmazonOrderId"];
                    XElement order = orders.FirstOrDefault(o => (string)o.Element("AmazonOrderId") == id && (string)o.Attribute("SellerId") == seller);
                    if (order == null)
                        throw new ArgumentException("Invalid AmazonOrderId: " + id);
                    return Page(action, order.Elements("OrderItems").Elements("OrderItem").ToList(), id, requestId);
                case "ListOrdersByNextToken":
                case "ListOrderItemsByNextToken":
                    Tuple<string, List<XElement>, string> rest;
                    if (q["NextToken"] == null || !tokens.TryRemove(q["NextToken"], out rest) || rest.Item1 + "ByNextToken" != action)
                        throw new ArgumentException("Invalid NextToken");
                    return Page(action, rest.Item2, rest.Item3, requestId);
                default:
                    return Error("InvalidAction", "Unknown action " + action, requestId);
            }
        }

        /// <summary>
        /// One page of the list; the rest waits under a new NextToken.
        /// </summary>
        XElement Page(string action, List<XElement> list, string orderId, string requestId)
        {
            bool items = action.StartsWith("ListOrderItems");
            XElement result = new XElement(Ns + (action + "Result"));
            if (list.Count > PageSize)
            {
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = Tuple.Create(action.Replace("ByNextToken", ""), list.Skip(PageSize).ToList(), orderId);
                result.Add(new XElement(Ns + "NextToken", token));
            }
            if (items)
                result.Add(new XElement(Ns + "AmazonOrderId", orderId));
            else
                result.Add(new XElement(Ns + "CreatedBefore", DateTime.UtcNow.AddMinutes(-2).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
            result.Add(new XElement(Ns + (items ? "OrderItems" : "Orders"), list.Take(PageSize).Select(e =>
            {
                XElement c = new XElement(e);
                c.Attributes().Remove();
                c.Elements("OrderItems").Remove();
                foreach (XElement x in c.DescendantsAndSelf())
                    x.Name = Ns + x.Name.LocalName;
                return c;
            })));
            return new XElement(Ns + (action + "Response"), result, new XElement(Ns + "ResponseMetadata", new XElement(Ns + "RequestId", requestId)));
        }
    }
}
