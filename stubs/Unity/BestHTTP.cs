// Working replacement of BestHTTP on System.Net.Http: the request runs in the background; its
// progress and callback run on the main thread, in the frame loop.
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP;

public enum HTTPMethods { Get }

public enum HTTPRequestStates { Initial, Processing, Finished, Error, Aborted, ConnectionTimedOut }

public static class HTTPManager
{
    public static bool IsCachingDisabled;
}

public class HTTPUpdateDelegator : MonoBehaviour
{
    internal static ConcurrentQueue<Action> calls = new ConcurrentQueue<Action>();
    static HTTPUpdateDelegator instance;

    internal static void Setup()
    {
        if (instance == null || instance.Equals(null))
        {
            instance = new GameObject("HTTP Update Delegator").AddComponent<HTTPUpdateDelegator>();
        }
    }

    void Update()
    {
        while (calls.TryDequeue(out Action call))
        {
            call();
        }
    }
}

public class HTTPRequest(Uri uri, HTTPMethods methodType, Action<HTTPRequest, HTTPResponse> callback)
{
    public HTTPRequestStates State;
    public bool DisableCache;
    public TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    public Action<HTTPRequest, long, long> OnProgress;
    public Exception Exception;

    public HTTPRequest(Uri uri, Action<HTTPRequest, HTTPResponse> callback) : this(uri, HTTPMethods.Get, callback) { }

    public HTTPRequest Send()
    {
        HTTPUpdateDelegator.Setup();
        State = HTTPRequestStates.Processing;
        Task.Run(async () =>
        {
            HTTPResponse response = null;
            try
            {
                using var client = new HttpClient(new SocketsHttpHandler { ConnectTimeout = ConnectTimeout });
                using var answer = await client.SendAsync(new HttpRequestMessage(new HttpMethod(methodType.ToString().ToUpper()), uri));
                response = new HTTPResponse { Data = await answer.Content.ReadAsByteArrayAsync() };
            }
            catch (Exception e)
            {
                Exception = e;
            }
            HTTPUpdateDelegator.calls.Enqueue(() =>
            {
                if (State == HTTPRequestStates.Processing)
                {
                    if (response != null)
                    {
                        // Progress is reported once, after the whole body is in, with both counts
                        // equal to its length; BestHTTP reports it while data arrives.
                        OnProgress?.Invoke(this, response.Data.Length, response.Data.Length);
                    }
                    State = response != null ? HTTPRequestStates.Finished : Exception.InnerException is TimeoutException ? HTTPRequestStates.ConnectionTimedOut : HTTPRequestStates.Error;
                    callback(this, response);
                }
            });
        });
        return this;
    }

    public void Abort()
    {
        if (State == HTTPRequestStates.Processing)
        {
            State = HTTPRequestStates.Aborted;
            HTTPUpdateDelegator.calls.Enqueue(() => callback(this, null));
        }
    }
}

public class HTTPResponse
{
    public byte[] Data;
    public string DataAsText => Encoding.UTF8.GetString(Data);

    /// <summary>
    /// The bytes are kept as they came, undecoded, at size 0 by 0; BestHTTP decodes the image into
    /// the texture.
    /// </summary>
    public Texture2D DataAsTexture2D => new Texture2D(0, 0, TextureFormat.RGBA32, false) { data = Data };
}
