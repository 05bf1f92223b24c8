/*
 * Uploads the host's full product list to SailPlay as its nomenclature, copying each product's
 * Sku, Name and Price. It then logs how many products were sent along with the status SailPlay
 * returned.
 */
using System.Linq;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using JetBrains.Annotations;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
/// Номенклатура SailPlay
/// </summary>
public sealed class SailPlayBasketService : ISailPlayBasketService
{
    private readonly IOperationService _operationService;
    private readonly IBasketClient _basketClient;
    private readonly ILogger _logger;

    public SailPlayBasketService([NotNull] IOperationService operationService, [NotNull] IBasketClient basketClient,
        [NotNull] ILogger logger)
    {
        _operationService = operationService;
        _basketClient = basketClient;
        _logger = logger;
    }

    public void SendNomenclature()
    {
        var products = _operationService.GetAllProducts()
            .Select(product => new Product { Sku = product.Sku, Name = product.Name, Price = product.Price })
            .ToList();
        // An exception from the upload is not caught and reaches the caller. A null Data logs an
        // empty status instead of throwing. The logged count is what was sent, not what SailPlay
        // accepted.
        var answer = _basketClient.UploadProducts(products).Data;
        _logger.Information("Sent {Count} products to SailPlay: {Status}", products.Count, answer?.Status);
    }
}
