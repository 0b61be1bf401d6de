using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringResources
{
    public static string GetString(int id) => StringTable.Instance.Lookup(id);

    public static string DecodeString(int key)
    {
        var chars = "ýßþáÈ".ToCharArray();
        var index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 139 ^ key);
        }

        return new string(chars);
    }

    private delegate string StringKeyResolver(int key);

    private sealed class StringTable
    {
        private static readonly StringKeyResolver resolver = DecodeString;
        public static readonly StringTable Instance = new();

        private readonly Dictionary<int, string> strings;

        private StringTable()
        {
            var stream = x.gc(Assembly.GetExecutingAssembly().GetManifestResourceStream(resolver(0)));
            var length = stream.Length;
            var reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                strings.Add(((int)stream.Position + 63) ^ 28571, reader.ReadString());
            }
        }

        public string Lookup(int id) => strings[id];
    }
}
