// Stand-in for the marketplace's Orders client library (MarketplaceWebServiceOrders), which no
// registry serves: only the members AmazonDataGet calls. The client really calls the service: an
// HTTP POST of the query parameters to ServiceURL + "/Orders/2013-09-01"; a response's ToXML() is
// the XML the service returned, an error response becomes MarketplaceWebServiceOrdersException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using MarketplaceWebServiceOrders.Model;

namespace MarketplaceWebServiceOrders
{
    public class MarketplaceWebServiceOrdersConfig
    {
        public string ServiceURL { get; set; }
    }

    public class MarketplaceWebServiceOrdersException : Exception
    {
        public MarketplaceWebServiceOrdersException(string message, HttpStatusCode statusCode, string errorCode, string errorType, ResponseHeaderMetadata rhmd)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            ErrorType = errorType;
            ResponseHeaderMetadata = rhmd;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorType { get; private set; }
        public ResponseHeaderMetadata ResponseHeaderMetadata { get; private set; }
    }

    public class MarketplaceWebServiceOrdersClient
    {
        const string Version = "2013-09-01";
        static readonly HttpClient Http = new HttpClient();

        string accessKey;
        MarketplaceWebServiceOrdersConfig config;

        /// <summary>
        /// The secret key, application name and application version are dropped here. The
        /// marketplace's client signs each request with the secret key and adds Timestamp,
        /// SignatureMethod, SignatureVersion and Signature parameters, and Params adds none of
        /// these.
        /// </summary>
        public MarketplaceWebServiceOrdersClient(string accessKey, string secretKey, string applicationName, string applicationVersion, MarketplaceWebServiceOrdersConfig config)
        {
            this.accessKey = accessKey;
            this.config = config;
        }

        public ListOrdersResponse ListOrders(ListOrdersRequest request)
        {
            var p = Params("ListOrders", request.SellerId);
            Add(p, "CreatedAfter", request.CreatedAfter);
            Add(p, "CreatedBefore", request.CreatedBefore);
            Add(p, "LastUpdatedAfter", request.LastUpdatedAfter);
            Add(p, "LastUpdatedBefore", request.LastUpdatedBefore);
            if (request.MarketplaceId != null)
                for (int i = 0; i < request.MarketplaceId.Id.Count; i++)
                    p.Add(new KeyValuePair<string, string>("MarketplaceId.Id." + (i + 1), request.MarketplaceId.Id[i]));
            return Call<ListOrdersResponse>(p);
        }

        public ListOrdersByNextTokenResponse ListOrdersByNextToken(ListOrdersByNextTokenRequest request)
        {
            var p = Params("ListOrdersByNextToken", request.SellerId);
            p.Add(new KeyValuePair<string, string>("NextToken", request.NextToken));
            return Call<ListOrdersByNextTokenResponse>(p);
        }

        public ListOrderItemsResponse ListOrderItems(ListOrderItemsRequest request)
        {
            var p = Params("ListOrderItems", request.SellerId);
            p.Add(new KeyValuePair<string, string>("AmazonOrderId", request.AmazonOrderId));
            return Call<ListOrderItemsResponse>(p);
        }

        public ListOrderItemsByNextTokenResponse ListOrderItemsByNextToken(ListOrderItemsByNextTokenRequest request)
        {
            var p = Params("ListOrderItemsByNextToken", request.SellerId);
            p.Add(new KeyValuePair<string, string>("NextToken", request.NextToken));
            return Call<ListOrderItemsByNextTokenResponse>(p);
        }

        List<KeyValuePair<string, string>> Params(string action, string sellerId)
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Action", action),
                new KeyValuePair<string, string>("SellerId", sellerId),
                new KeyValuePair<string, string>("AWSAccessKeyId", accessKey),
                new KeyValuePair<string, string>("Version", Version)
            };
        }

        /// <summary>
        /// Dates go in ISO 8601, in UTC.
        /// </summary>
        static void Add(List<KeyValuePair<string, string>> p, string name, DateTime? value)
        {
            if (value != null)
                p.Add(new KeyValuePair<string, string>(name, value.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
        }

        T Call<T>(List<KeyValuePair<string, string>> p) where T : MWSResponse, new()
        {
            var msg = new HttpRequestMessage(HttpMethod.Post, config.ServiceURL.TrimEnd('/') + "/Orders/" + Version)
            {
                Content = new FormUrlEncodedContent(p.Where(kv => kv.Value != null))
            };
            using (HttpResponseMessage resp = Http.Send(msg))
            {
                string body = resp.Content.ReadAsStringAsync().Result;
                var rhmd = new ResponseHeaderMetadata
                {
                    RequestId = resp.Headers.TryGetValues("x-mws-request-id", out var r) ? r.First() : null,
                    Timestamp = resp.Headers.TryGetValues("x-mws-timestamp", out var t) ? t.First() : null
                };
                if (!resp.IsSuccessStatusCode)
                {
                    XElement err = null;
                    try { err = XDocument.Parse(body).Descendants().FirstOrDefault(e => e.Name.LocalName == "Error"); }
                    catch (System.Xml.XmlException) { }
                    Func<string, string> val = n => err == null ? null : err.Elements().Where(e => e.Name.LocalName == n).Select(e => e.Value).FirstOrDefault();
                    throw new MarketplaceWebServiceOrdersException(val("Message") ?? resp.ReasonPhrase, resp.StatusCode, val("Code"), val("Type"), rhmd);
                }
                return new T { Xml = body, ResponseHeaderMetadata = rhmd };
            }
        }
    }
}

namespace MarketplaceWebServiceOrders.Model
{
    public class MarketplaceIdList
    {
        public List<string> Id { get; set; } = new List<string>();
    }

    public class ListOrdersRequest
    {
        public string SellerId { get; set; }
        public DateTime? CreatedAfter { get; set; }
        public DateTime? CreatedBefore { get; set; }
        public DateTime? LastUpdatedAfter { get; set; }
        public DateTime? LastUpdatedBefore { get; set; }
        public MarketplaceIdList MarketplaceId { get; set; }
    }

    public class ListOrdersByNextTokenRequest
    {
        public string SellerId { get; set; }
        public string NextToken { get; set; }
    }

    public class ListOrderItemsRequest
    {
        public string SellerId { get; set; }
        public string AmazonOrderId { get; set; }
    }

    public class ListOrderItemsByNextTokenRequest
    {
        public string SellerId { get; set; }
        public string NextToken { get; set; }
    }

    public class ResponseHeaderMetadata
    {
        public string RequestId { get; set; }
        public string Timestamp { get; set; }
    }

    public abstract class MWSResponse
    {
        internal string Xml;
        public ResponseHeaderMetadata ResponseHeaderMetadata { get; set; }

        public string ToXML()
        {
            return Xml;
        }
    }

    public class ListOrdersResponse : MWSResponse { }
    public class ListOrdersByNextTokenResponse : MWSResponse { }
    public class ListOrderItemsResponse : MWSResponse { }
    public class ListOrderItemsByNextTokenResponse : MWSResponse { }
}
