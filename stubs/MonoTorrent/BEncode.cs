// Stand-in for the MonoTorrent package (no registry reachable here serves it): reads bencoded data.
using System.Globalization;
using System.Text;

namespace MonoTorrent;

internal static class BEncode
{
    /// <summary>
    /// Decodes the value at position: integers become long, strings byte[], lists List&lt;object&gt;,
    /// dictionaries Dictionary&lt;string, object&gt;. Position ends just after the value.
    /// </summary>
    public static object Decode(byte[] data, ref int position)
    {
        switch (data[position])
        {
            case (byte)'i':
                var end = Array.IndexOf(data, (byte)'e', position);
                var number = long.Parse(Encoding.ASCII.GetString(data, position + 1, end - position - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                position = end + 1;
                return number;
            case (byte)'l':
                position++;
                var list = new List<object>();
                while (data[position] != 'e') list.Add(Decode(data, ref position));
                position++;
                return list;
            case (byte)'d':
                position++;
                var dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                while (data[position] != 'e')
                {
                    var key = Encoding.UTF8.GetString((byte[])Decode(data, ref position));
                    dictionary[key] = Decode(data, ref position);
                }
                position++;
                return dictionary;
            default:
                var colon = Array.IndexOf(data, (byte)':', position);
                var length = int.Parse(Encoding.ASCII.GetString(data, position, colon - position), NumberStyles.None, CultureInfo.InvariantCulture);
                var bytes = data.AsSpan(colon + 1, length).ToArray();
                position = colon + 1 + length;
                return bytes;
        }
    }

    public static string Text(object value) => Encoding.UTF8.GetString((byte[])value);
}
