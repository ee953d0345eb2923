namespace MelveVo.Plugin.Payments.LiqPay
{
    /// <summary>
    /// Plugin's constants
    /// </summary>
    public static class LiqPayDefaults
    {
        /// <summary>
        /// Configuration page, after the store location
        /// </summary>
        public const string ConfigurationRoute = "Admin/LiqPayPaymentSettings/Configure";

        /// <summary>
        /// Name of the view component that shows the payment info at checkout
        /// </summary>
        public const string PaymentInfoViewComponent = "PaymentLiqPay";

        /// <summary>
        /// Route name of the gateway page, which sends the order to LiqPay
        /// </summary>
        public const string Route_ZENDATRA_Payments_LiqPay_PaymentInfo = "ZENDATRA_Payments_LiqPay_PaymentInfo";

        /// <summary>
        /// The plugin's English locale resources
        /// </summary>
        public const string RESOURCES_PATH = "~/Plugins/" + PluginLog.SystemName + "/Localization/ResourceStrings.en.xml";
    }

    public static class PluginLog
    {
        /// <summary>
        /// System name of the plugin, also its folder
        /// </summary>
        public const string SystemName = "MelveVo.Payments.LiqPay";
    }
}
