/*
 * View model for the LiqPay plugin's configuration form: it carries the plugin's settings values,
 * each labelled through a localized resource key by NopResourceDisplayName. Most settings come in
 * pairs with an _OverrideForStore flag, so the form can mark which values are set for the current
 * store scope rather than inherited. It holds no logic beyond starting the locale option list
 * empty.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.LiqPay.Models
{
    public record LiqPayPaymentSettingsModel : BaseNopModel
    {
        /// <summary>
        /// Store scope the form is editing; the _OverrideForStore flags below are read relative to
        /// it.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        public LiqPayPaymentSettingsModel()
        {
            // Created here so LocaleValues is never null on a new model, even before any options
            // are added.
            this.LocaleValues = new List<SelectListItem>();
        }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.Public_Key")]
        public string Public_Key { get; set; }
        public bool Public_Key_OverrideForStore { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.Private_Key")]
        public string Private_Key { get; set; }
        public bool Private_Key_OverrideForStore { get; set; }


        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.isTestMode")]
        public bool isTestMode { get; set; }
        public bool isTestMode_OverrideForStore { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.Locale")]
        public string Locale { get; set; }
        /// <summary>
        /// Options offered for Locale, which keeps only the chosen value as a string.
        /// </summary>
        public IList<SelectListItem> LocaleValues { get; set; }
        public bool Locale_OverrideForStore { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.IPNHandler")]
        public string IPNHandler { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.ReturnUrl")]
        public string ReturnUrl { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("MelveVo.Plugin.Payments.LiqPay.StoreUrl")]
        public string StoreUrl { get; set; }

        /// <summary>
        /// Has no resource display name, unlike the other settings.
        /// </summary>
        public bool IsRegisted { get; set; }
    }
}
