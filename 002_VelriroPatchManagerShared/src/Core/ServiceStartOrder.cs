using System;
using System.Collections.Generic;
using System.Linq;

namespace Velriro.PatchManager.Shared.Core;

/// <summary>
/// The order services are started back up after a patch/rollback. PLIMonitor
/// is started first; the other services follow in their original relative
/// order. This is a stable partition, not a full sort.
/// </summary>
public static class ServiceStartOrder
{
    /// <summary>
    /// Services that must be started before any other service. Ignore-case,
    /// so "PLIMonitor" matches regardless of casing.
    /// </summary>
    private static readonly string[] StartFirst = ["PLIMonitor"];

    /// <summary>
    /// Orders service names so PLIMonitor comes first, the rest afterwards.
    /// </summary>
    public static List<string> Order(IEnumerable<string> serviceNames)
    {
        // Each name is wrapped as a one-element collection so the generic overload can be reused.
        // A name goes first exactly when it matches PLIMonitor, ignoring case.
        return Order(serviceNames, serviceName => [serviceName]);
    }

    /// <summary>
    /// Orders items so items carrying a PLIMonitor service come first; items with
    /// other services follow. A stable partition: within each group the input
    /// order is preserved. serviceNamesOf returns every service an item carries
    /// (an item can map to more than one service).
    /// </summary>
    public static List<T> Order<T>(IEnumerable<T> items, Func<T, IEnumerable<string>> serviceNamesOf)
    {
        // LINQ OrderBy is a stable sort, so using only the keys 0 and 1 gives a stable partition.
        // For example, ["A", "plimonitor", "B"] becomes ["plimonitor", "A", "B"]. Empty input
        // yields an empty list.
        return [.. items.OrderBy(item => serviceNamesOf(item).Any(IsStartFirst) ? 0 : 1)];
    }

    /// <summary>
    /// True when the service must be started ahead of the rest (ignore-case).
    /// </summary>
    private static bool IsStartFirst(string serviceName) =>
        StartFirst.Contains(serviceName, StringComparer.OrdinalIgnoreCase);
}
