// Stand-in for the shop's own pages that the LiqPay plugin sends people to or needs: home, checkout, order details
// and the admin plugin list.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Payments;

public class HomeController : Controller
{
    public IActionResult Index()
    {
        return View();
    }
}

public class OrderController : Controller
{
    private readonly IOrderService _orderService;

    public OrderController(IOrderService orderService)
    {
        _orderService = orderService;
    }

    public async Task<IActionResult> Details(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // Any order id is shown here; nopCommerce shows an order only to the customer who placed
        // it.
        if (order == null)
            return NotFound();

        ViewBag.Notes = await _orderService.GetOrderNotesByOrderIdAsync(orderId);
        return View(order);
    }
}

public class CheckoutController : Controller
{
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;

    public CheckoutController(IPaymentPluginManager paymentPluginManager, IOrderService orderService)
    {
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
    }

    private static IList<ShoppingCartItem> GetCart(decimal total)
    {
        return new List<ShoppingCartItem> { new ShoppingCartItem { UnitPrice = total, Quantity = 1 } };
    }

    /// <summary>
    /// The active payment methods for a cart of that total
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Index(decimal total = 100)
    {
        var methods = new List<(IPaymentMethod Method, string Description, decimal Fee)>();
        foreach (var method in await _paymentPluginManager.LoadActivePluginsAsync())
            methods.Add((method, await method.GetPaymentMethodDescriptionAsync(), await method.GetAdditionalHandlingFeeAsync(GetCart(total))));

        ViewBag.Total = total;
        return View(methods);
    }

    /// <summary>
    /// Places the order and lets the payment method take the shopper on
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Confirm(string paymentMethod, decimal total, string currencyCode, decimal currencyRate)
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethod);
        // The payment runs on an empty request before the order exists; nopCommerce places orders
        // through its order processing service, which fills the request and computes the total.
        var result = await method.ProcessPaymentAsync(new ProcessPaymentRequest());
        if (!result.Success)
            return Content(string.Join(Environment.NewLine, result.Errors));

        var order = new Order
        {
            OrderTotal = total + await method.GetAdditionalHandlingFeeAsync(GetCart(total)),
            CustomerCurrencyCode = currencyCode,
            CurrencyRate = currencyRate,
            PaymentStatus = result.NewPaymentStatus
        };
        await _orderService.InsertOrderAsync(order);
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });

        // a redirection payment method has sent the shopper on already
        if (Response.StatusCode == StatusCodes.Status302Found)
            return new EmptyResult();
        return RedirectToRoute("OrderDetails", new { orderId = order.Id });
    }
}

[Area("Admin")]
public class PluginController : Controller
{
    private readonly IEnumerable<IPaymentMethod> _plugins;

    public PluginController(IEnumerable<IPaymentMethod> plugins)
    {
        _plugins = plugins;
    }

    public IActionResult Index()
    {
        return View(_plugins);
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        await _plugins.First(plugin => plugin.PluginDescriptor.SystemName == systemName).InstallAsync();
        return RedirectToAction("Index");
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await _plugins.First(plugin => plugin.PluginDescriptor.SystemName == systemName).UninstallAsync();
        return RedirectToAction("Index");
    }
}
