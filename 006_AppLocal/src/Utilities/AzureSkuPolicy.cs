namespace App.Local.Utilities;

/// <summary>
/// The Azure SKUs an environment resource may be moved to, per resource key: "static" is the
/// Static Web App, "appserver" the App Service plan.
/// </summary>
public static class AzureSkuPolicy
{
    private static readonly string[] StaticWebAppSkus = ["Free", "Standard"];

    private static readonly string[] AppServicePlanSkus =
        ["F1", "B1", "B2", "B3", "S1", "S2", "S3", "P0v3", "P1v3", "P2v3", "P3v3"];

    /// <summary>
    /// The target must be a SKU of the resource; the current SKU may be unknown (blank), otherwise
    /// it must be one of the same list, so a resource is never moved across resource kinds.
    /// </summary>
    public static bool CanTransition(string resourceKey, string? fromSku, string? toSku)
    {
        string[]? skus = resourceKey switch
        {
            "static" => StaticWebAppSkus,
            "appserver" => AppServicePlanSkus,
            _ => null
        };
        if (skus is null || string.IsNullOrWhiteSpace(toSku) || !IsKnown(skus, toSku))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(fromSku) || IsKnown(skus, fromSku);
    }

    private static bool IsKnown(string[] skus, string sku) =>
        skus.Contains(sku.Trim(), StringComparer.OrdinalIgnoreCase);
}
