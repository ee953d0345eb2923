/*
 * Holds the values for a LiqPay payment settings form as a record built on the nopCommerce base
 * model. Most settings come with a paired _OverrideForStore flag, next to an integer
 * ActiveStoreScopeConfiguration. Display labels come from localized resource keys named in
 * NopResourceDisplayName attributes.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.LiqPay.Models
{
    public record ConfigureModel : BaseNopModel
    {
        public ConfigureModel()
        {
            // Starts the locale option list empty, so code that enumerates it after construction
            // finds no null.
            LocaleValues = new List<SelectListItem>();
        }
        public int ActiveStoreScopeConfiguration { get; set; }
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

        /// <summary>
        /// This setting and every property from IPNHandler onward have no per-store override flag.
        /// </summary>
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
        /// Holds the selectable options, while Locale holds the chosen value as a string.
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
        /// Has neither a display resource key nor an override flag.
        /// </summary>
        public bool IsRegisted { get; set; }
    }
}
