namespace Plugins.Socket
{
    /// <summary>The document types a browser message can name; a message without one is a URL.</summary>
    public static class DocumentTypes
    {
        public const string URL = "URL";
        public const string FILE = "FILE";
    }
}
