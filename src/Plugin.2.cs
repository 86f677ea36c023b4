/*
 * Announces server, player and world events to a Discord channel through a webhook, and only acts
 * when the process looks like a dedicated server. Awake binds a toggle and a text for each
 * message, binds the death phrases, and creates the Webhook. It also loads the first-time player
 * lists, applies all Harmony patches and attaches a log listener. The listener and Update decide
 * when the server is ready: at once on "Opened Steam server", or, when the plugin with id
 * com.bogey.voxheim is loaded, on its terrain authority log line or after a timeout. Update also
 * re-registers the death RPC whenever the RPC instance changes, and polls events and days only
 * after readiness. The internal methods fill placeholders in the configured text and send it, and
 * the first join or death per name is saved to a text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Arauto
{
    /// <summary>
    /// Manda mensagens do servidor para um canal do Discord por webhook. Só o servidor dedicado anuncia.
    ///
    /// Cada mensagem tem uma chave em <c>[Ligar]</c> para ligar/desligar e, na seção do seu grupo,
    /// o texto enviado. Grupos:
    ///   Servidor   -> Iniciando, Iniciado, Parando, Parado, Salvamento, NovoDia
    ///   Jogadores  -> Entrada, Saida, Morte (o texto vem das frases em [Mortes]), Grito, Ping
    ///   Primeiras vezes -> PrimeiraEntrada, PrimeiraMorte (só na 1ª vez de cada jogador)
    ///   Eventos    -> EventoInicio, EventoFim, EventoPausa, EventoRetomada
    ///
    /// Variáveis (só as que fazem sentido naquela mensagem se expandem):
    ///   %PLAYER_NAME%  -> Nome do jogador
    ///   %DEATH_TEXT%   -> Texto da morte (escolhido entre as frases da causa em [Mortes])
    ///   %SHOUT%        -> Texto do grito
    ///   %DAY_NUMBER%   -> Número do dia atual
    ///   %SAVE_TIME%    -> Hora do salvamento <t:número:t> (relógio local de cada um)
    ///   %EVENT_MSG%       -> Mensagem do evento (início ou fim, conforme o caso; sem ela, o nome do evento)
    ///   %EVENT_START_MSG% -> Mensagem de início do evento
    ///   %EVENT_END_MSG%   -> Mensagem de fim do evento
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the prefix of the players file name.
        /// </summary>
        public const string Guid = "LANMEREL.Arauto";
        public const string Name = "Arauto";
        public const string Version = "1.0.0";

        /// <summary>
        /// Static so code outside this instance, such as the death patches, can log.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private Webhook _webhook;

        private ConfigEntry<string> _url, _username;
        private ConfigEntry<bool> _pingPos, _eventPos;
        /// <summary>
        /// Read in Update and multiplied by 60 to get seconds.
        /// </summary>
        private ConfigEntry<int> _readyTimeout;            // minutos

        private bool _isDedicated;
        private bool _ready;                      // "servidor pronto": já anunciou (ou nunca vai anunciar)
        /// <summary>
        /// Set by ReadyListener when the "Opened Steam server" line is logged; starts the timeout
        /// clock.
        /// </summary>
        private bool _openedSteam;
        /// <summary>
        /// Time.realtimeSinceStartup at that moment, compared in Update against the timeout.
        /// </summary>
        private float _openedAt;

        /// <summary>
        /// Real time before which Update does nothing.
        /// </summary>
        private float _nextPoll;
        /// <summary>
        /// The ZRoutedRpc instance the death handler was last registered on; a different current
        /// instance triggers registration again.
        /// </summary>
        private ZRoutedRpc _rpcRegistered;

        // chave -> ligar/desligar e texto da mensagem
        private readonly Dictionary<string, ConfigEntry<bool>> _on = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Message texts by key; every key here also has a toggle in _on, since Msg fills both.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<string>> _msg = new Dictionary<string, ConfigEntry<string>>();

        // jogadores que já entraram / morreram no mundo (para "Primeira vez"), salvos em jogadores.txt
        private readonly HashSet<string> _joinedBefore = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ordinal comparison makes names case-sensitive, so "Ab" and "ab" are separate players.
        /// </summary>
        private readonly HashSet<string> _diedBefore = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Resolves to the BepInEx config folder plus "LANMEREL.Arauto.jogadores.txt".
        /// </summary>
        private string PlayersFile => Path.Combine(Paths.ConfigPath, Guid + ".jogadores.txt");

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            string[] args = Environment.GetCommandLineArgs();
            // Either flag on the command line is enough to treat the process as a dedicated
            // server.
            _isDedicated = args.Any(a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase) ||
                                         a.Equals("-nographics", StringComparison.OrdinalIgnoreCase));

            _url = Config.Bind("Webhook", "URL", "",
                "URL do webhook do canal do Discord (Configurações do canal > Integrações > Webhooks). Vazio = nada é enviado. Só o servidor usa.");
            _username = Config.Bind("Webhook", "Nome", "",
                "Nome exibido nas mensagens. Vazio = o nome do próprio webhook.");

            // ---- Servidor ----
            Msg("Servidor", "Iniciando", "## Servidor iniciando... ⏳", "Processo do servidor começou.");
            Msg("Servidor", "Iniciado",  "## Servidor iniciado ✅", "Mundo pronto para jogar (com o Voxheim: quando ele termina de carregar).");
            Msg("Servidor", "Parando",   "## Servidor está parando... 🤚", "Desligamento começou.");
            Msg("Servidor", "Parado",    "## Servidor está parado 🔴", "Desligamento terminou (mundo já salvo).");
            Msg("Servidor", "Salvamento", "-# 💾 Último salvamento às %SAVE_TIME%",
                "Mundo salvo. %SAVE_TIME% = horário no fuso de quem lê. Se a última mensagem do Arauto foi esta, ela é editada em vez de mandar outra.");
            Msg("Servidor", "NovoDia", "## 🌅 %DAY_NUMBER%",
                "Começo de um novo dia no jogo. %DAY_NUMBER% = número do dia.");

            // ---- Jogadores ----
            Msg("Jogadores", "Entrada", "### 👋 %PLAYER_NAME% CHEGOU!", "Jogador entrou no mundo.");
            Msg("Jogadores", "Saida",   "### 💤 %PLAYER_NAME% PARTIU!", "Jogador saiu.");
            Msg("Jogadores", "Morte",   "### 💀 %DEATH_TEXT%",
                "Jogador morreu. %DEATH_TEXT% = frase da causa (seção Mortes).");
            Msg("Jogadores", "Grito",   "### 📢 %PLAYER_NAME%: **%SHOUT%**.", "Jogador gritou no chat.");
            Msg("Jogadores", "Ping",    "### 📌 %PLAYER_NAME% marcou um local no mapa.", "Jogador marcou um ponto no mapa.");

            // ---- Primeiras vezes ----
            Msg("Primeiras vezes", "PrimeiraEntrada", "Boas vindas a %PLAYER_NAME%, entrando no servidor pela primeira vez!!",
                "Enviada logo depois da entrada, só na primeira vez de cada jogador.");
            Msg("Primeiras vezes", "PrimeiraMorte", "%PLAYER_NAME% morreu pela primeira vez.",
                "Enviada logo depois da morte, só na primeira vez de cada jogador.");

            // ---- Eventos ----
            Msg("Eventos", "EventoInicio", "**Evento**: %EVENT_MSG%", "Um ataque/evento começou. %EVENT_MSG% = mensagem de início do jogo.");
            Msg("Eventos", "EventoFim",    "**Evento**: %EVENT_MSG%", "O evento terminou. %EVENT_MSG% = mensagem de fim do jogo.");
            Msg("Eventos", "EventoPausa",     "**Evento**: %EVENT_END_MSG% — for now! (Currently paused due to no players in the event area.)", "Ninguém na área do evento.");
            Msg("Eventos", "EventoRetomada",  "**Evento**: %EVENT_START_MSG%", "Alguém voltou à área do evento.");

            _pingPos = Config.Bind("Jogadores", "PingComPosicao", true, "Acrescenta a posição ao ping.");
            _eventPos = Config.Bind("Eventos", "EventoComPosicao", true, "Acrescenta a posição aos eventos.");

            _readyTimeout = Config.Bind("Servidor", "EsperaMaximaVoxheimMinutos", 20,
                "Com o Voxheim instalado, espera até ele ficar pronto para anunciar \"Iniciado\"; passado este tempo depois do \"Opened Steam server\", anuncia mesmo assim.");

            Deaths.Bind(Config);

            // The lambdas read _url.Value and _username.Value when invoked, not when the Webhook
            // is constructed.
            _webhook = new Webhook(Logger, () => _url.Value, () => _username.Value);
            // Must come before any join or death so first-time checks see names saved in earlier
            // sessions.
            LoadPlayers();

            // Applies every HarmonyPatch class in the assembly, including the nested death
            // patches.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // Registered with BepInEx's global listeners, so it sees every log line from then on.
            BepInEx.Logging.Logger.Listeners.Add(new ReadyListener(this));      // lê o log para "Opened" / "terrain authority is ready"

            Logger.LogInfo($"{Name} {Version} carregado ({(_isDedicated ? "servidor dedicado" : "cliente")}; webhook {(_webhook.Configured ? "configurado" : "vazio")}).");
            // Sent from Awake, so "Iniciando" always precedes "Iniciado", which MarkReady sends
            // later.
            if (_isDedicated)
                Announce("Iniciando");
        }

        /// <summary>Define uma mensagem: chave (ligar/desligar) + seção/nome da frase + padrão + descrição.</summary>
        private void Msg(string section, string key, string def, string desc)
        {
            // The toggle lives in section "Ligar" under the same key as the text, so each message
            // can be switched off without clearing its text.
            _on[key] = Config.Bind("Ligar", key, true, $"Enviar a mensagem \"{key}\".");
            _msg[key] = Config.Bind(section, key, def, desc);
        }

        /// <summary>Texto da mensagem <paramref name="key"/> se estiver ligada; null se estiver desligada.</summary>
        private string Text(string key)
        {
            // Unknown keys and disabled messages both return null, which every caller treats as
            // "send nothing".
            return _on.TryGetValue(key, out ConfigEntry<bool> on) && on.Value ? _msg[key].Value : null;
        }

        /// <summary>Monta a mensagem a partir do texto configurável (substituindo as variáveis) e manda.</summary>
        private void Announce(string key, params ValueTuple<string, string>[] vars)
        {
            string t = Text(key);
            if (t == null) return;
            // Placeholders are replaced in the order given and a null value becomes empty. Tokens
            // not listed stay literally in the text.
            foreach (ValueTuple<string, string> v in vars) t = t.Replace(v.Item1, v.Item2 ?? "");
            _webhook.Send(t);
        }

        /// <summary>
        /// Rounds x and z (y is left out) with no decimals: (123.6, 40, -7.2) gives "124, -7" after
        /// the pin.
        /// </summary>
        private static string Pos(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "\n-# 📍 {0:0}, {1:0}", p.x, p.z);

        // chamados pelos hooks do servidor: o Arauto só anuncia
        internal void PlayerJoined(string name)
        {
            Announce("Entrada", ("%PLAYER_NAME%", name));
            // HashSet.Add is true only for a name not seen before, so the welcome goes out once
            // per name across restarts.
            if (_joinedBefore.Add(name)) // primeira vez
            {
                Announce("PrimeiraEntrada", ("%PLAYER_NAME%", name));
                // Rewrites the whole file at each new name.
                SavePlayers();
            }
        }

        internal void PlayerLeft(string name)
        {
            Announce("Saida", ("%PLAYER_NAME%", name));
        }

        internal void PlayerDied(string name, string cause, string enemy)
        {
            // Deaths.Text has already replaced %PLAYER_NAME% inside the phrase; the second pair
            // fills any %PLAYER_NAME% written directly in the "Morte" text.
            Announce("Morte", ("%DEATH_TEXT%", Deaths.Text(cause, name, enemy)), ("%PLAYER_NAME%", name));
            if (_diedBefore.Add(name)) // primeira vez
            {
                Announce("PrimeiraMorte", ("%PLAYER_NAME%", name));
                SavePlayers();
            }
        }

        internal void PlayerShout(string name, string text)
        {
            Announce("Grito", ("%PLAYER_NAME%", name), ("%SHOUT%", text));
        }

        internal void PlayerPing(string name, Vector3 pos)
        {
            string t = Text("Ping");
            if (t == null) return;
            // The position is appended after the name replacement, so it never passes through
            // placeholder substitution.
            _webhook.Send(t.Replace("%PLAYER_NAME%", name) + (_pingPos.Value ? Pos(pos) : ""));
        }

        internal void WorldSaved()
        {
            string t = Text("Salvamento");
            if (t == null) return;
            // Seconds since the Unix epoch in UTC, fed into Discord's <t:…:t> tag, which shows a
            // short time in each reader's own time zone.
            long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _webhook.SendSave(t.Replace("%SAVE_TIME%", $"<t:{unix}:t>"));
        }

        internal void NewDay(int day)
        {
            Announce("NovoDia", ("%DAY_NUMBER%", day.ToString(CultureInfo.InvariantCulture)));
        }

        internal void ServerStopping()
        {
            string t = Text("Parando");
            // Stopping and stopped messages go through SendNow with 5000 instead of the Send path
            // used by the other messages.
            if (t != null) _webhook.SendNow(t, 5000);
        }

        internal void ServerStopped()
        {
            string t = Text("Parado");
            if (t != null) _webhook.SendNow(t, 5000);
        }

        private void Event(string key, RandomEvent ev)
        {
            string t = Text(key);
            if (t == null || ev == null) return;

            string start = Localize(ev.m_startMessage);
            string end = Localize(ev.m_endMessage);
            // Only "EventoFim" uses the end message as %EVENT_MSG%; start, pause and resume all
            // use the start message.
            string msg = key == "EventoFim" ? end : start;
            // If the chosen message localizes to blank, the event's internal name is shown
            // instead.
            if (string.IsNullOrWhiteSpace(msg)) msg = ev.m_name; // último recurso
            t = t.Replace("%EVENT_MSG%", msg).Replace("%EVENT_START_MSG%", start).Replace("%EVENT_END_MSG%", end);
            _webhook.Send(t + (_eventPos.Value ? Pos(ev.m_pos) : ""));
        }

        internal void EventStarted(RandomEvent ev) => Event("EventoInicio", ev);
        internal void EventStopped(RandomEvent ev) => Event("EventoFim", ev);
        internal void EventPaused(RandomEvent ev) => Event("EventoPausa", ev);
        internal void EventResumed(RandomEvent ev) => Event("EventoRetomada", ev);

        /// <summary>Traduz o token; se não houver Localization ou a tradução falhar, devolve o próprio token.</summary>
        private static string Localize(string token)
        {
            // Null or empty tokens become "", so the Replace calls in Event never receive null.
            if (string.IsNullOrEmpty(token)) return "";
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        private void MarkReady(string why)
        {
            // Runs once: after the first call, or on a non-dedicated process, later calls from the
            // listener or the timeout do nothing.
            if (_ready || !_isDedicated) return;
            _ready = true;
            Logger.LogInfo($"servidor pronto ({why}); anunciando.");
            Announce("Iniciado");
            // The Teste run happens only when the environment variable equals exactly "1".
            if (Environment.GetEnvironmentVariable("ARAUTO_TESTE") == "1") Teste.Run(this);
        }

        private void Update()
        {
            // Throttles the work below to once every 2 seconds of real time, independent of game
            // time scale.
            if (Time.realtimeSinceStartup < _nextPoll) return;
            _nextPoll = Time.realtimeSinceStartup + 2f;

            try
            {
                // a referência pode ser recriada quando o mundo carrega -> (re)registrar
                if (ZRoutedRpc.instance != null && _rpcRegistered != ZRoutedRpc.instance && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Only the server registers the handler, so only the server announces deaths.
                    ZRoutedRpc.instance.Register<string, string, string>(Deaths.Rpc, Server.OnDeathRpc);
                    _rpcRegistered = ZRoutedRpc.instance;
                }

                // With the default of 20 minutes, "Iniciado" is forced 1200 seconds after "Opened
                // Steam server" if no terrain authority line has arrived.
                if (_openedSteam && !_ready && Time.realtimeSinceStartup - _openedAt > _readyTimeout.Value * 60f)
                    MarkReady($"{_readyTimeout.Value} min depois do Opened Steam server, sem resposta do Voxheim");

                if (_ready)
                {
                    // Event and day polling waits until readiness, so nothing is announced before
                    // "Iniciado".
                    Server.PollEvent();
                    Server.PollDay();
                }
            }
            catch (Exception e) { Logger.LogDebug("update: " + e.Message); }
        }

        // ---------------- jogadores.txt ----------------

        private void LoadPlayers()
        {
            try
            {
                if (!File.Exists(PlayersFile)) return;
                foreach (string line in File.ReadAllLines(PlayersFile))
                {
                    // Lines are "kind: name". i <= 0 skips lines with no colon or a leading colon.
                    // The header "# Arauto: …" passes but its kind "# Arauto" matches neither
                    // branch.
                    int i = line.IndexOf(':');
                    if (i <= 0) continue;
                    string kind = line.Substring(0, i).Trim();
                    string name = line.Substring(i + 1).Trim();
                    if (name.Length == 0) continue;
                    // Only the exact kinds "entrou" and "morreu" count; a name may appear in both
                    // sets.
                    if (kind == "entrou") _joinedBefore.Add(name);
                    else if (kind == "morreu") _diedBefore.Add(name);
                }
            }
            catch (Exception e) { Logger.LogWarning("lista de jogadores: " + e.Message); }
        }

        private void SavePlayers()
        {
            try
            {
                // The header is written back every time, and LoadPlayers ignores it because its
                // kind is neither "entrou" nor "morreu".
                var lines = new List<string> { "# Arauto: jogadores que já entraram / já morreram (para as mensagens de primeira vez). Uma linha por jogador." };
                // Names are sorted so the file is stable between saves; all joins come before all
                // deaths.
                lines.AddRange(_joinedBefore.OrderBy(n => n).Select(n => "entrou: " + n));
                lines.AddRange(_diedBefore.OrderBy(n => n).Select(n => "morreu: " + n));
                File.WriteAllLines(PlayersFile, lines);
            }
            catch (Exception e) { Logger.LogWarning("lista de jogadores: " + e.Message); }
        }

        /// <summary>Lê a saída do Valheim para saber quando o servidor terminou de subir (e do Voxheim, se couber).</summary>
        private sealed class ReadyListener : ILogListener
        {
            private readonly Plugin _p;
            public ReadyListener(Plugin p) { _p = p; }
            public void LogEvent(object sender, LogEventArgs e)
            {
                try
                {
                    // Once the server is ready, or on a client, every log line is ignored.
                    if (_p._ready || !_p._isDedicated) return;
                    // The log payload may be any object; null payloads are skipped.
                    string msg = e.Data?.ToString();
                    if (msg == null) return;
                    if (msg.Contains("Opened Steam server"))
                    {
                        _p._openedSteam = true;
                        _p._openedAt = Time.realtimeSinceStartup;
                        // Without that plugin, the Steam line alone means ready. With it, only the
                        // timeout clock starts here.
                        if (!Chainloader.PluginInfos.ContainsKey("com.bogey.voxheim"))
                            _p.MarkReady("Opened Steam server");
                    }
                    else if (msg.Contains("terrain authority") && (msg.Contains("is ready") || msg.Contains("remains blocked")))
                    {
                        // Both "is ready" and "remains blocked" end the wait, so a blocked terrain
                        // authority still leads to the "Iniciado" announcement.
                        _p.MarkReady("Voxheim: " + (msg.Contains("is ready") ? "terrain authority is ready" : "terrain authority blocked"));
                    }
                }
                catch { }
            }
            /// <summary>
            /// Holds no resources, so there is nothing to release.
            /// </summary>
            public void Dispose() { }
        }
    }
}
