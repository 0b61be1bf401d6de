// Stand-in for the host's shared helpers.
using System.IO;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        /// <summary>The absolute URI the text names, or null.</summary>
        public static Uri? TryParse(string? text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    public static class IOHelper
    {
        /// <summary>Runs the action again, up to three times in all, while it fails with an IOException.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work)
        {
            ThreadPool.QueueUserWorkItem(_ => work());
        }
    }

    /// <summary>Colours as ints: RGB (0xRRGGBB) or, from ToArgb, ARGB with full alpha.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#rrggbb" as RGB.</summary>
        public static int ToRgb(string hexColor) => Convert.ToInt32(hexColor.TrimStart('#'), 16) & 0xFFFFFF;

        /// <summary>"#rrggbb" as ARGB with full alpha.</summary>
        public static int ToArgb(string hexColor) => unchecked((int)0xFF000000) | ToRgb(hexColor);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked by the text, the same for the same text.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            var random = new Random(hash);
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        /// <summary>The name, and the description on its own lines when there is one.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;

        /// <summary>The name, and the description on the next line when there is one.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}
