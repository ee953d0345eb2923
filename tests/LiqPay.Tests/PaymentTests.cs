/*
 * Runs LiqPay checkout end to end against a shared in-memory host. An order is placed at
 * /Checkout/Confirm, the signed gateway page is parsed, and server callbacks are posted to
 * HandlerIPN as base64 JSON with a signature. Payment status and note count are then read back
 * through the order service. Each test saves its settings first, because the host keeps the
 * settings of earlier tests.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.LiqPay;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Xunit;

namespace LiqPay.Tests
{
    public class PaymentTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public PaymentTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            _client = factory.Client();
        }

        /// <summary>
        /// Places an order of that cart total at checkout; returns its id and where the shopper is sent
        /// </summary>
        private async Task<(int OrderId, string Location)> PlaceOrderAsync(decimal total)
        {
            // The checkout form names LiqPay as payment method and sends the total with currency
            // UAH at rate 2.
            var response = await _client.PostForm("/Checkout/Confirm", new Dictionary<string, string>
            {
                ["paymentMethod"] = Shop.SystemName, ["total"] = total.ToString(), ["currencyCode"] = "UAH", ["currencyRate"] = "2"
            });
            var location = response.Headers.Location.ToString();
            // The order id is the last segment of the redirect, e.g. ".../LiqPayGateway/7" gives
            // 7.
            return (int.Parse(location.Split('/').Last()), location);
        }

        private async Task<(PaymentStatus Status, int Notes)> GetOrderAsync(int orderId)
        {
            var orderService = _factory.Service<IOrderService>();
            var order = await orderService.GetOrderByIdAsync(orderId);
            // The number of notes shows whether a callback was accepted, since a paid order is
            // expected to have exactly one note.
            return (order.PaymentStatus, (await orderService.GetOrderNotesByOrderIdAsync(orderId)).Count);
        }

        private Task<HttpResponseMessage> CallbackAsync(object orderId, string amount, string publicKey = "pub", string privateKey = "priv")
        {
            // The order id is taken as object and turned into a string, so any id, including one
            // that does not exist, can be sent.
            var json = new JObject { ["public_key"] = publicKey, ["amount"] = amount, ["currency"] = "UAH", ["order_id"] = orderId.ToString(), ["status"] = "success" };
            var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.ToString()));
            // The signature uses Shop.Signature: SHA1 over private key, data and private key,
            // encoded as base64. The default keys match the "pub"/"priv" that Configure saves.
            return _client.PostForm("/MelveVo.LiqPay/HandlerIPN", new Dictionary<string, string> { ["data"] = data, ["signature"] = Shop.Signature(privateKey, data) });
        }

        [Fact]
        public async Task Checkout_lists_LiqPay_and_the_placed_order_goes_pending_to_the_signed_gateway_page()
        {
            // A percentage fee of 10 on a cart of 200 gives "Fee: 20", and the order total becomes
            // 220.
            await _client.Configure("", ("AdditionalFee", "10"), ("AdditionalFeePercentage", "true"));
            var checkout = await _client.GetStringAsync("/Checkout?total=200");
            Assert.Contains("Pay by card through LiqPay", checkout);
            Assert.Contains("Fee: 20", checkout);
            Assert.Contains("liqpay-payment-info", checkout);

            var (orderId, location) = await PlaceOrderAsync(200);
            Assert.Equal($"http://localhost/PaymentLiqPay/LiqPayGateway/{orderId}", location);
            Assert.Equal((PaymentStatus.Pending, 0), await GetOrderAsync(orderId));
            Assert.Equal(220, (await _factory.Service<IOrderService>().GetOrderByIdAsync(orderId)).OrderTotal);

            // The page is HTML-decoded first, so encoded characters in the base64 attribute values
            // match as plain text.
            var gateway = WebUtility.HtmlDecode(await _client.GetStringAsync(location));
            Assert.Contains("action=\"https://www.liqpay.ua/api/3/checkout\"", gateway);
            var data = Regex.Match(gateway, "name=\"data\" value=\"([^\"]+)\"").Groups[1].Value;
            // The signature is computed again from the extracted data with "priv" and must match
            // the form field.
            Assert.Contains($"name=\"signature\" value=\"{Shop.Signature("priv", data)}\"", gateway);
            var request = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
            // The gateway request is expected to carry amount "1". A callback is accepted only
            // with that same amount.
            Assert.Equal(("pub", "1", "Testing payment", "UAH", orderId.ToString()),
                ((string)request["public_key"], (string)request["amount"], (string)request["description"], (string)request["currency"], (string)request["order_id"]));
            Assert.Equal(_factory.Settings<LiqPayPaymentSettings>().IPNHandler, (string)request["server_url"]);
            Assert.EndsWith($"/LiqPay/Return?orderId={orderId}", (string)request["result_url"]);

            // With SkipPaymentInfo on, checkout no longer shows the payment info block.
            await _client.Configure("", ("SkipPaymentInfo", "true"));
            Assert.DoesNotContain("liqpay-payment-info", await _client.GetStringAsync("/Checkout"));
        }

        [Fact]
        public async Task A_good_callback_marks_the_order_paid_with_a_note_in_test_mode_too_and_with_a_decimal_point()
        {
            // Saving the defaults resets options left on by other tests, such as test mode.
            await _client.Configure();
            var (orderId, _) = await PlaceOrderAsync(50);
            Assert.Equal(HttpStatusCode.OK, (await CallbackAsync(orderId, "1")).StatusCode);
            Assert.Equal((PaymentStatus.Paid, 1), await GetOrderAsync(orderId));
            Assert.Contains("Status: success", await _client.GetStringAsync($"/orderdetails/{orderId}"));

            // Test mode must not stop a correctly signed callback from marking the order paid.
            await _client.Configure("", ("isTestMode", "true"));
            (orderId, _) = await PlaceOrderAsync(50);
            await CallbackAsync(orderId, "1");
            Assert.Equal((PaymentStatus.Paid, 1), await GetOrderAsync(orderId));

            // LiqPay writes amounts with a decimal point
            (orderId, _) = await PlaceOrderAsync(50);
            // "1.00" must be taken as equal to the expected amount "1".
            await CallbackAsync(orderId, "1.00");
            Assert.Equal((PaymentStatus.Paid, 1), await GetOrderAsync(orderId));
        }

        [Fact]
        public async Task Callbacks_with_missing_fields_a_bad_signature_another_key_an_unknown_order_or_a_wrong_amount_change_nothing()
        {
            await _client.Configure();
            var (orderId, _) = await PlaceOrderAsync(50);
            // Each post below differs from a good callback in one way: no signature, a signature
            // made with another private key, another public key, an order id that does not exist,
            // or amount 2 instead of 1. None of them may change the order.
            await _client.PostForm("/MelveVo.LiqPay/HandlerIPN", new Dictionary<string, string> { ["data"] = "e30=" });
            await CallbackAsync(orderId, "1", privateKey: "other");
            await CallbackAsync(orderId, "1", publicKey: "other");
            await CallbackAsync(orderId + 1000, "1");
            await CallbackAsync(orderId, "2");
            Assert.Equal((PaymentStatus.Pending, 0), await GetOrderAsync(orderId));
        }

        [Fact]
        public async Task Return_leads_to_the_order_page_or_home_and_the_error_page_shows_its_message()
        {
            // Return with an order id redirects to that order's details page. HandlerReturn with
            // no id redirects to home.
            Assert.Equal("/orderdetails/5", (await _client.GetAsync("/LiqPay/Return?orderId=5")).Headers.Location.ToString());
            Assert.Equal("/", (await _client.GetAsync("/MelveVo.LiqPay/HandlerReturn")).Headers.Location.ToString());
            Assert.Contains("Payment declined", await _client.GetStringAsync("/PaymentLiqPay/ErrorMessage?ErrorMessage=Payment%20declined"));
        }

        [Fact]
        public async Task Capture_refund_void_and_recurring_payments_are_not_supported()
        {
            // The processor is resolved inside a scope that is disposed when the test ends.
            using var scope = _factory.Services.CreateScope();
            var processor = scope.ServiceProvider.GetRequiredService<IPaymentMethod>();
            // Each unsupported operation returns exactly one error, and that error names the
            // operation.
            Assert.Equal("Capture method not supported", (await processor.CaptureAsync(new CapturePaymentRequest())).Errors.Single());
            Assert.Equal("Refund method not supported", (await processor.RefundAsync(new RefundPaymentRequest())).Errors.Single());
            Assert.Equal("Void method not supported", (await processor.VoidAsync(new VoidPaymentRequest())).Errors.Single());
            Assert.Equal("Recurring payment not supported", (await processor.ProcessRecurringPaymentAsync(new ProcessPaymentRequest())).Errors.Single());
            Assert.Equal("Recurring payment not supported", (await processor.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Errors.Single());
        }
    }
}
