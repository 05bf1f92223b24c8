using System.Collections.Generic;

namespace Plugin.App.Models.Configs;

/// <summary>
/// Правила отправки заказов в SailPlay
/// </summary>
public class OrderHandlingRule
{
    /// <summary>
    /// Отправлять заказы зала
    /// </summary>
    public bool SendingHallOrders { get; set; }

    /// <summary>
    /// Отправлять заказы доставки
    /// </summary>
    public bool SendingDeliveryOrders { get; set; }

    /// <summary>
    /// Отправлять заказы доставки без источника
    /// </summary>
    public bool SendingDeliveryWithoutSource { get; set; }

    /// <summary>
    /// Источники заказов доставки, которые отправляются
    /// </summary>
    public List<string> SourcesForSendig { get; set; } = new();
}
