// Stand-in for the shop platform's core library (Nop.Core): the types and members that the plugin and the host
// stand-in call, with simple working implementations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Stores;

namespace Nop.Core
{
    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
    }

    /// <summary>
    /// The store location is taken from the current request, and ends with "/"
    /// </summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext.Request;
            var scheme = useSsl ?? request.IsHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return $"{scheme}://{request.Host}{request.PathBase}/";
        }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>
    /// Store 1 is the shop; the admin's store scope comes from the request's "storeScope" value (0, all stores, when absent)
    /// </summary>
    public class StoreContext : IStoreContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;

        public StoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            // Always store 1 here; nopCommerce picks the store whose hosts match the request, else
            // the first store.
            return _storeService.GetStoreByIdAsync(1);
        }

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            // Read from the query string here: ?storeScope=2 gives 2, and a missing or non-numeric
            // value gives 0. nopCommerce keeps the admin's chosen scope per customer and gives 0
            // while there is only one store.
            int.TryParse(_httpContextAccessor.HttpContext?.Request.Query["storeScope"], out var storeScope);
            return Task.FromResult(storeScope);
        }
    }

    public interface IWorkContext
    {
        Task<Language> GetWorkingLanguageAsync();
    }

    /// <summary>
    /// The shop has one language
    /// </summary>
    public class WorkContext : IWorkContext
    {
        public Task<Language> GetWorkingLanguageAsync()
        {
            return Task.FromResult(new Language { Id = 1 });
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store
    {
        public int Id { get; set; }

        public string Url { get; set; }

        public bool SslEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public class Order
    {
        public int Id { get; set; }

        public decimal OrderTotal { get; set; }

        public string CustomerCurrencyCode { get; set; }

        public decimal CurrencyRate { get; set; }

        public PaymentStatus PaymentStatus { get; set; }
    }

    public class OrderNote
    {
        public int OrderId { get; set; }

        public string Note { get; set; }

        public bool DisplayToCustomer { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem
    {
        public decimal UnitPrice { get; set; }

        public int Quantity { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        /// <summary>
        /// Values run 0 to 4 here, with no PartiallyRefunded; nopCommerce numbers them 10, 20, 30,
        /// 35, 40 and 50, which matters wherever a status is saved or compared as a number.
        /// </summary>
        Pending,
        Authorized,
        Paid,
        Refunded,
        Voided
    }

    public class PaymentSettings : Nop.Core.Configuration.ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new List<string>();
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Resolves services from the current request's services, else from the host's
    /// </summary>
    public class EngineContext
    {
        public static EngineContext Current { get; } = new EngineContext();

        public IServiceProvider Services { get; set; }

        public T Resolve<T>()
        {
            var services = new HttpContextAccessor().HttpContext?.RequestServices ?? Services;
            return (T)services.GetService(typeof(T));
        }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);

        bool FileExists(string filePath);
    }

    /// <summary>
    /// Maps "~/" to the application's output folder
    /// </summary>
    public class NopFileProvider : INopFileProvider
    {
        public string MapPath(string path)
        {
            return Path.Combine(AppContext.BaseDirectory, path.TrimStart('~', '/'));
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }
    }
}
