/*
 * Checks that the LiqPay plugin can be installed and uninstalled from the admin plugin list. The
 * plugin's state is judged by three effects: whether its locale resource is there, whether its
 * system name is among the active payment methods, and whether its Locale setting has a value. The
 * plugin is installed when the host starts, then uninstalled and installed again by form posts.
 */
using MelveVo.Plugin.Payments.LiqPay;
using Microsoft.AspNetCore.Mvc.Testing;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Xunit;

namespace LiqPay.Tests
{
    public class InstallTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;

        public InstallTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// When the plugin is not installed, the resource lookup returns the key itself and the
        /// Locale setting is null. Once installed, the lookup returns the description text and
        /// Locale is "uk".
        /// </summary>
        private async Task AssertInstalledAsync(bool installed)
        {
            var description = await _factory.Service<ILocalizationService>().GetResourceAsync("Plugins.Payments.LiqPay.PaymentMethodDescription");
            Assert.Equal(installed ? "Pay by card through LiqPay" : "Plugins.Payments.LiqPay.PaymentMethodDescription", description);
            Assert.Equal(installed, _factory.Settings<PaymentSettings>().ActivePaymentMethodSystemNames.Contains(Shop.SystemName));
            Assert.Equal(installed ? "uk" : null, _factory.Settings<LiqPayPaymentSettings>().Locale);
        }

        [Fact]
        public async Task Installed_at_start_then_uninstalled_and_installed_from_the_plugin_list()
        {
            var client = _factory.Client();
            var plugins = await client.GetStringAsync("/Admin/Plugin");
            Assert.Contains("LiqPay</strong> (MelveVo.Payments.LiqPay): installed", plugins);
            Assert.Contains("href=\"http://localhost/Admin/LiqPayPaymentSettings/Configure\"", plugins);
            await AssertInstalledAsync(true);

            var form = new Dictionary<string, string> { ["systemName"] = Shop.SystemName };
            // Both posts send the same form, which names the plugin by its system name.
            await client.PostForm("/Admin/Plugin/Uninstall", form);
            await AssertInstalledAsync(false);
            Assert.Contains("not installed", await client.GetStringAsync("/Admin/Plugin"));

            await client.PostForm("/Admin/Plugin/Install", form);
            await AssertInstalledAsync(true);
        }
    }
}
