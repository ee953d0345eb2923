using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.LiqPay
{
    /// <summary>
    /// LiqPay payment processor
    /// </summary>
    public class LiqPayPaymentProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly IUrlHelperFactory _urlHelperFactory;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IPaymentService _paymentService;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly LiqPayPaymentSettings _liqpayPaymentSettings;
        private readonly bool showDebugInfo;
        private ZENDATRALogger logger;

        #endregion

        #region Ctor

        public LiqPayPaymentProcessor(
            IHttpContextAccessor httpContextAccessor,
            IActionContextAccessor actionContextAccessor,
            IUrlHelperFactory urlHelperFactory,
            ILocalizationService localizationService,
            ISettingService settingService,
            IPaymentService paymentService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            LiqPayPaymentSettings liqpayPaymentSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _actionContextAccessor = actionContextAccessor;
            _urlHelperFactory = urlHelperFactory;
            _localizationService = localizationService;
            _settingService = settingService;
            _paymentService = paymentService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _liqpayPaymentSettings = liqpayPaymentSettings;
            showDebugInfo = _liqpayPaymentSettings.showDebugInfo;
            logger = new ZENDATRALogger(showDebugInfo);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Логирование -  в файл, соответствующий дню(Название - Дата будущего дня))
        /// </summary>
        /// <param name="message">Сообшение</param>
        private async Task LogAsync(string message)
        {
            if (showDebugInfo && logger != null)
                await logger.LogMessageAsync(message);
        }

        /// <summary>
        /// Получить протокол(http,https)
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetProtocolAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var result = store.SslEnabled ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return result;
        }

        /// <summary>
        /// Получить статус оплаты
        /// </summary>
        /// <param name="payment_status">статус Liqpay - common/api/#status</param>
        /// <returns>Nop.Core.Domain.Payments.PaymentStatus</returns>
        public PaymentStatus GetPaymentStatus(string payment_status)
        {
            PaymentStatus paymentStatus = PaymentStatus.Pending;
            switch (payment_status.ToLowerInvariant())
            {
                case "success":
                case "sandbox":
                    paymentStatus = PaymentStatus.Paid;
                    break;
            }

            return paymentStatus;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Переход на платежке
        /// </summary>
        /// <param name="processPaymentRequest">Standart</param>
        /// <returns>processPaymentResult.NewPaymentStatus = PaymentStatus.Pending</returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            //надо выводить средствами LiqPay
            var processPaymentResult = new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            //делаем на странице переход в LiqPay с параметрами заказа

            return Task.FromResult(processPaymentResult);
        }

        /// <summary>
        /// Переадресация в системе LiqPay
        /// </summary>
        /// <param name="postProcessPaymentRequest">Стандартный параметр</param>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            var urlHelper = _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);

            if (postProcessPaymentRequest.Order != null)
            {
                //переход на текущий роут "ZENDATRA_Payments_LiqPay_PaymentInfo"      !==    не URL
                var paymentInfoUrl = urlHelper.RouteUrl(LiqPayDefaults.Route_ZENDATRA_Payments_LiqPay_PaymentInfo, new { OrderId = postProcessPaymentRequest.Order.Id }, await GetProtocolAsync());
                _httpContextAccessor.HttpContext.Response.Redirect(paymentInfoUrl);
            }

        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>true - hide; false - display.</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            //you can put any logic here
            //for example, hide this payment method if all products in the cart are downloadable
            //or hide this payment method if current customer is from certain country
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>Additional handling fee</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            var result = await _paymentService.CalculateAdditionalFeeAsync(cart,
                _liqpayPaymentSettings.AdditionalFee, _liqpayPaymentSettings.AdditionalFeePercentage);
            return result;
        }

        /// <summary>
        /// Capture
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult { Errors = new[] { "Capture method not supported" } };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult { Errors = new[] { "Refund method not supported" } };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult { Errors = new[] { "Void method not supported" } };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult { Errors = new[] { "Recurring payment not supported" } };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult { Errors = new[] { "Recurring payment not supported" } };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            return Task.FromResult(false);
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            return Task.FromResult<IList<string>>(new List<string>());
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            return Task.FromResult(new ProcessPaymentRequest());
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}{LiqPayDefaults.ConfigurationRoute}";
        }

        /// <summary>
        /// Gets a name of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component name</returns>
        public string GetPublicViewComponentName()
        {
            return LiqPayDefaults.PaymentInfoViewComponent;
        }

        #endregion

        #region  Properties

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture { get; } = false;

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund { get; } = false;

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund { get; } = false;

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid { get; } = false;

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType { get; } = RecurringPaymentType.NotSupported;

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType { get; } = PaymentMethodType.Redirection;

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo => _liqpayPaymentSettings.SkipPaymentInfo;

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("Plugins.Payments.LiqPay.PaymentMethodDescription");
        }
        #endregion

        #region Install / Uninstall

        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            //settings
            await _settingService.SaveSettingAsync(new LiqPayPaymentSettings
            {
                Public_Key = "",
                Private_Key = "",
                SerialNumber = "",
                AdditionalFee = decimal.Zero,
                showDebugInfo = false,
                isTestMode = false,
                SkipPaymentInfo = false,
                Locale = "uk",
                IPNHandler = "",
                ReturnUrl = "",
            });


            // Добаветm плагин в активные способы оплаты
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync(LiqPayDefaults.RESOURCES_PATH);

            //settings
            await _settingService.DeleteSettingAsync<LiqPayPaymentSettings>();

            // Удалит плагин из активных способов оплаты
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await base.UninstallAsync();
        }

        #endregion
    }
}
