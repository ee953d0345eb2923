using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Services.Configuration;
using Xunit;

// the hosts of the test classes share the plugin's log file and the engine context, so they run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiqPay.Tests
{
    /// <summary>
    /// Helpers over the shop's web host
    /// </summary>
    public static class Shop
    {
        public const string SystemName = "MelveVo.Payments.LiqPay";
        public const string ConfigureUrl = "/Admin/LiqPayPaymentSettings/Configure";

        public static HttpClient Client(this WebApplicationFactory<Program> factory)
        {
            return factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public static T Service<T>(this WebApplicationFactory<Program> factory)
        {
            return factory.Services.GetRequiredService<T>();
        }

        public static T Settings<T>(this WebApplicationFactory<Program> factory, int storeId = 0) where T : ISettings, new()
        {
            return factory.Service<ISettingService>().LoadSettingAsync<T>(storeId).Result;
        }

        public static Task<HttpResponseMessage> PostForm(this HttpClient client, string url, IDictionary<string, string> form)
        {
            return client.PostAsync(url, new FormUrlEncodedContent(form));
        }

        /// <summary>
        /// Posts the Configure form: keys "pub" and "priv", no fee, options off, unless the fields say otherwise
        /// </summary>
        public static Task<HttpResponseMessage> Configure(this HttpClient client, string query = "", params (string Name, string Value)[] fields)
        {
            var form = new Dictionary<string, string>
            {
                ["Public_Key"] = "pub", ["Private_Key"] = "priv", ["AdditionalFee"] = "0", ["Locale"] = "uk",
                ["AdditionalFeePercentage"] = "false", ["isTestMode"] = "false", ["SkipPaymentInfo"] = "false", ["showDebugInfo"] = "false"
            };
            foreach (var field in fields)
                form[field.Name] = field.Value;
            return client.PostForm(ConfigureUrl + query, form);
        }

        public static string Signature(string privateKey, string data)
        {
            return Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(privateKey + data + privateKey)));
        }
    }
}
