// Stand-in: the newer .NET members that .NET Framework 4.8 (and Mono) lack and Polyfill does not bring.
// Each is the smallest declaration that lets the program's own lines compile unchanged.
namespace System
{
    public static class DoubleGaps
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }
    }

    public static class StringGaps
    {
        // The program only ever asks for an ordinal replace, which is what string.Replace does.
        public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison) =>
            s.Replace(oldValue, newValue);
    }
}

namespace System.Windows.Forms
{
    /// <summary>The icon a note shows (WinForms' TaskDialogIcon, .NET 5+).</summary>
    public sealed class TaskDialogIcon
    {
        private TaskDialogIcon(MessageBoxIcon icon) => MessageBoxIcon = icon;
        public MessageBoxIcon MessageBoxIcon { get; }
        public static readonly TaskDialogIcon Warning = new(MessageBoxIcon.Warning);
    }

    public static class FolderBrowserDialogGaps
    {
        // The dialog's title bar can't show the description on .NET Framework; the description still shows inside it.
        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }
    }
}

namespace VeilBasic
{
    internal static class MathF
    {
        public static float Round(float x) => (float)Math.Round(x);
    }
}
