/*
 * Serves the admin pages for setting up the LiqPay payment plugin. GET Configure loads the
 * settings for the active store scope into a ConfigureModel and renders the plugin's Configure
 * view. POST Configure writes the submitted values back and then runs the GET path again to
 * redisplay the page. Both Configure actions build the IPN and return URLs from a base URL, which
 * is the selected store's Url when a store scope above zero is active. Licence state from
 * TestDataPlugin is copied into the model and may add an error notification. Two more actions
 * clear or download the ZENDATRALogger log file, and both lead back to Configure when no file is
 * returned.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using MelveVo.Plugin.Payments.LiqPay.Models;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Http.Extensions;
using Nop.Core.Domain.Stores;
using System.IO;
using Nop.Core.Infrastructure;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.LiqPay.Controllers
{
    /// <summary>
    /// Only admin users can reach this controller, and it is routed under the Admin area, which is
    /// why each RedirectToAction below passes area = AreaNames.Admin.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class LiqPayPaymentSettingsController : BasePluginController
    {
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// This object is created per controller instance rather than injected. GET Configure reads
        /// its IsExpired, IsRegisted and StoreUrl, and POST refreshes it after a save.
        /// </summary>
        private readonly TestDataPlugin _testData;
        private readonly ZENDATRALogger _logger;

        public LiqPayPaymentSettingsController(ISettingService settingService,
                            IPermissionService permissionService,
                            ILocalizationService localizationService,
                            INotificationService notificationService,
                            IStoreContext storeContext,
                            IStoreService storeService,
                            IWebHelper webHelper)
        {
            _settingService = settingService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
            _testData = new TestDataPlugin();
            _logger = new ZENDATRALogger(false);
        }

        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        /// <summary>
        /// Builds the virtual path of a view inside the plugin's own Views folder, for example
        /// "Configure" becomes ~/Plugins/MelveVo.Payments.LiqPay/Views/Configure.cshtml, so lookup
        /// does not depend on the default view locations.
        /// </summary>
        private string GetViewPathFor(string viewname)
        {
            return "~/Plugins/MelveVo.Payments.LiqPay/Views/" + viewname + ".cshtml";
        }

        #region Configuration

        /// <summary>
        /// Adds at most one error notification. IsExpired is checked first, so the temporary-key
        /// message wins even when IsRegisted is also true. Otherwise the no-key message appears
        /// only when IsRegisted is false, and nothing is added for a registered, unexpired state.
        /// </summary>
        private async Task CheckExpiredDataOrNotRegistred()
        {
            if (_testData.IsExpired)
            {
                //temporary license key
                var expMes = await _localizationService.GetResourceAsync("DormeFen.LiqPayPayment.Configure.TemporaryLicenseKey");
                ErrorNotification(expMes);
                return;
            }

            if (_testData.IsRegisted)
                return;

            //no license key
            var regMes = await _localizationService.GetResourceAsync("DormeFen.LiqPayPayment.Configure.NoLicenseKey");
            ErrorNotification(regMes);
        }

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();


            // Runs before any resource string is looked up in this request.
            await InstallLocaleResources.UpdateAsync();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var liqPayPaymentSettings = await _settingService.LoadSettingAsync<LiqPayPaymentSettings>(storeScope);
            // Scope 0 means all stores, and then the current request's store location is used. A
            // positive scope swaps in the chosen store's configured Url, trimmed.
            var baseUrl = _webHelper.GetStoreLocation(null);
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                baseUrl = store.Url.Trim();
            }

            // The whole URL is lowercased, base included, so a base of Shop/ gives
            // shop/melvevo.liqpay/handleripn. No slash is inserted, so the base must already end
            // with one.
            var configModel = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,

                Public_Key = liqPayPaymentSettings.Public_Key,
                Private_Key = liqPayPaymentSettings.Private_Key,
                AdditionalFee = liqPayPaymentSettings.AdditionalFee,
                AdditionalFeePercentage = liqPayPaymentSettings.AdditionalFeePercentage,
                showDebugInfo = liqPayPaymentSettings.showDebugInfo,
                isTestMode = liqPayPaymentSettings.isTestMode,
                SkipPaymentInfo = liqPayPaymentSettings.SkipPaymentInfo,
                SerialNumber = liqPayPaymentSettings.SerialNumber,
                IPNHandler = $"{baseUrl}MelveVo.LiqPay/HandlerIPN".ToLower(),
                ReturnUrl = $"{baseUrl}MelveVo.LiqPay/HandlerReturn".ToLower(),
            };

            //locales
            var localLocales = new[] { "en", "uk" };
            // Only en and uk are offered. An item is preselected only when the stored Locale
            // matches exactly, so any other stored value leaves nothing selected.
            foreach (var locale in localLocales)
            {
                configModel.LocaleValues
                    .Add(new SelectListItem
                    {
                        Text = locale,
                        Value = locale,
                        Selected = locale == liqPayPaymentSettings.Locale
                    });

            }

            // Override flags matter only for a specific store. Each one tells the view whether
            // that store has its own stored value for the field instead of inheriting the
            // all-stores value. showDebugInfo and SerialNumber get no flag, which matches POST
            // saving them globally.
            if (storeScope > 0)
            {
                configModel.Public_Key_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.Public_Key, storeScope);
                configModel.Private_Key_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.Private_Key, storeScope);
                configModel.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.AdditionalFee, storeScope);
                configModel.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.AdditionalFeePercentage, storeScope);
                configModel.isTestMode_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.isTestMode, storeScope);
                configModel.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.SkipPaymentInfo, storeScope);
                configModel.Locale_OverrideForStore = await _settingService.SettingExistsAsync(liqPayPaymentSettings, x => x.Locale, storeScope);
            }

            configModel.IsRegisted = _testData.IsRegisted;
            configModel.StoreUrl = _testData.StoreUrl;

            // Runs after the model is built, so its notifications show on the page rendered below.
            await CheckExpiredDataOrNotRegistred();

            return View(GetViewPathFor("Configure"), configModel);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // A failed validation redisplays the GET page from freshly loaded settings, so the
            // submitted values are not echoed back.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var liqPayPaymentSettings = await _settingService.LoadSettingAsync<LiqPayPaymentSettings>(storeScope);
            // Recomputed the same way as in GET, so the stored handler URLs match what GET shows
            // for this scope.
            var baseUrl = _webHelper.GetStoreLocation(null);
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                baseUrl = store.Url.Trim();
            }

            //save settings
            liqPayPaymentSettings.Public_Key = model.Public_Key;
            liqPayPaymentSettings.Private_Key = model.Private_Key;
            liqPayPaymentSettings.AdditionalFee = model.AdditionalFee;
            liqPayPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            liqPayPaymentSettings.isTestMode = model.isTestMode;
            liqPayPaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            liqPayPaymentSettings.Locale = model.Locale;
            liqPayPaymentSettings.IPNHandler = $"{baseUrl}MelveVo.LiqPay/HandlerIPN".ToLower();
            liqPayPaymentSettings.ReturnUrl = $"{baseUrl}MelveVo.LiqPay/HandlerReturn".ToLower();
            liqPayPaymentSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial is stored as an empty string; otherwise surrounding
            // whitespace is trimmed.
            liqPayPaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
            // These two are always saved for store 0, whatever the active scope, so they apply to
            // all stores. Passing false defers the cache clear to ClearCacheAsync below.
            await _settingService.SaveSettingAsync(liqPayPaymentSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(liqPayPaymentSettings, x => x.SerialNumber, 0, false);


            // At scope 0 each value is saved. For a specific store, a checked override box saves
            // the value for that store, and an unchecked one removes the store's value so the
            // all-stores setting applies.
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.Public_Key, model.Public_Key_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.Private_Key, model.Private_Key_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.isTestMode, model.isTestMode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(liqPayPaymentSettings, x => x.Locale, model.Locale_OverrideForStore, storeScope, false);

            // The handler URLs are stored only at the all-stores level. Saving under a specific
            // store deletes any store-specific copy and discards the URL built from that store's
            // Url.
            if (storeScope == 0)
            {
                await _settingService.SaveSettingAsync(liqPayPaymentSettings, x => x.IPNHandler, storeScope, false);
            }
            else if (storeScope > 0)
            {
                await _settingService.DeleteSettingAsync(liqPayPaymentSettings, x => x.IPNHandler, storeScope);
            }

            if (storeScope == 0)
            {
                await _settingService.SaveSettingAsync(liqPayPaymentSettings, x => x.ReturnUrl, storeScope, false);
            }
            else if (storeScope > 0)
            {
                await _settingService.DeleteSettingAsync(liqPayPaymentSettings, x => x.ReturnUrl, storeScope);
            }

            //now clear settings cache
            await _settingService.ClearCacheAsync();

            // Runs before GET Configure reads IsRegisted and StoreUrl from this same instance.
            await _testData.RefreshRegisterAsync();

            var resMes = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(resMes);

            // Reuses GET to render the saved values. The success notification above appears
            // alongside any licence error that GET adds.
            return await Configure();
        }

        #endregion


        #region LogFile
        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // The clear runs synchronously; only the permission check is awaited.
            _logger.ClearLogFile();

            return RedirectToAction("Configure", "LiqPayPaymentSettings", new { area = AreaNames.Admin });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            string fileName = _logger.GetLogFilePath();
            // The file provider is resolved from the engine container rather than injected. It is
            // used only for the existence check, while the read goes through System.IO directly.
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            if (fileProvider.FileExists(fileName))
            {
                var data = await System.IO.File.ReadAllBytesAsync(fileName);
                // The whole file is read into memory and returned as plain text under its own file
                // name. A missing file sends the user back to Configure with no message.
                return File(data, MimeTypes.TextPlain, Path.GetFileName(fileName));
            }
            else
                return RedirectToAction("Configure", "LiqPayPaymentSettings", new { area = AreaNames.Admin });
        }
        #endregion

    }
}
