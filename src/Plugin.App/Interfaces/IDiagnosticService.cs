/*
 * Contract for a list of named pass or fail plugin checks.
 */
using System.Collections.Generic;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.App.Interfaces;

/// <summary>
/// Диагностика плагина
/// </summary>
public interface IDiagnosticService
{
    IEnumerable<DiagnosticItem> GetDiagnosticItems();
}
