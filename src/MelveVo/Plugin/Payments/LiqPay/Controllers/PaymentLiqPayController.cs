/*
 * Connects nopCommerce orders to the LiqPay checkout in both directions. LiqPayGateway builds a
 * JSON payment request for an order, Base64-encodes it and signs it with a SHA-1 hash of the
 * private key wrapped around the encoded data. It then renders a view holding the data and the
 * signature. IPNHandler receives LiqPay's server-to-server POST, recomputes the same signature,
 * decodes and parses the payload, checks the public key and the amount against the order, adds an
 * order note and moves the order's payment state. Both paths read the same settings and isRegisted
 * flag, which decide between the real amount and a test amount of 1, so they must change together.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using MelveVo.Plugin.Payments.LiqPay.Models;
using Nop.Web.Framework.Controllers;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.LiqPay.Controllers
{
	public partial class PaymentLiqPayController : BasePaymentController
    {
        #region Fields
        
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly ILocalizationService _localizationService;
        private readonly ICurrencyService _currencyService;
        private readonly IWorkContext _workContext;
        private readonly PaymentSettings _paymentSettings;
        private readonly IWebHelper _webHelper;
        private readonly IPriceFormatter _priceFormatter;
        private readonly ILogger _logger;
        private readonly LiqPayPaymentSettings _liqpayPaymentSettings;
        /// <summary>
        /// Copied from the settings once per controller instance, so it gates logging for the whole
        /// request.
        /// </summary>
        private Boolean showDebugInfo = false;
        /// <summary>
        /// When false, both the gateway request and the IPN amount check switch to the test amount
        /// of 1, exactly as test mode does.
        /// </summary>
        private Boolean isRegisted = false;
        private string storeUrl = "";
        private ZENDATRALogger _ZENDATRALogger;

        #endregion

        #region Ctor

        /// <summary>
        /// All services come from dependency injection. The constructor also reads the plugin
        /// registration state and creates the debug logger, so each controller instance carries its
        /// own copies of these values.
        /// </summary>
        public PaymentLiqPayController(IPaymentPluginManager paymentPluginManager,
            IOrderService orderService,
            IOrderProcessingService orderProcessingService,
            ILocalizationService localizationService,
            ICurrencyService currencyService,
            IWorkContext workContext,
            PaymentSettings paymentSettings,
            IWebHelper webHelper,
            ILogger logger,
            IPriceFormatter priceFormatter, 
            LiqPayPaymentSettings liqpayPaymentSettings)
        {
            this._paymentPluginManager = paymentPluginManager;
            this._orderService = orderService;
            this._orderProcessingService = orderProcessingService;
            this._localizationService = localizationService;
            this._currencyService = currencyService;
            this._workContext = workContext;
            this._paymentSettings = paymentSettings;
            this._webHelper = webHelper;
            this._logger = logger;
            this._priceFormatter = priceFormatter;
            this._liqpayPaymentSettings = liqpayPaymentSettings;

            // A new TestDataPlugin is created for every controller instance. Only its IsRegisted
            // and StoreUrl values are kept.
            TestDataPlugin thisPlugin = new TestDataPlugin();
            this.isRegisted = thisPlugin.IsRegisted;
            this.storeUrl = thisPlugin.StoreUrl;

            // Must be read before the logger is created, because ZENDATRALogger receives this
            // flag.
            this.showDebugInfo = _liqpayPaymentSettings.showDebugInfo;
            this._ZENDATRALogger = new ZENDATRALogger(showDebugInfo);
        }

        #endregion

        #region utils

        /// <summary>
        /// Writes nothing unless debug info is enabled and the logger exists. Callers can therefore
        /// call it unconditionally, even where they already checked the flag.
        /// </summary>
        private async Task Log(String message)
        {
            if (showDebugInfo && _ZENDATRALogger != null) { await _ZENDATRALogger.LogMessageAsync(message); }
        }

        protected string GetViewName(string viewname)
        {
            return "/Plugins/MelveVo.Payments.LiqPay/Views/" + viewname + ".cshtml";
        }

        /// <summary>
        /// Produces the Base64 form of the UTF-8 bytes. This exact string is both sent as data and
        /// hashed for the signature, so any change to the encoding breaks signature checks on both
        /// sides.
        /// </summary>
        private string Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Reverses Encode. Input that is not valid Base64 throws a FormatException, which
        /// IPNHandler catches inside its try block.
        /// </summary>
        private string Decode(string base64EncodedData)
        {
            var data = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(data);
        }

        #endregion

        #region Methods

        public IActionResult ErrorMessage(ErrorMessageModel model)
        {
            return View(GetViewName("ErrorMessage"), model);
        }

        /// <summary>
        /// An unknown order id yields an empty response instead of an error page.
        /// </summary>
        public async Task<IActionResult> LiqPayGateway(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);

            if (order == null) return Content("");

            // Fallback when the customer currency is not in the list below: the amount stays in
            // the order's primary-store total and is labelled RUB.
            string currencyCode = "RUB";
            // Rounds with the default to-even rule and formats with a dot separator regardless of
            // culture. For example, 12.345 becomes the string "12.34".
            var amount =  Math.Round( order.OrderTotal, 2).ToString("0.00", CultureInfo.InvariantCulture);
            var strDescription = string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.Description"), order.Id, await _priceFormatter.FormatPriceAsync(order.OrderTotal, true, false));


            // This currency list is repeated in IPNHandler. Both copies must stay identical, or
            // the IPN will compute a different expected amount than the one that was sent.
            if (new string[] { "UAH", "USD", "EUR", "RUB", "RUR", "KZT" }.Contains(order.CustomerCurrencyCode))
            {
                currencyCode = order.CustomerCurrencyCode;
                // Converts the total into the customer's currency using the rate stored on the
                // order, not the current rate. The description and the amount are then rebuilt
                // from that converted value.
                var orderTotal = _currencyService.ConvertCurrency(order.OrderTotal, order.CurrencyRate);
                strDescription = string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.Description"), order.Id, await _priceFormatter.FormatPriceAsync(orderTotal, true, order.CustomerCurrencyCode, false, (await _workContext.GetWorkingLanguageAsync()).Id));
                amount = Math.Round( _currencyService.ConvertCurrency(order.OrderTotal, order.CurrencyRate), 2).ToString("0.00", CultureInfo.InvariantCulture);
            }


            // LiqPay sends the customer's browser back to this URL, which lands on the Return
            // action below.
            var orderReturnUrl = string.Format("{0}LiqPay/Return?orderId={1}", _webHelper.GetStoreLocation(true), orderId);



            //Test mode
            if (_liqpayPaymentSettings.isTestMode || !isRegisted)
            {
                // Test mode or an unregistered plugin replaces the description and forces the
                // amount to "1". IPNHandler expects exactly 1 in the same cases.
                strDescription = "Testing payment"; 
                amount = "1";
            }


            // The JSON request sent to LiqPay. The sandbox flag follows only isTestMode, while the
            // test amount also applies when the plugin is unregistered.
            String data = JsonConvert.SerializeObject(new
            {
                version = "3",
                public_key = _liqpayPaymentSettings.Public_Key,
                amount = amount,
                currency = currencyCode,
                description = strDescription,
                order_id = order.Id.ToString(),
                action = "pay",
                server_url = _liqpayPaymentSettings.IPNHandler,
                result_url = orderReturnUrl,
                signature = "",
                language = _liqpayPaymentSettings.Locale,
                sandbox = _liqpayPaymentSettings.isTestMode ? "1" : "0"
            });

            String strData = Encode(data);

            // SHA
            var joinedString = _liqpayPaymentSettings.Private_Key + strData + _liqpayPaymentSettings.Private_Key;
            LiqPayGatewayModel gm = new LiqPayGatewayModel();
            gm.Data = strData;
            // The signature is Base64 of the SHA-1 hash of private key + Base64 data + private
            // key. IPNHandler must rebuild it the same way to verify callbacks.
            gm.Signature = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(joinedString)));

            if (showDebugInfo) await Log(String.Format("LiqPayGateway: orderId={0} \r\n  Request: data={1} strData={2} signature={3}", orderId, data, strData, gm.Signature));
            return View(GetViewName("LiqPayGateway"), gm);
        }



        /// <summary>
        /// Called by LiqPay, not by the customer. Every rejection inside the try block still
        /// answers 200 OK, except a missing order, which redirects to the home page.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> IPNHandler(string data, string signature)
        {
            if (showDebugInfo) await Log("IPNHandler. POST: data=" + data + ", signature=" + signature);

            var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as LiqPayPaymentProcessor;
            // Throws before the try block, so a missing or inactive plugin or missing keys surface
            // as unhandled exceptions rather than logged errors.
            if (processor == null || !_paymentPluginManager.IsPluginActive(processor)) throw new NopException("LiqPay module cannot be loaded");

            if (string.IsNullOrEmpty(_liqpayPaymentSettings.Private_Key) || string.IsNullOrEmpty(_liqpayPaymentSettings.Public_Key)) throw new NopException("LiqPay needs to be configured.");

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Liqpay Transaction info:");

                if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(signature))
                {
                    sb.AppendLine(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.ParametersError"));
                    await Log(sb.ToString());
                    return Ok();
                }

                // SHA
                var joinedString = _liqpayPaymentSettings.Private_Key + data + _liqpayPaymentSettings.Private_Key;
                // Recomputes the signature over the still-encoded data. The comparison is ordinal
                // and case-sensitive, so the posted string must match byte for byte.
                String sig = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(joinedString)));
                if (!String.Equals(sig, signature))
                {
                    sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.SignatureError"), signature));
                    await Log(sb.ToString());
                    return Ok();
                }


                //decode
                data = Decode(data);

                await Log(string.Format("IPNHandler SUCCESS truth signature decoded data={0} signature={1}", data, signature));

                // A payload that is not JSON, or that does not match ResponseModel, throws here
                // and ends in the catch block with an Ok response.
                var response = JsonConvert.DeserializeObject<ResponseModel>(data);

                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Public_Key"), response.Public_Key));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Amount"), response.Amount));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Currency"), response.Currency));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Description"), response.Description));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.OrderID"), response.OrderId));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Type"), response.Type));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Transaction_ID"), response.Transaction_Id));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Status"), response.Status));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Signature"), signature));
                sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.SignatureCalculated"), sig));


                

                // Rejects a correctly signed payload that names a different public key than the
                // one configured.
                if (!String.Equals(_liqpayPaymentSettings.Public_Key, response.Public_Key))
                {
                    sb.AppendLine(string.Format(await _localizationService.GetResourceAsync("Plugins.Payment.LiqPay.IPN.Public_KeyError"), response.Public_Key, _liqpayPaymentSettings.Public_Key));
                    await Log(sb.ToString());
                    return Ok();
                }


                await Log("IPNHandler: signature is correct");



                sb.AppendLine("Looking for the order");

                var orderId = 0;
                // A missing or non-numeric order_id leaves orderId at 0.
                int.TryParse(response.OrderId, out orderId);
                var order = await _orderService.GetOrderByIdAsync(orderId);

                if (order == null)
                {
                    sb.AppendLine("Order Not Found");
                    await Log(sb.ToString());
                    return RedirectToAction("Index", "Home", new { area = string.Empty });
                }

                // Rebuilds the amount that LiqPayGateway sent, using the same currency list and
                // the same order rate.
                var payed = order.OrderTotal;
                if (new string[] { "UAH", "USD", "EUR", "RUB", "RUR", "KZT" }.Contains(order.CustomerCurrencyCode))
                {
                    //brand custom currency order
                    payed = _currencyService.ConvertCurrency(order.OrderTotal, order.CurrencyRate);
                }


                if (_liqpayPaymentSettings.isTestMode || !isRegisted) { 
                    payed = 1; //Slider key or need registration
                }

                decimal payedDecimal;
                // Decimal equality ignores trailing zeros, so a rounded total of 100 matches a
                // reported "100.00". If parsing fails, payedDecimal is 0 in the logged message.
                if (!decimal.TryParse(response.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out payedDecimal) || Math.Round(payed,2) != payedDecimal)
                {
                    //error ammount
                    sb.AppendLine(string.Format("Not validated order total (wrong amount value). Order total: {0}, paid: {1}", order.OrderTotal, payedDecimal));
                    await Log(sb.ToString());
                    return Ok();
                }

                await Log("IPNHandler: order total is correct, recording the payment");

                var sb2 = new StringBuilder();

                // The note is stored on every validated callback, before the status switch. A
                // repeated notification therefore adds another note.
                sb2.AppendLine("------------\r\n");
                sb2.AppendLine(string.Format("Payment networks: {0}", response.Public_Key));
                sb2.AppendLine(string.Format("Amount: {0}", payedDecimal));
                sb2.AppendLine(string.Format("Currency code: {0}", response.Currency));
                sb2.AppendLine(string.Format("Transaction ID: {0}", response.Payment_Id));
                sb2.AppendLine(string.Format("Description: {0}", response.Description));
                sb2.AppendLine(string.Format("Order ID: {0}", response.OrderId));
                sb2.AppendLine(string.Format("Type: {0}", response.Type));
                sb2.AppendLine(string.Format("Track ID: {0}", response.Transaction_Id));
                sb2.AppendLine(string.Format("Status: {0}", response.Status));
                sb2.AppendLine(string.Format("Signature: {0}", signature));


                //add a note
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = sb2.ToString(),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });


                // The processor maps LiqPay's status string to a PaymentStatus. Statuses other
                // than these four leave the order unchanged, and each transition runs only when
                // its matching Can check allows it.
                switch (processor.GetPaymentStatus(response.Status))
                {
                    case PaymentStatus.Authorized:
                        if (_orderProcessingService.CanMarkOrderAsAuthorized(order))
                            await _orderProcessingService.MarkAsAuthorizedAsync(order);
                        break;

                    case PaymentStatus.Paid:
                        if (_orderProcessingService.CanMarkOrderAsPaid(order))
                            await _orderProcessingService.MarkOrderAsPaidAsync(order);
                        break;


                    case PaymentStatus.Refunded:
                        if (_orderProcessingService.CanRefundOffline(order))
                            await _orderProcessingService.RefundOfflineAsync(order);
                        break;

                    case PaymentStatus.Voided:
                        if (_orderProcessingService.CanVoidOffline(order))
                            await _orderProcessingService.VoidOfflineAsync(order);
                        break;
                }


                await Log(sb.ToString());
            }
            catch (Exception exc)
            {
                // Logs only the inner exception's message when there is one, so the outer message
                // and stack trace are not recorded.
                await _logger.ErrorAsync(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            return Ok();
        }

        /// <summary>
        /// Target of result_url. An orderId of 0, including a missing query value, goes to the home
        /// page.
        /// </summary>
        public IActionResult Return(int orderId)
        {
            if (orderId == 0)
            {
                return RedirectToAction("Index", "Home");
            }

            return RedirectToRoute("OrderDetails", new { orderId = orderId });
        }

        #endregion

        /// <summary>
        /// Deserialized by Newtonsoft.Json, which matches names like public_key to these fields
        /// case-insensitively. order_id needs the explicit attribute because its name differs from
        /// OrderId by more than case.
        /// </summary>
        protected class ResponseModel
        {
            public String Public_Key;
            public String Amount;
            public String Currency;
            public String Description;
            [JsonProperty("order_id")]
            public String OrderId;
            public String Type;
            public String Payment_Id;
            public String Status;
            public String Transaction_Id;
    }
    }
}
