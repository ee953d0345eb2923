/*
 * Carries one error message string as a nopCommerce model.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.LiqPay.Models
{
    public record ErrorMessageModel : BaseNopModel
    {
        public string ErrorMessage { get; set; }
    }
}
