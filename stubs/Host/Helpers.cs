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
