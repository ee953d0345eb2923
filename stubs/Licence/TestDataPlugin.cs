// Stand-in for the maker's licence check, which can't be had here. Like a licence server that always refuses,
// it accepts no serial number: the plugin stays unregistered, and nothing makes it registered.
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.LiqPay
{
    public class TestDataPlugin
    {
        public bool IsRegisted { get; private set; }

        public bool IsExpired { get; private set; }

        public string StoreUrl { get; } = EngineContext.Current.Resolve<IWebHelper>().GetStoreLocation();

        /// <summary>
        /// Asks for the licence again; the answer is always a refusal
        /// </summary>
        public Task RefreshRegisterAsync()
        {
            IsRegisted = false;
            IsExpired = false;
            return Task.CompletedTask;
        }
    }
}
