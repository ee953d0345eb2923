/*
 * Maps the plugin's conventional routes, each to an action of the PaymentLiqPay controller: the
 * gateway page for one order, the IPN handler, and the return action under two addresses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.LiqPay
{
    public class RouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // The order id comes from the path: PaymentLiqPay/LiqPayGateway/42 gives orderId 42.
            endpointRouteBuilder.MapControllerRoute(LiqPayDefaults.Route_ZENDATRA_Payments_LiqPay_PaymentInfo, "PaymentLiqPay/LiqPayGateway/{orderId}",
                new { controller = "PaymentLiqPay", action = "LiqPayGateway" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.LiqPay.HandlerIPN", "MelveVo.LiqPay/HandlerIPN",
                new { controller = "PaymentLiqPay", action = "IPNHandler" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.LiqPay.HandlerReturn", "MelveVo.LiqPay/HandlerReturn",
                new { controller = "PaymentLiqPay", action = "Return" });

            endpointRouteBuilder.MapControllerRoute("MelveVo.LiqPay.Return", "LiqPay/Return",
                new { controller = "PaymentLiqPay", action = "Return" });
        }
    }
}
