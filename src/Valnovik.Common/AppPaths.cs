namespace Valnovik.Common;

/// <summary>Where a product keeps its files for the current user.</summary>
public sealed class AppPaths
{
    private AppPaths(string localDataDir) => LocalDataDir = localDataDir;

    /// <summary>The product's own folder under the user's local application data.</summary>
    public string LocalDataDir { get; }

    public static AppPaths ForCurrentUser(ProductInfo product) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.FolderName));

    /// <summary>Whether two paths name the same place, whatever their case or trailing separator.</summary>
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
