using Valnovik.Common;

namespace VeilBasic;

/// <summary>The start of Veil E2.</summary>
internal static class Program
{
    public static ProductInfo Product => VeilProduct.Info;
}
