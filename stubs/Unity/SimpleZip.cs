// Stand-in of Assets.SimpleZip: GZip of UTF-8 text.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Assets.SimpleZip;

public static class Zip
{
    public static byte[] Compress(string text)
    {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
        {
            gzip.Write(Encoding.UTF8.GetBytes(text));
        }
        return output.ToArray();
    }

    public static string Decompress(byte[] data) => new StreamReader(new GZipStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8).ReadToEnd();
}
