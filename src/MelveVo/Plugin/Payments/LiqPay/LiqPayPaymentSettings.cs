/*
 * Settings of the LiqPay payment method; implementing ISettings lets the shop's setting service
 * load and save this object one property at a time, keyed by type and property name.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.LiqPay
{
    /// <summary>
    /// LiqPay payment settings
    /// </summary>
    public class LiqPayPaymentSettings : ISettings
    {
        public string Public_Key { get; set; }

        public string Private_Key { get; set; }

        public decimal AdditionalFee { get; set; }

        public bool AdditionalFeePercentage { get; set; }

        public bool showDebugInfo { get; set; }

        public bool isTestMode { get; set; }

        public bool SkipPaymentInfo { get; set; }

        public string Locale { get; set; }

        public string IPNHandler { get; set; }

        public string ReturnUrl { get; set; }

        public string SerialNumber { get; set; }
    }
}
