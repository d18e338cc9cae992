namespace Valnovik.Common;

/// <summary>Sentences every Valnovik product words alike.</summary>
public static class Wording
{
    /// <summary>The heading over the support page's contact button.</summary>
    public static string SupportHeading(ProductInfo product) => $"Enjoying {product.DisplayName}?";
}
