// Stand-in for the shop's web host. It loads the LiqPay plugin as the shop does: reads its plugin.json, registers
// its processor and settings over the platform stand-in's services, maps its routes and installs it at start.
using System.Text.Json;
using MelveVo.Plugin.Payments.LiqPay;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var pluginAssembly = typeof(LiqPayPaymentProcessor).Assembly;
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Plugins", PluginLog.SystemName, "plugin.json")));

// the plugin's views are compiled where the plugin put them, under the output folder
services.AddControllersWithViews()
    .AddApplicationPart(pluginAssembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
services.AddHttpContextAccessor();
services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
services.AddSingleton<INopFileProvider, NopFileProvider>();
services.AddSingleton<IWebHelper, WebHelper>();
services.AddSingleton<IStoreService, StoreService>();
services.AddSingleton<IStoreContext, StoreContext>();
services.AddSingleton<IWorkContext, WorkContext>();
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton<INotificationService, NotificationService>();
services.AddSingleton<IPermissionService, PermissionService>();
services.AddSingleton<Nop.Services.Logging.ILogger, Nop.Services.Logging.Logger>();
services.AddSingleton<IOrderService, OrderService>();
services.AddSingleton<IOrderProcessingService, OrderProcessingService>();
services.AddSingleton<IPaymentService, PaymentService>();
services.AddSingleton<ICurrencyService, CurrencyService>();
services.AddSingleton<IPriceFormatter, PriceFormatter>();
services.AddTransient<IPaymentPluginManager, PaymentPluginManager>();
services.AddTransient<IPaymentMethod>(provider =>
{
    var processor = ActivatorUtilities.CreateInstance<LiqPayPaymentProcessor>(provider);
    processor.PluginDescriptor = descriptor;
    return processor;
});
AddSettings<PaymentSettings>();
AddSettings<LiqPayPaymentSettings>();

var app = builder.Build();
EngineContext.Current.Services = app.Services;

foreach (var type in pluginAssembly.GetTypes().Where(type => typeof(IRouteProvider).IsAssignableFrom(type)))
    ((IRouteProvider)Activator.CreateInstance(type)).RegisterRoutes(app);
app.MapControllerRoute("OrderDetails", "orderdetails/{orderId}", new { controller = "Order", action = "Details" });
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapDefaultControllerRoute();

// Installs the plugin at every start, outside any request, so EngineContext falls back to the
// services set above; nopCommerce installs a plugin once, when an admin asks, and keeps that
// state.
await app.Services.GetRequiredService<IPaymentMethod>().InstallAsync();
app.Run();

// settings are loaded for the current store
void AddSettings<T>() where T : class, ISettings, new()
{
    services.AddTransient(provider => provider.GetRequiredService<ISettingService>()
        .LoadSettingAsync<T>(provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);
}

public partial class Program
{
}
