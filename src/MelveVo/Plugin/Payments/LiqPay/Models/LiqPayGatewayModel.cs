/*
 * Record model carrying two settable strings, Data and Signature, as a nopCommerce model.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.LiqPay.Models
{
    public record LiqPayGatewayModel : BaseNopModel
    {
        public string Data { get; set; }
        public string Signature { get; set; }
    }
}
