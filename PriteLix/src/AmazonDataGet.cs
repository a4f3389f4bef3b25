/*
 * Fetches orders from the Amazon MWS Orders service for a date window and turns each order,
 * payment detail item and order item into a dynamic row whose columns come from mapping
 * expressions. GetOrders pages through ListOrders and ListOrdersByNextToken, then, if an item
 * mapping is given, calls ListOrderItems and ListOrderItemsByNextToken for every collected order.
 * For each XML record, ReadTableRow has readelstovars declare the described elements as variables
 * in the shared MPData.does engine, then evaluates or executes each mapping expression against
 * them. Throttled calls wait and retry, and other service errors end the run with a message in the
 * result. The static startdt timer is reset on every GetOrders call and bounds all of its retry
 * loops.
 */
using MarketplaceWebServiceOrders;
using DOES;
using MarkplexAmazonData;
using MarkplexData;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace PriteLix
{
    /// <summary>
    /// Stateless apart from the static fields below, so every caller shares the same wait time,
    /// timer and expression engine.
    /// </summary>
    public static class AmazonDataGet
    {
        /// <summary>
        /// Milliseconds the current thread blocks after a RequestThrottled error before the same
        /// request is sent again.
        /// </summary>
        public static int waittime = 30000;// 30 Seconds

        public static int batchsize = 50;

        public static string Errors  = "";

        /// <summary>
        /// Set at the start of each GetOrders call; both the 10-minute order deadline and the
        /// 133-minute item deadline count from this one moment.
        /// </summary>
        private static DateTime startdt = DateTime.Now;

        /// <summary>
        /// Builds one row from one XML record: it resets the engine variables, declares the
        /// record's elements and the order id, then runs every mapping column through the engine.
        /// The result is an ExpandoObject holding one property per mapped column plus s__error and
        /// s__orderid. Because ExpandoObject's dictionary Add throws on an existing key, two
        /// mapping columns with the same ColumnName make this method throw.
        /// </summary>
        private static object ReadTableRow(string AmazonOrderId, XElement XRow, XNamespace ns, ObservableCollection<MarkplexGetElementDescription> Elements,
            MarkplexGetElementsEntity ElementProperties, MarkplexGetMappingEntity Mapping)
        {

            // The engine is created and initialised on the first call; later calls instead call
            // Release with "*" before the new record's variables are declared.
            if (MPData.does == null)
            {
                MPData.does = new Does();
                MPData.does.Init();
            }
            else
            {
                MPData.does.Release("*");
            }

            dynamic rElement = new ExpandoObject();

            // Element variables are declared before any mapping expression runs, so expressions
            // can refer to them by their underscore names.
            readelstovars("", XRow, ns, Elements, ElementProperties);

            // Released first in case the element pass already declared a variable of this name, so
            // the id passed in is the one the expressions see.
            if (!string.IsNullOrWhiteSpace(AmazonOrderId))
            {
                MPData.does.Release("AmazonOrderId");
                MPData.does.Declare("AmazonOrderId", AmazonOrderId);
            }

            string errs = "";
           
            foreach (MarkplexGetMappingColumnEntity mc in Mapping.MappingList)
            {
                // A column with no name or no expression is skipped and so never appears in the
                // row.
                if (!string.IsNullOrEmpty(mc.ColumnName) && !string.IsNullOrEmpty(mc.Expression))
                {
                    // Scans the expression for a semicolon outside double quotes; one found means
                    // a statement list for Execute, otherwise a single expression for Evaluate.
                    // For example, a text containing two statements separated by a semicolon goes
                    // to Execute, while a quoted string containing a semicolon stays with
                    // Evaluate.
                    bool isEval = true;
                    bool inquote = false;

                    for (int i = 0; i < mc.Expression.Length; i++)
                    {
                        if (mc.Expression[i] == '"')
                        {
                            // Each double quote toggles the state, so a semicolon between a pair
                            // of quotes is ignored.
                            inquote = !inquote;
                        }
                        else if (mc.Expression[i] == ';' && !inquote)
                        {
                            isEval = false;
                            break;
                        }
                    }

                    object res = null;

                    if (isEval)
                    {
                        res = MPData.does.Evaluate(mc.Expression);
                    }
                    else
                    {
                        res = MPData.does.Execute(mc.Expression);
                    }

                    // Engine error messages from every column are joined with ", " into one
                    // string; the column is still added with whatever result came back.
                    if (MPData.does.ErrorMessage.Trim() != "")
                    {
                        errs += (errs.Trim() == "" ? "" : ", " )+ MPData.does.ErrorMessage;
                    }

                    ((IDictionary<string, object>)rElement).Add(mc.ColumnName, res);
                }
            }

            // Set after the mapping loop, so these two reserved properties overwrite any mapping
            // column that uses the same name.
            rElement.s__error = errs;

            rElement.s__orderid = AmazonOrderId;

            return rElement;
        }

        /// <summary>
        /// Walks the direct children of an element and declares each described leaf as an engine
        /// variable. Path holds the dotted path of the parent, so a child named Child under Parent
        /// gets key "Parent.Child" and is declared as "Parent_Child".
        /// </summary>
        private static void readelstovars(string Path, XElement XEl, XNamespace ns, ObservableCollection<MarkplexGetElementDescription> Els,
            MarkplexGetElementsEntity Props)
        {
            foreach (XElement el in XEl.Elements())
            {
                // Only the local name is used, so namespaces do not affect keys.
                string key = el.Name.LocalName;

                if (!string.IsNullOrWhiteSpace(Path))
                {
                    key = Path + "." + key;
                }

                // Elements whose full dotted key is not in the description list are skipped
                // together with everything beneath them.
                MarkplexGetElementDescription rEl = Els.Where(w => w.Key == key).FirstOrDefault();

                if (rEl != null)
                {
                    // A description marked IsType is a container: its children are read
                    // recursively with this key as their path prefix.
                    if (rEl.IsType)
                    {
                        readelstovars(key, el, ns, Els, Props);
                    }
                    else
                    {
                        // XElement.Value concatenates all descendant text, so a leaf is expected
                        // to hold plain text.
                        string sval = el.Value;

                        // A translation replaces the raw value only when a marketplace entry
                        // matches it exactly (case-sensitive); the matching erp text is then used
                        // before type conversion.
                        if (Props.Elements != null)
                        {
                            MarkplexGetElementEntity pEl = Props.Elements.Where(w => w.Key == key).FirstOrDefault();

                            if (pEl != null && pEl.Translation != null)
                            {
                                MarkplexTranslation pTr = pEl.Translation.Where(w => w.marketplace == sval).FirstOrDefault();
                                if (pTr != null)
                                {
                                    sval = pTr.erp;
                                }
                            }
                        }


                        // With no type name the value is declared as the raw or translated string.
                        if (rEl.TypeName == null)
                        {
                            MPData.does.Declare(key.Replace(".", "_"), sval);
                        }
                        else
                        {
                            // The type name is trimmed and lower-cased; a name outside the listed
                            // cases leaves the variable undeclared.
                            switch (rEl.TypeName.Trim().ToLower())
                            {
                                case "string":
                                    MPData.does.Declare(key.Replace(".", "_"), sval);

                                    break;
                                // Any failed parse below leaves the default value, so the variable
                                // is still declared as DateTime.MinValue, 0, false or 0m.
                                case "datetime":

                                    DateTime dat = DateTime.MinValue;                                   

                                    // Splitting on 'T' and '+' after upper-casing turns a value of
                                    // the form yyyy-MM-ddThh:mm:ss+hh:mm into three parts, and
                                    // only date and time are parsed, dropping the offset. A value
                                    // ending in Z, or with no offset, gives other part counts and
                                    // goes to the en-US branch instead.
                                    string[] dateparts = sval.ToUpper().Split(new char[] { 'T', '+' });

                                    if (dateparts.Length == 3)
                                    {
                                        DateTime.TryParse(dateparts[0] + " " + dateparts[1], out dat);
                                    }
                                    else
                                    {
                                        // Slashes become dashes before parsing with en-US culture
                                        // rules.
                                        DateTime.TryParse(sval.Replace("/", "-"), CultureInfo.CreateSpecificCulture("en-US"), DateTimeStyles.None, out dat);
                                    }

                                    MPData.does.Declare(key.Replace(".", "_"), dat);

                                    break;

                                case "int":

                                    int nval = 0;

                                    // int.TryParse uses the current culture and gives 0 for empty,
                                    // non-numeric or out-of-range text.
                                    int.TryParse(sval, out nval);

                                    MPData.does.Declare(key.Replace(".", "_"), nval);

                                    break;
                                case "boolean":

                                    Boolean bval = false;

                                    // Boolean.TryParse accepts only "true" or "false" in any case,
                                    // with surrounding white space allowed; anything else becomes
                                    // false.
                                    Boolean.TryParse(sval, out bval);

                                    MPData.does.Declare(key.Replace(".", "_"), bval);

                                    break;
                                case "decimal":
                                case "numeric":
                                case "currency":

                                    decimal dval = 0m;

                                    // NumberStyles.Number with en-US allows a comma group
                                    // separator and a dot decimal point, so "1,234.50" becomes
                                    // 1234.50m regardless of the machine's culture.
                                    decimal.TryParse(sval, NumberStyles.Number, CultureInfo.CreateSpecificCulture("en-US"), out dval);

                                    MPData.does.Declare(key.Replace(".", "_"), dval);

                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a tables object whose ErrorMessage stays empty on success. Header mapping is
        /// required; item and payment mappings are optional and their tables are filled only when
        /// they have columns. DUpdate selects a last-updated window instead of a created window,
        /// and ShowProgress receives the total order count and the number of orders whose items
        /// have been fetched.
        /// </summary>
        public static AmazonDataGetOrdersTables GetOrders(AmazonMWCPropEntity MWCProps,
            ObservableCollection<MarkplexGetElementDescription> HeaderElements, MarkplexGetMappingEntity HeadersMapping,
            ObservableCollection<MarkplexGetElementDescription> ItemElements, MarkplexGetMappingEntity ItemsMapping,
            ObservableCollection<MarkplexGetElementDescription> PaymentElements, MarkplexGetMappingEntity PaymentMapping, 
            DateTime FromDate, DateTime ToDate, bool DUpdate = true, Action<int,int> ShowProgress=null)
        {
            AmazonDataGetOrdersTables Result = new AmazonDataGetOrdersTables();

            Result.ErrorMessage = "";

            // Without header columns nothing is requested and Headers, Payment and Items all stay
            // null.
            if (HeadersMapping == null || HeadersMapping.MappingList == null || HeadersMapping.MappingList.Count == 0)
            {
                Result.ErrorMessage = "There are no columns in header mapping";

                return Result;
            }

            MarketplaceWebServiceOrdersConfig config = new MarketplaceWebServiceOrdersConfig();
            // The endpoint comes from the country and configured URL; the client signs calls with
            // the access and secret keys.
            config.ServiceURL = AmazonData.AmazonGetServiceURL(MWCProps.Country, MWCProps.ServiceUrl);

            MarketplaceWebServiceOrdersClient orderClient = new MarketplaceWebServiceOrdersClient(MWCProps.AccessKey, MWCProps.SecretKey,
                "NorveLia Markplex", "1.0", config);

            // An empty string means no further page; each loop below clears it before a call and
            // sets it again only from a NextToken element.
            string nextToken = "";

            MarketplaceWebServiceOrders.Model.ListOrdersRequest request = new MarketplaceWebServiceOrders.Model.ListOrdersRequest();
            request.SellerId = MWCProps.MerchantId;

            // DUpdate true filters on last-update time, false on creation time, using the same
            // FromDate and ToDate.
            if (DUpdate)
            {
                request.LastUpdatedAfter = FromDate;
                request.LastUpdatedBefore = ToDate;
            }
            else
            {
                request.CreatedAfter = FromDate;
                request.CreatedBefore = ToDate;
            }

            startdt = DateTime.Now;

            MarketplaceWebServiceOrders.Model.MarketplaceIdList MPIL = new MarketplaceWebServiceOrders.Model.MarketplaceIdList();
            MPIL.Id.Add(MWCProps.MarketPlaceId);
            request.MarketplaceId = MPIL;

            MarketplaceWebServiceOrders.Model.ListOrdersResponse response = null;

            // Retries the first ListOrders call only while throttled and less than 10 minutes have
            // passed since startdt; a success breaks out.
            while ((DateTime.Now - startdt).TotalMinutes < 10)
            {
                try
                {
                    response = orderClient.ListOrders(request);
                    
                    break;
                }
                catch (MarketplaceWebServiceOrdersException e1)
                {
                    // Thread.Join on the current thread cannot finish early, so it simply blocks
                    // for waittime milliseconds before the loop retries.
                    if (e1.ErrorCode == "RequestThrottled")
                    {
                        Thread.CurrentThread.Join(waittime);
                        continue;
                    }
                    else
                    {
                        // Any other service error ends the whole call; the message carries request
                        // metadata when the exception has it.
                        MarketplaceWebServiceOrders.Model.ResponseHeaderMetadata rhmd = e1.ResponseHeaderMetadata;

                        Result.ErrorMessage = "Service Exception:";
                        if (rhmd != null)
                        {
                            Result.ErrorMessage += "\r\n" + "RequestId: " + rhmd.RequestId;
                            Result.ErrorMessage += "\r\n" + "Timestamp: " + rhmd.Timestamp;
                        }

                        Result.ErrorMessage += "\r\n" + "Message: " + e1.Message;
                        Result.ErrorMessage += "\r\n" + "StatusCode: " + e1.StatusCode;
                        Result.ErrorMessage += "ErrorCode: " + e1.ErrorCode;
                        Result.ErrorMessage += "ErrorType: " + e1.ErrorType;

                        return Result;

                        
                    }
                }
            }

            // Throttled until the time limit: no response came
            if (response == null)
            {
                // Reached only when every attempt inside the 10-minute window was throttled.
                Result.ErrorMessage = "Request throttled! No response within 10 minutes.";

                return Result;
            }

            XDocument doc = null;

            // The response object is serialised to XML and parsed again, so all fields are read
            // through element names rather than model properties.
            doc = XDocument.Load(new StringReader(response.ToXML()));

            // The default namespace of this document qualifies every element name looked up in it.
            XNamespace ns = doc.Root.GetDefaultNamespace();

            XElement repel = doc.Root.Element(ns + "ListOrdersResult");

            if (repel == null)
            {
                Result.ErrorMessage += (Result.ErrorMessage.Trim() == "" ? "" : "\r\n") + "Invalid response format! ListOrdersResult element absent.";

                return Result;
            }

            if (repel.Element(ns + "NextToken") != null)
            {
                nextToken = repel.Element(ns + "NextToken").Value;
            }

            // From here on repel is the Orders element of the first page; later pages add their
            // orders to it.
            repel = repel.Element(ns + "Orders");
            if(repel == null)
            {
                Result.ErrorMessage += (Result.ErrorMessage.Trim() == "" ? "" : "\r\n") + "There are no orders!";

                return Result;
            }

            // Created only after the first page is valid, so early returns above leave both tables
            // null.
            Result.Headers = new ObservableCollection<object>();
            Result.Payment = new ObservableCollection<object>();

            // Orders with no AmazonOrderId element produce no header row and no payment rows.
            foreach (XElement Order in repel.Elements(ns + "Order"))
            {
                XElement OrId = Order.Element(ns + "AmazonOrderId");
                if (OrId != null)
                {
                    string AmazonOrderId = OrId.Value;

                    // Each header row receives the element properties stored inside the header
                    // mapping itself.
                    dynamic ro = ReadTableRow(AmazonOrderId, Order, ns, HeaderElements, HeadersMapping.RespElements, HeadersMapping);

                    if (ro != null)
                    {
                        Result.Headers.Add(ro);
                    }

                    // Payment rows are built only with a payment mapping that has columns; each
                    // PaymentExecutionDetailItem becomes one row tagged with its order id.
                    if (PaymentMapping != null && PaymentMapping.MappingList != null && PaymentMapping.MappingList.Count > 0)
                    {
                        XElement PayElements = Order.Element(ns + "PaymentExecutionDetail");

                        if (PayElements != null)
                        {
                            foreach (XElement pe in PayElements.Elements(ns + "PaymentExecutionDetailItem"))
                            {
                                dynamic ropa = ReadTableRow(AmazonOrderId, pe, ns, PaymentElements, PaymentMapping.RespElements, PaymentMapping);

                                if (ropa != null)
                                {
                                    Result.Payment.Add(ropa);
                                }
                            }
                        }
                    }
                }
            }

            // Follows next-token pages until a response has no NextToken; unlike the first
            // request, throttling here has no time limit.
            while (nextToken != "")
            {
                MarketplaceWebServiceOrders.Model.ListOrdersByNextTokenRequest request2 = new MarketplaceWebServiceOrders.Model.ListOrdersByNextTokenRequest();

                MarketplaceWebServiceOrders.Model.ListOrdersByNextTokenResponse response2 = null;

                request2.SellerId = MWCProps.MerchantId;
                request2.NextToken = nextToken;

                // Cleared before the call so a failed or token-less page ends the loop unless a
                // branch below sets it again.
                nextToken = "";

                try
                {
                    response2 = orderClient.ListOrdersByNextToken(request2);
                }
                catch (MarketplaceWebServiceOrdersException e1)
                {
                    if (e1.ErrorCode == "RequestThrottled")
                    {
                        Thread.CurrentThread.Join(waittime);
                        // The same token is restored after the wait, so the identical page is
                        // requested again.
                        nextToken = request2.NextToken;
                        continue;
                    }
                    else
                    {
                        MarketplaceWebServiceOrders.Model.ResponseHeaderMetadata rhmd = e1.ResponseHeaderMetadata;

                        Result.ErrorMessage = "Service Exception:";
                        if (rhmd != null)
                        {
                            Result.ErrorMessage += "\r\n" + "RequestId: " + rhmd.RequestId;
                            Result.ErrorMessage += "\r\n" + "Timestamp: " + rhmd.Timestamp;
                        }

                        Result.ErrorMessage += "\r\n" + "Message: " + e1.Message;
                        Result.ErrorMessage += "\r\n" + "StatusCode: " + e1.StatusCode;
                        Result.ErrorMessage += "ErrorCode: " + e1.ErrorCode;
                        Result.ErrorMessage += "ErrorType: " + e1.ErrorType;

                        return Result;

                        
                    }
                }

                doc = XDocument.Load(new StringReader(response2.ToXML()));
                ns = doc.Root.GetDefaultNamespace();

                // Next-token pages use their own result element name; its absence ends the call
                // but keeps rows already collected.
                XElement repelnext = doc.Root.Element(ns + "ListOrdersByNextTokenResult");

                if (repelnext == null)
                {
                    Result.ErrorMessage += (Result.ErrorMessage.Trim() == "" ? "" : "\r\n") + "Invalid response format! ListOrdersByNextTokenResult element absent.";

                    return Result;
                }

                if (repelnext.Element(ns + "NextToken") != null)
                {
                    nextToken = repelnext.Element(ns + "NextToken").Value;
                }

                repelnext = repelnext.Element(ns + "Orders");

                // A page without an Orders element is not an error here, unlike the first page;
                // paging continues if it carried a token.
                if (repelnext != null)
                {
                    foreach (XElement Order in repelnext.Elements(ns + "Order"))
                    {
                        XElement OrId = Order.Element(ns + "AmazonOrderId");
                        if (OrId != null)
                        {
                            string AmazonOrderId = OrId.Value;

                            dynamic ro = ReadTableRow(AmazonOrderId, Order, ns, HeaderElements, HeadersMapping.RespElements, HeadersMapping);

                            if (ro != null)
                            {
                                Result.Headers.Add(ro);
                            }

                            if (PaymentMapping != null && PaymentMapping.MappingList != null && PaymentMapping.MappingList.Count > 0)
                            {
                                XElement PayElements = Order.Element(ns + "PaymentExecutionDetail");

                                if (PayElements != null)
                                {
                                    foreach (XElement pe in PayElements.Elements(ns + "PaymentExecutionDetailItem"))
                                    {
                                        dynamic ropa = ReadTableRow(AmazonOrderId, pe, ns, PaymentElements, PaymentMapping.RespElements, PaymentMapping);

                                        if (ropa != null)
                                        {
                                            Result.Payment.Add(ropa);
                                        }
                                    }
                                }
                            }


                            // Appending each later-page order to the first page's Orders element
                            // lets the item phase below walk the orders of every page through one
                            // element.
                            repel.Add(Order);
                        }
                    }
                }
            }

            // Item rows need one ListOrderItems call per order, so this phase runs only when an
            // item mapping with columns is given.
            if (ItemsMapping != null && ItemsMapping.MappingList != null && ItemsMapping.MappingList.Count > 0)
            {
                XDocument doct = null;

                XElement repel2 = null;

                Result.Items = new ObservableCollection<object>();

                // The total counts orders from all pages, since they were gathered into repel
                // above.
                int oc = repel.Elements(ns + "Order").Count();

                int oci = 0;

                if (ShowProgress != null)
                {
                    // Reports zero progress before the first item request.
                    ShowProgress(oc, 0);
                }

                
                foreach (XElement Order in repel.Elements(ns + "Order"))
                {
                    // Cleared per order so a token left over from the previous order's item pages
                    // is not reused.
                    nextToken = "";

                    XElement OrId = Order.Element(ns + "AmazonOrderId");
                    if (OrId != null)
                    {
                        string AmazonOrderId = OrId.Value;

                        MarketplaceWebServiceOrders.Model.ListOrderItemsRequest request3 = new MarketplaceWebServiceOrders.Model.ListOrderItemsRequest();
                        request3.SellerId = MWCProps.MerchantId;
                        request3.AmazonOrderId = AmazonOrderId;

                        MarketplaceWebServiceOrders.Model.ListOrderItemsResponse response3 = null;

                        // The 133-minute limit is measured from startdt, which was set before the
                        // order requests, so it bounds the whole run rather than each order.
                        while ((DateTime.Now - startdt).TotalMinutes < 133)
                        {
                            try
                            {
                                response3 = orderClient.ListOrderItems(request3);

                                // Progress advances once per order, when its first item page
                                // arrives.
                                oci++;

                                if (ShowProgress != null)
                                {
                                    ShowProgress(oc, oci);
                                }


                                break;
                                

                            }
                            catch (MarketplaceWebServiceOrdersException e1)
                            {
                                if (e1.ErrorCode == "RequestThrottled")
                                {
                                    Thread.CurrentThread.Join(waittime);
                                    continue;
                                }
                                else
                                {
                                    MarketplaceWebServiceOrders.Model.ResponseHeaderMetadata rhmd = e1.ResponseHeaderMetadata;

                                    Result.ErrorMessage = "Service Exception:";
                                    if (rhmd != null)
                                    {
                                        Result.ErrorMessage += "\r\n" + "RequestId: " + rhmd.RequestId;
                                        Result.ErrorMessage += "\r\n" + "Timestamp: " + rhmd.Timestamp;
                                    }

                                    Result.ErrorMessage += "\r\n" + "Message: " + e1.Message;
                                    Result.ErrorMessage += "\r\n" + "StatusCode: " + e1.StatusCode;
                                    Result.ErrorMessage += "ErrorCode: " + e1.ErrorCode;
                                    Result.ErrorMessage += "ErrorType: " + e1.ErrorType;

                                    return Result;

                                    
                                }
                            }
                        }

                        // Every attempt for this order was throttled until the deadline; rows
                        // collected so far are kept and the rest of the orders are skipped.
                        if (response3 == null)
                        {
                            Result.ErrorMessage = "Request throttled! No response within 133 minutes. AmazonOrderId=" + AmazonOrderId;
                            return Result;
                        }

                        // Each order's item response is parsed with its own default namespace for
                        // the result and token lookups.
                        XDocument doc2 = XDocument.Load(new StringReader(response3.ToXML()));
                        XNamespace ns2 = doc2.Root.GetDefaultNamespace();

                        XElement repel3 = doc2.Root.Element(ns2 + "ListOrderItemsResult");

                        if (repel3 == null)
                        {
                            Result.ErrorMessage += (Result.ErrorMessage.Trim() == "" ? "" : "\r\n") + "Invalid response format! ListOrderItemsResult element absent.";
                            return Result;
                        }

                        if (repel3.Element(ns2 + "NextToken") != null)
                        {
                            nextToken = repel3.Element(ns2 + "NextToken").Value;
                        }

                        // An order whose response has no OrderItems element adds no item rows and
                        // follows no item token.
                        repel3 = repel3.Element(ns2 + "OrderItems");

                        if (repel3 != null)
                        {

                            foreach (XElement Item in repel3.Elements(ns + "OrderItem"))
                            {

                                // Each order item becomes one row carrying the order id it was
                                // requested for.
                                dynamic r = ReadTableRow(AmazonOrderId, Item, ns, ItemElements, ItemsMapping.RespElements, ItemsMapping);

                                if (r != null)
                                {
                                    Result.Items.Add(r);
                                }

                                if (repel2 != null)
                                {
                                    repel2.Add(Item);
                                }
                            }

                            // The first order with items keeps its document and OrderItems
                            // element; items read afterwards, from later pages or orders, are
                            // appended to that element.
                            if (doct == null)
                            {
                                doct = doc2;
                                repel2 = repel3;
                            }

                            // Follows item pages for the current order until no NextToken is
                            // returned; throttling here retries without a time limit.
                            while (nextToken != "")
                            {
                                MarketplaceWebServiceOrders.Model.ListOrderItemsByNextTokenRequest request4 = new MarketplaceWebServiceOrders.Model.ListOrderItemsByNextTokenRequest();
                                MarketplaceWebServiceOrders.Model.ListOrderItemsByNextTokenResponse response4 = null;
                                request4.SellerId = MWCProps.MerchantId;
                                request4.NextToken = nextToken;
                                nextToken = "";

                                try
                                {
                                    response4 = orderClient.ListOrderItemsByNextToken(request4);

                                    // A next-token page reports the unchanged count, since
                                    // progress counts orders, not pages.
                                    if (ShowProgress != null)
                                    {
                                        ShowProgress(oc, oci);
                                    }
                                }
                                catch (MarketplaceWebServiceOrdersException e1)
                                {
                                    if (e1.ErrorCode == "RequestThrottled")
                                    {
                                        Thread.CurrentThread.Join(waittime);
                                        // The token is restored so the same page is fetched again
                                        // after the wait.
                                        nextToken = request4.NextToken;
                                        continue;
                                    }
                                    else
                                    {
                                        MarketplaceWebServiceOrders.Model.ResponseHeaderMetadata rhmd = e1.ResponseHeaderMetadata;

                                        Result.ErrorMessage = "Service Exception:";
                                        if (rhmd != null)
                                        {
                                            Result.ErrorMessage += "\r\n" + "RequestId: " + rhmd.RequestId;
                                            Result.ErrorMessage += "\r\n" + "Timestamp: " + rhmd.Timestamp;
                                        }

                                        Result.ErrorMessage += "\r\n" + "Message: " + e1.Message;
                                        Result.ErrorMessage += "\r\n" + "StatusCode: " + e1.StatusCode;
                                        Result.ErrorMessage += "ErrorCode: " + e1.ErrorCode;
                                        Result.ErrorMessage += "ErrorType: " + e1.ErrorType;

                                        return Result;

                                        
                                    }
                                }

                                // The next-token page is parsed like the first item page, and ns
                                // is replaced by this document's default namespace.
                                doc2 = XDocument.Load(new StringReader(response4.ToXML()));
                                ns = doc2.Root.GetDefaultNamespace();

                                repel3 = doc2.Root.Element(ns + "ListOrderItemsByNextTokenResult");

                                if (repel3 == null)
                                {
                                    Result.ErrorMessage += (Result.ErrorMessage.Trim() == "" ? "" : "\r\n") + "Invalid response format! ListOrderItemsByNextTokenResult element absent. AmazonOrderId="+AmazonOrderId;

                                    return Result;
                                }

                                if (repel3.Element(ns + "NextToken") != null)
                                {
                                    nextToken = repel3.Element(ns + "NextToken").Value;
                                }

                                repel3 = repel3.Element(ns + "OrderItems");
                                // Rows from this page are added in the same way as those from the
                                // order's first item page.
                                if (repel3 != null)
                                {
                                    foreach (XElement Item in repel3.Elements(ns + "OrderItem"))
                                    {
                                        dynamic r = ReadTableRow(AmazonOrderId, Item, ns, ItemElements, ItemsMapping.RespElements, ItemsMapping);

                                        if (r != null)
                                        {
                                            Result.Items.Add(r);
                                        }

                                        if (repel2 != null)
                                        {
                                            repel2.Add(Item);
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // On success ErrorMessage is empty, and Items is null when no item mapping was given.
            return Result;
        }
    }
}
