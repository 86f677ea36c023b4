/*
 * Posts the plug-in's lines to a Discord webhook. Every line is appended to the last message it
 * posted, by editing that message; a new message starts only when the text would pass Discord's
 * 2000-character limit, after ResetMessages, or when the URL changed. Send and SendSave queue the
 * line and one background task posts the queue in order, so the game loop never waits; SendNow
 * queues and waits at most the given time. A save line right after another save line replaces
 * it. The payload allows no mentions, so @everyone, @here, users and roles never ping.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace Arauto
{
    internal sealed class Webhook
    {
        private const int Limit = 2000;   // limite de caracteres de uma mensagem do Discord
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly ManualLogSource _log;
        private readonly Func<string> _url, _username;
        /// <summary>
        /// Lines waiting to be posted; a null line stands for ResetMessages, so lines queued
        /// before it still go to the old message.
        /// </summary>
        private readonly Queue<(string line, bool save, TaskCompletionSource<bool> done)> _queue = new Queue<(string, bool, TaskCompletionSource<bool>)>();
        private bool _sending;

        // Última mensagem postada: id, URL do webhook, conteúdo e onde começa a linha de salvamento (-1 = a última linha não é de salvamento)
        private string _id, _idUrl, _content;
        private int _saveAt = -1;

        public Webhook(ManualLogSource log, Func<string> url, Func<string> username)
        {
            _log = log; _url = url; _username = username;
        }

        public bool Configured => Url().Length > 0;
        public void Send(string line) { Enqueue(line, false); }
        public void SendSave(string line) { Enqueue(line, true); }
        /// <summary>
        /// Waits at most timeoutMs for this line, and the ones queued before it, to be posted.
        /// </summary>
        public void SendNow(string line, int timeoutMs) { Enqueue(line, false).Wait(timeoutMs); }
        public void ResetMessages() { Enqueue(null, false); }

        private string Url() { return (_url() ?? "").Trim(); }

        private Task Enqueue(string line, bool save)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_queue)
            {
                _queue.Enqueue((line, save, done));
                if (!_sending) { _sending = true; Task.Run(Drain); }
            }
            return done.Task;
        }

        private async Task Drain()
        {
            while (true)
            {
                (string line, bool save, TaskCompletionSource<bool> done) item;
                lock (_queue)
                {
                    if (_queue.Count == 0) { _sending = false; return; }
                    item = _queue.Dequeue();
                }
                try
                {
                    if (item.line == null) _id = null;   // próxima linha abre mensagem nova
                    else await Post(item.line, item.save);
                }
                catch (Exception e) { _log.LogWarning("webhook: " + e.Message); _id = null; }
                item.done.TrySetResult(true);
            }
        }

        private async Task Post(string line, bool save)
        {
            var url = Url();
            if (url.Length == 0) return;   // sem webhook: nada é enviado
            if (_id != null && url == _idUrl)
            {
                // Um salvamento logo depois de outro troca a linha dele; qualquer outra linha é acrescentada.
                var keep = save && _saveAt >= 0 ? _content.Substring(0, _saveAt) : _content + "\n";
                if (keep.Length + line.Length <= Limit)
                {
                    await Call(HttpMethod.Patch, url + "/messages/" + _id, keep + line);
                    _content = keep + line;
                    _saveAt = save ? keep.Length : -1;
                    return;
                }
            }
            var reply = await Call(HttpMethod.Post, url + "?wait=true", line);
            _id = JsonDocument.Parse(reply).RootElement.GetProperty("id").GetString();
            _idUrl = url;
            _content = line;
            _saveAt = save ? 0 : -1;
        }

        private async Task<string> Call(HttpMethod method, string uri, string content)
        {
            var body = new Dictionary<string, object> { ["content"] = content, ["allowed_mentions"] = new Dictionary<string, string[]> { ["parse"] = new string[0] } };
            var name = (_username() ?? "").Trim();
            if (method == HttpMethod.Post && name.Length > 0) body["username"] = name;   // vazio = o nome do próprio webhook
            using (var request = new HttpRequestMessage(method, uri) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") })
            using (var response = await Http.SendAsync(request))
            {
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new HttpRequestException(method + " " + (int)response.StatusCode + ": " + text);
                return text;
            }
        }
    }
}
