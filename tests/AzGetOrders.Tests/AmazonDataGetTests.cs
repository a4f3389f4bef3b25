/*
 * Exercises AmazonDataGet.GetOrders against a Service instance that exposes a URL, checking that
 * order headers, items and payments come back as row tables built through expression-based column
 * mappings. Three mapping entities live on the test instance and feed every call through Get,
 * which pairs each one with its field list from AmazonMapping. The progress callback and the
 * service's request counter show paging and retries. For the time-limit cases, the tests change
 * the static waittime and the private static startdt through reflection, and they restore waittime
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MarkplexAmazonData;
using MarkplexData;
using PriteLix;
using Xunit;
using static AzGetOrders.Tests.Helpers;

namespace AzGetOrders.Tests
{
    public class AmazonDataGetTests
    {
        /// <summary>
        /// Each pair names a target column and then an expression over the order's fields. Total
        /// divides the amount by 1000, so O1's 1500 becomes 1.5, and City upper-cases the city, so
        /// the asserts check evaluated values, not raw ones.
        /// </summary>
        MarkplexGetMappingEntity headers = Mapping("OrderID", "AmazonOrderId", "Total", "OrderTotal_Amount / 1000", "Status", "OrderStatus",
            "Created", "PurchaseDate", "Prime", "IsPrime", "City", "ShippingAddress_City.ToUpper()");
        /// <summary>
        /// Sum is the product of quantity and item price, and the first item's value is asserted as
        /// 21.00.
        /// </summary>
        MarkplexGetMappingEntity items = Mapping("Order", "AmazonOrderId", "Sku", "SellerSKU", "Sum", "QuantityOrdered * ItemPrice_Amount");
        MarkplexGetMappingEntity payments = Mapping("Order", "AmazonOrderId", "Amount", "Payment_Amount", "Method", "PaymentMethod");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Shipped
        /// becomes S in the Status column, while an untranslated value such as Pending passes
        /// through as it is.
        /// </summary>
        public AmazonDataGetTests()
        {
            Translate(headers, "OrderStatus", "Shipped", "S");
        }

        /// <summary>
        /// Builds the account from the service URL and the seller. Seller defaults to S1, and an
        /// empty seller is passed on purpose to make the service reject the call.
        /// </summary>
        AmazonDataGetOrdersTables Get(string url, DateTime from, DateTime to, bool updated, Action<int, int> progress = null, string seller = "S1")
        {
            return AmazonDataGet.GetOrders(Account(url, seller), AmazonMapping.CreateOrderHeaderFieldsList(), headers, AmazonMapping.CreateOrderItemFieldsList(), items,
                AmazonMapping.CreateOrderPaymentFieldsList(), payments, from, to, updated, progress);
        }

        [Fact]
        public void CreatedWindowOverSeveralPages()
        {
            var progress = new List<int>();
            AmazonDataGetOrdersTables res;
            // The callback gets the total and the done count. It asserts that every call reports 5
            // orders in all and records the done counts for the checks at the end.
            using (Service s = new Service())
                res = Get(s.Url, new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 5, 6, 0, 0, 0, DateTimeKind.Utc), false, (all, done) => { Assert.Equal(5, all); progress.Add(done); });
            Assert.Equal("", res.ErrorMessage);
            // The five orders of the created window arrive in this order, spread over the pages
            // the service returns.
            Assert.Equal(new[] { "O1", "O2", "O3", "O4", "O5" }, res.Headers.Select(h => Row(h)["OrderID"]));
            var o1 = Row(res.Headers[0]);
            Assert.Equal(1.5m, o1["Total"]);
            Assert.Equal("S", o1["Status"]);
            Assert.Equal("Pending", Row(res.Headers[1])["Status"]);
            // Created is compared after conversion to UTC, so the assert does not depend on the
            // kind or zone of the returned value.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), ((DateTime)o1["Created"]).ToUniversalTime());
            Assert.Equal(true, o1["Prime"]);
            Assert.Equal("BERLIN", o1["City"]);
            // s__error and s__orderid are extra columns added next to the mapped ones. An empty
            // s__error means every expression of the row evaluated.
            Assert.Equal("", o1["s__error"]);
            Assert.Equal("O1", o1["s__orderid"]);
            // an element the row lacks is not left over from the row before
            Assert.Null(Row(res.Headers[1])["City"]);
            // The second order has no ShippingAddress_City, so its City expression fails. The
            // message goes into that row's s__error and the run goes on.
            Assert.Contains("Unknown variable ShippingAddress_City", (string)Row(res.Headers[1])["s__error"]);

            // Items of all orders are flattened into one table, seven SKUs for five orders, with
            // O1's three items first.
            Assert.Equal(new[] { "A", "B", "C", "D", "E", "F", "G" }, res.Items.Select(i => Row(i)["Sku"]));
            Assert.Equal(new object[] { "O1", "O1", "O1" }, res.Items.Take(3).Select(i => Row(i)["s__orderid"]));
            Assert.Equal(21.00m, Row(res.Items[0])["Sum"]);
            Assert.Equal("O5", Row(res.Items[6])["Order"]);

            // Only O1 has payments, and it has two of them.
            Assert.Equal(2, res.Payment.Count);
            Assert.Equal(new object[] { 1000.00m, 500.00m }, res.Payment.Select(p => Row(p)["Amount"]));
            Assert.Equal(new object[] { "O1", "O1" }, res.Payment.Select(p => Row(p)["Order"]));
            Assert.Equal("GC", Row(res.Payment[1])["Method"]);

            // Progress starts at 0 before any order is done and ends at 5. Distinct allows the
            // same count to be reported more than once.
            Assert.Equal(0, progress.First());
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, progress.Distinct());
        }

        [Fact]
        public void UpdatedWindowAndThrottling()
        {
            // waittime is static and shared by every test, so its value is saved here and put back
            // in finally, even if an assert fails.
            int wait = AmazonDataGet.waittime;
            AmazonDataGet.waittime = 10;
            try
            {
                // throttle: 2 makes the service throttle two requests, and those are counted in
                // the request total below.
                using (Service s = new Service(throttle: 2))
                {
                    AmazonDataGetOrdersTables res = Get(s.Url, new DateTime(2024, 5, 10, 0, 0, 0, DateTimeKind.Utc), new DateTime(2024, 5, 13, 0, 0, 0, DateTimeKind.Utc), true);
                    Assert.Equal("", res.ErrorMessage);
                    // With updated set to true, only the orders changed in this window come back:
                    // O1, O3 and O5.
                    Assert.Equal(new[] { "O1", "O3", "O5" }, res.Headers.Select(h => Row(h)["OrderID"]));
                    Assert.Equal("KÖLN", Row(res.Headers[1])["City"]);
                    Assert.Equal(5, res.Items.Count);
                    // 2 throttled + 2 order pages + 3 orders' items + 1 more item page
                    Assert.Equal(8, s.Server.Requests);
                }

                // throttled past the time limit of the first call, then of the item calls
                FieldInfo start = typeof(AmazonDataGet).GetField("startdt", BindingFlags.NonPublic | BindingFlags.Static);
                // throttle: 1000 keeps the service throttling for the whole call, so only the time
                // limit can end it.
                using (Service s = new Service(throttle: 1000))
                {
                    // A second thread waits for the first request, then uses reflection to move
                    // startdt 11 minutes back, past the 10-minute limit named in the expected
                    // message.
                    Thread late = new Thread(() => { while (s.Server.Requests == 0) Thread.Sleep(5); start.SetValue(null, DateTime.Now.AddMinutes(-11)); });
                    late.Start();
                    AmazonDataGetOrdersTables res = Get(s.Url, new DateTime(2024, 5, 1), new DateTime(2024, 5, 6), false);
                    // Join makes sure the reflection write has happened before the result is
                    // checked.
                    late.Join();
                    Assert.Equal("Request throttled! No response within 10 minutes.", res.ErrorMessage);
                }
                using (Service s = new Service())
                {
                    // Rewinding startdt from the progress callback lets the order pages succeed
                    // first. The limit is then hit on a later call, and the message ends with that
                    // order's id.
                    AmazonDataGetOrdersTables res = Get(s.Url, new DateTime(2024, 5, 1), new DateTime(2024, 5, 6), false, (all, done) => start.SetValue(null, DateTime.Now.AddMinutes(-134)));
                    Assert.Equal("Request throttled! No response within 133 minutes. AmazonOrderId=O1", res.ErrorMessage);
                }
            }
            finally
            {
                AmazonDataGet.waittime = wait;
            }
        }

        [Fact]
        public void ServiceErrorIsReported()
        {
            AmazonDataGetOrdersTables res;
            // An empty seller makes the service answer with an error instead of orders.
            using (Service s = new Service())
                res = Get(s.Url, new DateTime(2024, 5, 1), new DateTime(2024, 5, 6), false, null, "");
            // A service failure comes back as one message holding the error code, the HTTP status
            // and the request id, and Headers stays null rather than empty.
            Assert.StartsWith("Service Exception:", res.ErrorMessage);
            Assert.Contains("InvalidParameterValue", res.ErrorMessage);
            Assert.Contains("StatusCode: BadRequest", res.ErrorMessage);
            Assert.Contains("RequestId: ", res.ErrorMessage);
            Assert.Null(res.Headers);
        }

        [Fact]
        public void EmptyHeaderMappingAndEmptyWindow()
        {
            // This clears only this instance's mapping, because each test gets new fields. The
            // call must return the mapping error, and the address it is given has no service
            // behind it.
            headers.MappingList.Clear();
            AmazonDataGetOrdersTables res = Get("http://127.0.0.1:1", DateTime.Today, DateTime.Today, false);
            Assert.Equal("There are no columns in header mapping", res.ErrorMessage);

            // Reassigning headers works because Get reads the field on each call.
            headers = Mapping("OrderID", "AmazonOrderId");
            using (Service s = new Service())
                res = Get(s.Url, new DateTime(2023, 1, 1), new DateTime(2023, 2, 1), false);
            Assert.Equal("", res.ErrorMessage);
            // A window with no orders gives empty tables that are not null, and no error.
            Assert.Empty(res.Headers);
            Assert.Empty(res.Items);
            Assert.Empty(res.Payment);
        }
    }
}
