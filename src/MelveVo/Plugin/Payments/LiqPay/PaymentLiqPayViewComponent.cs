/*
 * Renders the checkout payment-info view by its fixed path in the plugin's own folder, under the
 * name given in LiqPayDefaults.
 */
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Payments.LiqPay
{
    /// <summary>
    /// Payment info of LiqPay at checkout
    /// </summary>
    [ViewComponent(Name = LiqPayDefaults.PaymentInfoViewComponent)]
    public class PaymentLiqPayViewComponent : ViewComponent
    {
        public IViewComponentResult Invoke()
        {
            return View("~/Plugins/" + PluginLog.SystemName + "/Views/PaymentInfo.cshtml");
        }
    }
}
