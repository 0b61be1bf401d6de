// Stand-in for the host's application log: writes to standard error.
namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("ERROR " + exception);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Console.Error.WriteLine("INFO " + string.Format(format, args));
        }
    }
}
