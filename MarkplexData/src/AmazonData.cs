/*
 * Holds the marketplace account entity, the country-to-endpoint table with its lookup, and the
 * catalogues of response elements a mapping can choose from for order headers, items and payments.
 * The account saves its six strings as children of an AmazonMWC element, reflecting over one name
 * list so that saving and loading use the same names. AmazonGetServiceURL prefers an entered URL
 * to the table. Each catalogue is a flat ordered list in which containers are marked IsType and
 * their leaves carry dotted keys below them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using MarkplexData;

namespace MarkplexAmazonData
{
    /// <summary>
    /// The marketplace account a fetch uses.
    /// </summary>
    public class AmazonMWCPropEntity : MarkplexEntity
    {
        /// <summary>
        /// Every field starts as "", so an account that was never loaded saves empty elements
        /// rather than failing on nulls.
        /// </summary>
        string _merchantid = "", _marketplaceid = "", _accesskey = "", _secretkey = "", _country = "", _serviceurl = "";
        public string MerchantId { get { return _merchantid; } set { Set(ref _merchantid, value); } }
        public string MarketPlaceId { get { return _marketplaceid; } set { Set(ref _marketplaceid, value); } }
        public string AccessKey { get { return _accesskey; } set { Set(ref _accesskey, value); } }
        public string SecretKey { get { return _secretkey; } set { Set(ref _secretkey, value); } }
        public string Country { get { return _country; } set { Set(ref _country, value); } }
        public string ServiceUrl { get { return _serviceurl; } set { Set(ref _serviceurl, value); } }

        /// <summary>
        /// Each entry must match a property name exactly, because ToXElement and FromXElement look
        /// it up with GetProperty; a misspelled entry returns null there and throws
        /// NullReferenceException.
        /// </summary>
        static readonly string[] Names = { "MerchantId", "MarketPlaceId", "AccessKey", "SecretKey", "Country", "ServiceUrl" };

        public XElement ToXElement()
        {
            // Each property becomes a child named after it, for example MerchantId holding the
            // merchant id text. A null value would give an empty element that reads back as "".
            return new XElement("AmazonMWC", Names.Select(n => new XElement(n, GetType().GetProperty(n).GetValue(this))));
        }

        public void FromXElement(XElement e)
        {
            // The current value is passed as the default, so a child missing from e leaves that
            // property unchanged. Each value that is present is assigned through its setter and so
            // raises PropertyChanged for the bound form.
            foreach (string n in Names)
                GetType().GetProperty(n).SetValue(this, XVal(e, n, (string)GetType().GetProperty(n).GetValue(this)));
        }
    }

    /// <summary>
    /// Static lookup data shared by the account form and the endpoint lookup.
    /// </summary>
    public static class AmazonData
    {
        /// <summary>
        /// The countries of the marketplace and the service endpoint of each one's region.
        /// </summary>
        public static readonly Dictionary<string, string> Countries = new Dictionary<string, string>
        {
            { "US", "https://mws.amazonservices.com" },
            { "CA", "https://mws.amazonservices.ca" },
            { "MX", "https://mws.amazonservices.com.mx" },
            { "BR", "https://mws.amazonservices.com" },
            { "UK", "https://mws-eu.amazonservices.com" },
            { "DE", "https://mws-eu.amazonservices.com" },
            { "FR", "https://mws-eu.amazonservices.com" },
            { "IT", "https://mws-eu.amazonservices.com" },
            { "ES", "https://mws-eu.amazonservices.com" },
            { "IN", "https://mws.amazonservices.in" },
            { "JP", "https://mws.amazonservices.jp" },
            { "CN", "https://mws.amazonservices.com.cn" },
            { "AU", "https://mws.amazonservices.com.au" }
        };

        /// <summary>
        /// serviceUrl when it is not blank, else the endpoint of the country's region ("" for an
        /// unknown country).
        /// </summary>
        public static string AmazonGetServiceURL(string country, string serviceUrl)
        {
            // An entered URL takes priority and is returned trimmed; a URL made only of whitespace
            // counts as blank.
            if (!string.IsNullOrWhiteSpace(serviceUrl))
                return serviceUrl.Trim();
            string url;
            // The country is trimmed and upper-cased before the lookup, so " de " finds the key
            // DE. A null country is treated as "", which matches no key, so the result is "".
            return Countries.TryGetValue((country ?? "").Trim().ToUpper(), out url) ? url : "";
        }
    }

    /// <summary>
    /// The elements of the Orders API (2013-09-01) that a mapping can use.
    /// </summary>
    public static class AmazonMapping
    {
        /// <summary>
        /// Builds one catalogue entry. istype marks a container with no value of its own. essential
        /// is set only by OrderId among the shown entries.
        /// </summary>
        static MarkplexGetElementDescription E(string key, string type, string description, bool istype = false, bool essential = false)
        {
            return new MarkplexGetElementDescription { Key = key, TypeName = type, Description = description, IsType = istype, IsEssential = essential };
        }

        /// <summary>
        /// Appends a money element as three entries: the container, key.CurrencyCode as string, and
        /// key.Amount as decimal. For example, "ItemPrice" yields ItemPrice, ItemPrice.CurrencyCode
        /// and ItemPrice.Amount, with the container placed before its leaves.
        /// </summary>
        static void Money(ObservableCollection<MarkplexGetElementDescription> l, string key, string description)
        {
            l.Add(E(key, null, description, true));
            l.Add(E(key + ".CurrencyCode", "string", "Three-digit currency code (ISO 4217)"));
            l.Add(E(key + ".Amount", "decimal", "Amount"));
        }

        /// <summary>
        /// The only essential entry, and the first entry of each of the three catalogues, so every
        /// list carries the order identifier.
        /// </summary>
        static MarkplexGetElementDescription OrderId()
        {
            return E("AmazonOrderId", "string", "Amazon-defined order identifier (3-7-7)", false, true);
        }

        /// <summary>
        /// Order header catalogue; entries keep the order in which they are added.
        /// </summary>
        public static ObservableCollection<MarkplexGetElementDescription> CreateOrderHeaderFieldsList()
        {
            var l = new ObservableCollection<MarkplexGetElementDescription>
            {
                OrderId(),
                E("SellerOrderId", "string", "Seller-defined order identifier"),
                E("PurchaseDate", "datetime", "Date when the order was created"),
                E("LastUpdateDate", "datetime", "Date when the order was last updated"),
                E("OrderStatus", "string", "Pending, Unshipped, PartiallyShipped, Shipped, Canceled, Unfulfillable"),
                E("FulfillmentChannel", "string", "AFN (fulfilled by Amazon) or MFN (by the seller)"),
                E("SalesChannel", "string", "Sales channel of the first item"),
                E("OrderChannel", "string", "Order channel of the first item"),
                E("ShipServiceLevel", "string", "Shipment service level"),
                E("ShippingAddress", null, "Shipping address", true),
                E("ShippingAddress.Name", "string", "Name"),
                E("ShippingAddress.AddressLine1", "string", "Street address"),
                E("ShippingAddress.AddressLine2", "string", "Additional street address"),
                E("ShippingAddress.AddressLine3", "string", "Additional street address"),
                E("ShippingAddress.City", "string", "City"),
                E("ShippingAddress.County", "string", "County"),
                E("ShippingAddress.District", "string", "District"),
                E("ShippingAddress.StateOrRegion", "string", "State or region"),
                E("ShippingAddress.PostalCode", "string", "Postal code"),
                E("ShippingAddress.CountryCode", "string", "Two-digit country code (ISO 3166-1)"),
                E("ShippingAddress.Phone", "string", "Phone number"),
                E("ShippingAddress.AddressType", "string", "Residential or Commercial")
            };
            // The money triple cannot go inside a collection initializer, so it is appended here,
            // and the loop after it keeps the remaining fields following OrderTotal.
            Money(l, "OrderTotal", "Total charge for the order");
            foreach (var e in new[]
            {
                E("NumberOfItemsShipped", "int", "Number of items shipped"),
                E("NumberOfItemsUnshipped", "int", "Number of items not shipped"),
                E("PaymentMethod", "string", "COD, CVS or Other"),
                E("MarketplaceId", "string", "Marketplace where the order was placed"),
                E("BuyerEmail", "string", "Anonymized e-mail address of the buyer"),
                E("BuyerName", "string", "Name of the buyer"),
                E("ShipmentServiceLevelCategory", "string", "Expedited, FreeEconomy, NextDay, SameDay, SecondDay, Scheduled, Standard"),
                E("ShippedByAmazonTFM", "boolean", "Shipped by Amazon Transportation for Merchants"),
                E("TFMShipmentStatus", "string", "Status of the TFM shipment"),
                E("CbaDisplayableShippingLabel", "string", "Seller-customized shipment service level"),
                E("OrderType", "string", "StandardOrder or Preorder"),
                E("EarliestShipDate", "datetime", "Start of the shipping period"),
                E("LatestShipDate", "datetime", "End of the shipping period"),
                E("EarliestDeliveryDate", "datetime", "Start of the delivery period"),
                E("LatestDeliveryDate", "datetime", "End of the delivery period"),
                E("IsBusinessOrder", "boolean", "Order for a business buyer"),
                E("PurchaseOrderNumber", "string", "Purchase order number of a business buyer"),
                E("IsPrime", "boolean", "Prime order"),
                E("IsPremiumOrder", "boolean", "Premium shipping order")
            })
                l.Add(e);
            return l;
        }

        /// <summary>
        /// Order item catalogue, built the same way: an initializer, then money triples, then a
        /// loop for the rest.
        /// </summary>
        public static ObservableCollection<MarkplexGetElementDescription> CreateOrderItemFieldsList()
        {
            var l = new ObservableCollection<MarkplexGetElementDescription>
            {
                OrderId(),
                E("ASIN", "string", "Amazon Standard Identification Number"),
                E("SellerSKU", "string", "Seller stock keeping unit"),
                E("OrderItemId", "string", "Amazon-defined order item identifier"),
                E("Title", "string", "Name of the product"),
                E("QuantityOrdered", "int", "Number of items in the order"),
                E("QuantityShipped", "int", "Number of items shipped"),
                E("PointsGranted", null, "Amazon Points granted", true),
                E("PointsGranted.PointsNumber", "int", "Number of points"),
            };
            // Money elements can nest inside a container. This call yields
            // PointsGranted.PointsMonetaryValue with its .CurrencyCode and .Amount below
            // PointsGranted, so keys may run two dots deep.
            Money(l, "PointsGranted.PointsMonetaryValue", "Monetary value of the points");
            Money(l, "ItemPrice", "Selling price of the items");
            Money(l, "ShippingPrice", "Shipping price");
            Money(l, "GiftWrapPrice", "Gift wrap price");
            Money(l, "ItemTax", "Tax on the item price");
            Money(l, "ShippingTax", "Tax on the shipping price");
            Money(l, "GiftWrapTax", "Tax on the gift wrap price");
            Money(l, "ShippingDiscount", "Discount on the shipping price");
            Money(l, "PromotionDiscount", "Total of all promotional discounts");
            Money(l, "CODFee", "Fee charged for COD service");
            Money(l, "CODFeeDiscount", "Discount on the COD fee");
            foreach (var e in new[]
            {
                E("PromotionIds", null, "Promotion identifiers", true),
                E("PromotionIds.PromotionId", "string", "Promotion identifier"),
                E("GiftMessageText", "string", "Gift message"),
                E("GiftWrapLevel", "string", "Gift wrap level"),
                E("InvoiceData", null, "Invoice information (China)", true),
                E("InvoiceData.InvoiceRequirement", "string", "Individual, Consolidated or MustNotSend"),
                E("InvoiceData.BuyerSelectedInvoiceCategory", "string", "Invoice category chosen by the buyer"),
                E("InvoiceData.InvoiceTitle", "string", "Title of the invoice"),
                E("InvoiceData.InvoiceInformation", "string", "Additional invoice information"),
                E("ConditionNote", "string", "Condition of the item as described by the seller"),
                E("ConditionId", "string", "Condition of the item"),
                E("ConditionSubtypeId", "string", "Subcondition of the item"),
                E("ScheduledDeliveryStartDate", "datetime", "Start of the scheduled delivery window"),
                E("ScheduledDeliveryEndDate", "datetime", "End of the scheduled delivery window"),
                E("PriceDesignation", "string", "BusinessPrice for a business buyer")
            })
                l.Add(e);
            return l;
        }

        /// <summary>
        /// Payment catalogue: the order id, the Payment money triple, then the payment method.
        /// </summary>
        public static ObservableCollection<MarkplexGetElementDescription> CreateOrderPaymentFieldsList()
        {
            var l = new ObservableCollection<MarkplexGetElementDescription> { OrderId() };
            Money(l, "Payment", "Amount paid by this payment method");
            l.Add(E("PaymentMethod", "string", "COD, GC or PointsAccount"));
            return l;
        }
    }
}
