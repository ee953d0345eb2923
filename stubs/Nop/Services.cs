// Stand-in for the shop platform's services library (Nop.Services): the services that the plugin and the host
// stand-in call, kept in memory and doing their work.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Plugins;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        Task DeleteSettingAsync<T>() where T : ISettings, new();

        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        Task ClearCacheAsync();
    }

    /// <summary>
    /// Setting values per store id in memory, under "type.property"; a store without a value falls back to store 0
    /// </summary>
    public class SettingService : ISettingService
    {
        /// <summary>
        /// Values live only in memory here and are gone when the host stops; nopCommerce keeps
        /// settings in its database.
        /// </summary>
        private readonly ConcurrentDictionary<(string Key, int StoreId), string> _values = new();

        private static string GetKey<T>(PropertyInfo property) => $"{typeof(T).Name}.{property.Name}".ToLowerInvariant();

        private static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => (PropertyInfo)((MemberExpression)keySelector.Body).Member;

        private static IEnumerable<PropertyInfo> GetProperties<T>() => typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite);

        private void SetValue<T>(T settings, PropertyInfo property, int storeId)
        {
            _values[(GetKey<T>(property), storeId)] = JsonSerializer.Serialize(property.GetValue(settings), property.PropertyType);
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in GetProperties<T>())
            {
                var key = GetKey<T>(property);
                if (_values.TryGetValue((key, storeId), out var value) || _values.TryGetValue((key, 0), out value))
                    property.SetValue(settings, JsonSerializer.Deserialize(value, property.PropertyType));
            }

            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in GetProperties<T>())
                SetValue(settings, property, storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            SetValue(settings, GetProperty(keySelector), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            return overrideForStore || storeId == 0
                ? SaveSettingAsync(settings, keySelector, storeId)
                : DeleteSettingAsync(settings, keySelector, storeId);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            return Task.FromResult(_values.ContainsKey((GetKey<T>(GetProperty(keySelector)), storeId)));
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = GetProperties<T>().Select(GetKey<T>).ToList();
            foreach (var entry in _values.Keys.Where(k => keys.Contains(k.Key)))
                _values.TryRemove(entry, out _);
            return Task.CompletedTask;
        }

        public Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            _values.TryRemove((GetKey<T>(GetProperty(keySelector)), storeId), out _);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is cached: every load reads the values themselves
        /// </summary>
        public Task ClearCacheAsync()
        {
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);

        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>
    /// Resource name -> value; a missing name comes back as the name itself
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

        public Task<string> GetResourceAsync(string resourceKey)
        {
            return Task.FromResult(_resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);
        }

        /// <summary>
        /// One set of resources serves every language here; nopCommerce writes them per language,
        /// and to all languages when none is given.
        /// </summary>
        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var resource in resources)
                _resources[resource.Key] = resource.Value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            foreach (var name in resourceNames)
                _resources.TryRemove(name, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }

        public string FriendlyName { get; set; }

        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }

        string GetConfigurationPageUrl();

        Task InstallAsync();

        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl()
        {
            return null;
        }

        public virtual Task InstallAsync()
        {
            // The stub marks the descriptor itself; nopCommerce's BasePlugin install does nothing,
            // and its plugin service records what is installed.
            PluginDescriptor.Installed = true;
            return Task.CompletedTask;
        }

        public virtual Task UninstallAsync()
        {
            PluginDescriptor.Installed = false;
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported
    }

    public enum PaymentMethodType
    {
        Redirection
    }

    /// <summary>
    /// Empty in this stub; nopCommerce's request carries the store, customer, order guid, order
    /// total and payment method name.
    /// </summary>
    public class ProcessPaymentRequest
    {
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
    }

    public class RefundPaymentRequest
    {
    }

    public class VoidPaymentRequest
    {
    }

    public class CancelRecurringPaymentRequest
    {
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();

        public bool Success => !Errors.Any();
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
    }

    public class RefundPaymentResult : PaymentResult
    {
    }

    public class VoidPaymentResult : PaymentResult
    {
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);

        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        string GetPublicViewComponentName();

        bool SkipPaymentInfo { get; }

        Task<string> GetPaymentMethodDescriptionAsync();
    }

    public interface IPaymentService
    {
        Task<decimal> CalculateAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public class PaymentService : IPaymentService
    {
        /// <summary>
        /// The fee, or that percentage of the cart's total
        /// </summary>
        public Task<decimal> CalculateAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            // The percentage is of the items' prices alone here, e.g. 100 with a fee of 5 gives
            // 5.00; nopCommerce takes it of the cart total without the payment fee, with shipping,
            // tax and discounts included.
            if (usePercentage)
                fee = Math.Round(cart.Sum(item => item.UnitPrice * item.Quantity) * fee / 100, 2);
            return Task.FromResult(fee);
        }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);

        Task<IList<IPaymentMethod>> LoadActivePluginsAsync();

        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>
    /// Finds the registered payment methods by system name; active when the payment settings name them
    /// </summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IEnumerable<IPaymentMethod> _paymentMethods;
        private readonly PaymentSettings _paymentSettings;

        public PaymentPluginManager(IEnumerable<IPaymentMethod> paymentMethods, PaymentSettings paymentSettings)
        {
            _paymentMethods = paymentMethods;
            _paymentSettings = paymentSettings;
        }

        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
        {
            // The Installed flag is not checked here; nopCommerce loads only installed plugins,
            // and its active list also filters by customer, store and country.
            return Task.FromResult(_paymentMethods.FirstOrDefault(p => p.PluginDescriptor.SystemName == systemName));
        }

        public Task<IList<IPaymentMethod>> LoadActivePluginsAsync()
        {
            return Task.FromResult<IList<IPaymentMethod>>(_paymentMethods.Where(IsPluginActive).ToList());
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod)
        {
            return _paymentSettings.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName);
        }
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);

        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>
    /// Notifications are kept for the current request (the layout shows them) and written to the host's log
    /// </summary>
    public class NotificationService : INotificationService
    {
        public const string ItemsKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ILogger<NotificationService> logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        private void Notify(string type, string message, bool encode)
        {
            _logger.LogInformation("{Type}: {Message}", type, message);
            var items = _httpContextAccessor.HttpContext.Items;
            // Held in HttpContext.Items, so a notification added before a redirect is lost on the
            // next page; nopCommerce keeps them in TempData, which outlives the redirect.
            var notifications = (List<string>)(items[ItemsKey] ??= new List<string>());
            notifications.Add(encode ? WebUtility.HtmlEncode(message) : message);
        }

        public void SuccessNotification(string message, bool encode = true)
        {
            Notify("Success", message, encode);
        }

        public void ErrorNotification(string message, bool encode = true)
        {
            Notify("Error", message, encode);
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public const string ManagePaymentMethods = "ManagePaymentMethods";

        public const string ManageSettings = "ManageSettings";
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permission);
    }

    /// <summary>
    /// Stand-in for the shop's sign-in: its one administrator is signed in and holds every permission
    /// </summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permission)
        {
            return Task.FromResult(true);
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    /// <summary>
    /// One store, the shop (id 1), at the host's own address
    /// </summary>
    public class StoreService : IStoreService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWebHelper _webHelper;

        public StoreService(IHttpContextAccessor httpContextAccessor, IWebHelper webHelper)
        {
            _httpContextAccessor = httpContextAccessor;
            _webHelper = webHelper;
        }

        public Task<Store> GetStoreByIdAsync(int storeId)
        {
            // Outside a request the store has no Url and SslEnabled is false; nopCommerce reads
            // stores, with their saved URL, from its database.
            var request = _httpContextAccessor.HttpContext?.Request;
            var store = storeId != 1 ? null : new Store
            {
                Id = 1,
                Url = request == null ? null : _webHelper.GetStoreLocation(),
                SslEnabled = request?.IsHttps == true
            };
            return Task.FromResult(store);
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);

        Task<string> FormatPriceAsync(decimal price, bool showCurrency, string currencyCode, bool showTax, int languageId);
    }

    /// <summary>
    /// Writes the amount with its currency code; the shop's primary currency is USD
    /// </summary>
    public class PriceFormatter : IPriceFormatter
    {
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            return FormatPriceAsync(price, showCurrency, "USD", showTax, 1);
        }

        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, string currencyCode, bool showTax, int languageId)
        {
            // showTax and languageId are ignored, and amounts always show two decimals with a dot;
            // nopCommerce uses the currency's own format and can add a tax suffix.
            var amount = price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            return Task.FromResult(showCurrency ? $"{amount} {currencyCode}" : amount);
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        decimal ConvertCurrency(decimal amount, decimal exchangeRate);
    }

    public class CurrencyService : ICurrencyService
    {
        public decimal ConvertCurrency(decimal amount, decimal exchangeRate)
        {
            return amount * exchangeRate;
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message);
    }

    /// <summary>
    /// Writes to the host's log
    /// </summary>
    public class Logger : ILogger
    {
        private readonly ILogger<Logger> _logger;

        public Logger(ILogger<Logger> logger)
        {
            _logger = logger;
        }

        public Task ErrorAsync(string message)
        {
            _logger.LogError("{Message}", message);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);

        Task InsertOrderAsync(Order order);

        Task InsertOrderNoteAsync(OrderNote orderNote);

        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    }

    /// <summary>
    /// Orders and their notes in memory
    /// </summary>
    public class OrderService : IOrderService
    {
        private readonly ConcurrentDictionary<int, Order> _orders = new();
        private readonly ConcurrentQueue<OrderNote> _notes = new();

        public Task<Order> GetOrderByIdAsync(int orderId)
        {
            return Task.FromResult(_orders.GetValueOrDefault(orderId));
        }

        public Task InsertOrderAsync(Order order)
        {
            lock (_orders)
            {
                // Ids run 1, 2, 3 in insert order and, like the notes, live only in memory; in
                // nopCommerce the database assigns them.
                order.Id = _orders.Count + 1;
                _orders[order.Id] = order;
            }

            return Task.CompletedTask;
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _notes.Enqueue(orderNote);
            return Task.CompletedTask;
        }

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId)
        {
            return Task.FromResult<IList<OrderNote>>(_notes.Where(n => n.OrderId == orderId).ToList());
        }
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsAuthorized(Order order);

        Task MarkAsAuthorizedAsync(Order order);

        bool CanMarkOrderAsPaid(Order order);

        Task MarkOrderAsPaidAsync(Order order);

        bool CanRefundOffline(Order order);

        Task RefundOfflineAsync(Order order);

        bool CanVoidOffline(Order order);

        Task VoidOfflineAsync(Order order);
    }

    /// <summary>
    /// Moves an order's payment status: Pending to Authorized or Paid, Paid to Refunded, Authorized to Voided
    /// </summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private static Task Move(Order order, PaymentStatus to)
        {
            // Only the status changes here; nopCommerce also adds an order note, sets dates such
            // as the paid date and saves the order.
            order.PaymentStatus = to;
            return Task.CompletedTask;
        }

        public bool CanMarkOrderAsAuthorized(Order order) => order.PaymentStatus == PaymentStatus.Pending;

        public Task MarkAsAuthorizedAsync(Order order) => Move(order, PaymentStatus.Authorized);

        /// <summary>
        /// Only Pending orders can be marked paid here; nopCommerce allows any status but Paid,
        /// Refunded and Voided, so Authorized orders too, and refuses cancelled orders.
        /// </summary>
        public bool CanMarkOrderAsPaid(Order order) => order.PaymentStatus == PaymentStatus.Pending;

        public Task MarkOrderAsPaidAsync(Order order) => Move(order, PaymentStatus.Paid);

        /// <summary>
        /// nopCommerce also refuses to refund or void an order whose total is zero; this stub
        /// checks the status alone.
        /// </summary>
        public bool CanRefundOffline(Order order) => order.PaymentStatus == PaymentStatus.Paid;

        public Task RefundOfflineAsync(Order order) => Move(order, PaymentStatus.Refunded);

        public bool CanVoidOffline(Order order) => order.PaymentStatus == PaymentStatus.Authorized;

        public Task VoidOfflineAsync(Order order) => Move(order, PaymentStatus.Voided);
    }
}
