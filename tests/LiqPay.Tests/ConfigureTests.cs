/*
 * Tests the LiqPay settings page of the admin area on an in-memory host that every test in the
 * class shares. Each test posts the form through the Configure helper, which fills in keys "pub"
 * and "priv", no fee and all options off for any field it is not given. The test then checks the
 * rendered page, the stored settings and the handlers those settings point to. Saved settings
 * carry over between tests in this class, so each test first saves the values it relies on.
 */
using System.Net;
using MelveVo.Plugin.Payments.LiqPay;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace LiqPay.Tests
{
    public class ConfigureTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public ConfigureTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // Redirects are not followed, so a test can assert a redirect status, as the log test
            // does at its end.
            _client = factory.Client();
        }

        [Fact]
        public async Task Settings_saved_for_all_stores_are_shown_and_the_saved_IPN_URL_reaches_the_handler()
        {
            var page = await _client.GetStringAsync(Shop.ConfigureUrl);
            Assert.Contains("No licence key", page);

            // An empty query saves for all stores. Fields not named here keep the helper's
            // defaults, so Private_Key is saved as "priv".
            var response = await _client.Configure("", ("Public_Key", "pub1"), ("AdditionalFee", "7"), ("isTestMode", "true"), ("Locale", "en"));
            Assert.Contains("The plugin has been saved.", await response.Content.ReadAsStringAsync());
            page = await _client.GetStringAsync(Shop.ConfigureUrl);
            Assert.Contains("value=\"pub1\"", page);
            Assert.Contains("<option selected=\"selected\" value=\"en\">", page);

            var settings = _factory.Settings<LiqPayPaymentSettings>();
            Assert.Equal(("pub1", 7m, true), (settings.Public_Key, settings.AdditionalFee, settings.isTestMode));
            // The handler URL is saved as an absolute address. A post with an empty form to that
            // address must still get 200 back.
            Assert.Equal("http://localhost/melvevo.liqpay/handleripn", settings.IPNHandler);
            var callback = await _client.PostForm(settings.IPNHandler, new Dictionary<string, string>());
            Assert.Equal(HttpStatusCode.OK, callback.StatusCode);
        }

        [Fact]
        public async Task A_store_override_is_what_that_store_loads_until_it_is_unticked()
        {
            await _client.Configure("", ("Public_Key", "all-stores"));
            // With storeScope=1 and the override flag sent, only store 1 gets "store-1". Store 0
            // keeps the all-stores value.
            await _client.Configure("?storeScope=1", ("Public_Key", "store-1"), ("Public_Key_OverrideForStore", "true"));
            Assert.Equal("store-1", _factory.Settings<LiqPayPaymentSettings>(1).Public_Key);
            Assert.Equal("all-stores", _factory.Settings<LiqPayPaymentSettings>(0).Public_Key);
            Assert.Matches("checked=\"checked\"[^>]*id=\"Public_Key_OverrideForStore\"", await _client.GetStringAsync(Shop.ConfigureUrl + "?storeScope=1"));

            // The helper sends no Public_Key_OverrideForStore field, which unticks the override.
            // Store 1 then loads the all-stores value again.
            await _client.Configure("?storeScope=1", ("Public_Key", "store-1"));
            Assert.Equal("all-stores", _factory.Settings<LiqPayPaymentSettings>(1).Public_Key);
        }

        [Fact]
        public async Task A_fee_that_is_no_number_saves_nothing_and_is_shown_again()
        {
            await _client.Configure("", ("Public_Key", "kept"));
            var response = await _client.Configure("", ("Public_Key", "refused"), ("AdditionalFee", "abc"));
            var page = await response.Content.ReadAsStringAsync();
            Assert.Contains("value=\"abc\"", page);
            Assert.DoesNotContain("The plugin has been saved.", page);
            // The valid Public_Key in the refused post is not stored either, so a bad fee rejects
            // the whole form.
            Assert.Equal("kept", _factory.Settings<LiqPayPaymentSettings>().Public_Key);
        }

        [Fact]
        public async Task With_debug_info_on_the_handlers_write_the_log_that_the_admin_downloads_and_clears()
        {
            // The log is cleared first so that it holds only what this test writes.
            await _client.GetAsync("/Admin/LiqPayPaymentSettings/ClearLogFile");
            await _client.Configure("", ("showDebugInfo", "true"));
            // This path differs in letter case from the saved handler URL and still reaches the
            // handler.
            await _client.PostForm("/MelveVo.LiqPay/HandlerIPN", new Dictionary<string, string> { ["data"] = "logged-data" });

            var log = await _client.GetAsync("/Admin/LiqPayPaymentSettings/GetLogFile");
            Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
            Assert.Contains("IPNHandler. POST: data=logged-data", await log.Content.ReadAsStringAsync());

            await _client.GetAsync("/Admin/LiqPayPaymentSettings/ClearLogFile");
            log = await _client.GetAsync("/Admin/LiqPayPaymentSettings/GetLogFile");
            // Once the log is cleared, the download answers with a redirect instead of a text
            // file.
            Assert.Equal(HttpStatusCode.Redirect, log.StatusCode);
        }
    }
}
