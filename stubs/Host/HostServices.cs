// Stand-in for host services that the calendar parts take: password decryption, the timelines
// message client that the host saves a timeline through, and the client's colour helper.
namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's decryption of stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string encryptedText);
    }

    /// <summary>This machine keeps no encrypted passwords: the stored text is the password.</summary>
    public class PlainTextPasswords : IPE
    {
        public string Decrypt(string encryptedText) => encryptedText;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    using Finkit.ManicTime.Plugins.Timelines;

    public class TimelinesMessageClient
    {
        /// <summary>Stamps the timeline with a new timestamp and answers it; the host would store it.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
