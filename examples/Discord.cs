/*
 * Stand-in for a Discord channel webhook (not Discord): an HTTP listener on 127.0.0.1 that keeps
 * the messages posted to it, answers a POST with ?wait=true with the new message's id and lets a
 * PATCH of /messages/{id} replace that message's content. Every call is recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Arauto.Example
{
    public sealed class Discord : IDisposable
    {
        public sealed class Call
        {
            public string Method, Id, Content, Username, Body;
            /// <summary>The lines that this call added to its message, or put in place of its last line.</summary>
            public string Added;
        }

        private readonly HttpListener _http = new HttpListener();
        private readonly Dictionary<string, string> _messages = new Dictionary<string, string>();
        private readonly List<Call> _calls = new List<Call>();
        public event Action<Call> Received;
        public string Url { get; }

        public Discord()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            Url = "http://127.0.0.1:" + port + "/api/webhooks/1/token";
            _http.BeginGetContext(Answer, null);
        }

        /// <summary>Every call so far, oldest first.</summary>
        public List<Call> Calls { get { lock (_calls) return new List<Call>(_calls); } }

        /// <summary>The messages' contents, oldest first.</summary>
        public List<string> Messages { get { lock (_calls) return new List<string>(_messages.Values); } }

        private void Answer(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = _http.EndGetContext(ar); _http.BeginGetContext(Answer, null); } catch (Exception) { return; }
            var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var json = JsonDocument.Parse(body).RootElement;
            var call = new Call
            {
                Method = ctx.Request.HttpMethod, Body = body, Content = json.GetProperty("content").GetString(),
                Username = json.TryGetProperty("username", out var u) ? u.GetString() : null,
            };
            var path = ctx.Request.Url.AbsolutePath;
            lock (_calls)
            {
                if (call.Method == "POST") call.Id = (_messages.Count + 1).ToString();
                else call.Id = path.Substring(path.LastIndexOf('/') + 1);
                if (call.Method == "PATCH" && !_messages.ContainsKey(call.Id)) ctx.Response.StatusCode = 404;
                else
                {
                    _messages.TryGetValue(call.Id, out var old);
                    int same = 0;
                    while (old != null && same < old.Length && same < call.Content.Length && old[same] == call.Content[same]) same++;
                    call.Added = call.Content.Substring(call.Content.LastIndexOf('\n', Math.Min(same, call.Content.Length - 1)) + 1);
                    _messages[call.Id] = call.Content;
                }
                _calls.Add(call);
            }
            Received?.Invoke(call);
            var reply = Encoding.UTF8.GetBytes("{\"id\":\"" + call.Id + "\",\"content\":" + JsonSerializer.Serialize(call.Content) + "}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }

        /// <summary>Waits until no call has arrived for that many milliseconds.</summary>
        public void WaitQuiet(int ms = 300)
        {
            for (int seen = -1; seen != Count;) { seen = Count; Thread.Sleep(ms); }
        }
        private int Count { get { lock (_calls) return _calls.Count; } }

        public void Dispose() { _http.Close(); }
    }
}
