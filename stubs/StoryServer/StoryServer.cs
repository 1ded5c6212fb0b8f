// Plain stand-in of the story server: serves its data folder on 127.0.0.1, reading the files on
// every request, and prints each request line.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public static class StoryServer
{
    static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args.Length > 1 ? args[1] : AppContext.BaseDirectory + "../../../data");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string data)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                Answer(await listener.GetContextAsync(), data);
            }
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, string data)
    {
        string path = context.Request.Url.AbsolutePath, name = Path.GetFileName(path);
        Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
        string file = path.StartsWith("/api/downloadBook/") ? $"{data}/books/{name}.json" : path.StartsWith("/api/downloadImage/") ? $"{data}/images/{name}" : $"{data}/{name}";
        byte[] body = Encoding.UTF8.GetBytes("{}");
        if (path == "/api/getBooks")
        {
            body = Encoding.UTF8.GetBytes("[" + string.Join(",", Directory.GetFiles(data + "/books").Order().Select(File.ReadAllText).Where(book => (int)JsonNode.Parse(book)["visibility"] == 0)) + "]");
        }
        else if (File.Exists(file))
        {
            body = File.ReadAllBytes(file);
        }
        else if (!path.StartsWith("/api/rateBook/"))
        {
            context.Response.StatusCode = 404;
        }
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
