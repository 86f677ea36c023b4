/*
 * Posts server life events to a Discord webhook from a BepInEx plugin, and only sends when the
 * process was started with -batchmode or -nographics. Awake binds every message type as an on/off
 * switch plus a text, migrates legacy default texts, and saves the config once if needed. It then
 * builds the Webhook, loads the first-time player list, applies the Harmony patches and adds a log
 * listener. Each internal handler fetches its text through Text, fills the %TOKEN% placeholders,
 * prefixes the line through Stamp and passes it to the Webhook. Update re-reads the config and
 * polls at most every 2 s, and readiness, decided once from log lines or a timeout, gates the
 * "Iniciado" announcement and event/day polling.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Arauto
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance and the players file, so changing it leaves the
        /// saved first-time list behind under the old file name.
        /// </summary>
        public const string Guid = "LANMEREL.Arauto";
        public const string Name = "Arauto";
        public const string Version = "1.2.0";

        /// <summary>
        /// Assigned in Awake, so it is null until the plugin has woken.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// Built in Awake after all entries are bound; its URL delegate yields an empty URL on
        /// non-dedicated processes.
        /// </summary>
        private Webhook _webhook;

        // Mensagens: um ConfigEntry<bool> "Ligar" e um ConfigEntry<string> (o texto) por tipo
        private void Msg(string section, string key, string def, string desc, string descEn)
        {
            // Every switch lives in the single "Ligar" section keyed only by key, so keys must be
            // unique across sections; binding the same key twice would overwrite both dictionary
            // entries.
            _on[key] = Config.Bind("Ligar", key, true, "Enviar a mensagem \"" + key + "\".\nSend the \"" + key + "\" message.");
            var e = _msg[key] = Config.Bind(section, key, def, desc + "\n" + descEn);
            // A stored text equal to the old default is replaced by the new default, and _migrated
            // makes Awake write the file once; e.g. "## Servidor iniciado ✅" becomes "Servidor
            // iniciado ✅", while a customized text stays as it is.
            string old; if (OldDefaults.TryGetValue(key, out old) && e.Value == old) { e.Value = def; _migrated = true; }   // migração: o legado é consertado
        }
        private string Text(string key)
        {
            // Returns null both for a switched-off type and for a key never registered through
            // Msg; _msg is only indexed after _on had the key, and Msg always fills both together.
            ConfigEntry<bool> on; return _on.TryGetValue(key, out on) && on.Value ? _msg[key].Value : null;   // null = desligada
        }
        private void Announce(string key, params (string token, string value)[] vars)
        {
            var t = Text(key);
            if (t == null) return;                                        // tipo desligado: não envia
            // Plain replacement in argument order, with null values becoming empty; for Morte,
            // %DEATH_TEXT% is filled before %PLAYER_NAME%, so a %PLAYER_NAME% inside the death
            // phrase also gets the name.
            foreach (var v in vars) t = t.Replace(v.token, v.value ?? "");
            _webhook.Send(Stamp(t));
        }
        private readonly Dictionary<string, ConfigEntry<bool>> _on = new Dictionary<string, ConfigEntry<bool>>();
        private readonly Dictionary<string, ConfigEntry<string>> _msg = new Dictionary<string, ConfigEntry<string>>();

        // Webhook
        private ConfigEntry<string> _url, _username, _time;
        private ConfigEntry<bool> _pingPos, _eventPos;
        private ConfigEntry<int> _readyTimeout;
        /// <summary>
        /// Matches leading whitespace and at most one markdown prefix (#, ##, ###, -# or &gt;, each
        /// followed by whitespace); the optional group means it always matches, possibly with
        /// length 0.
        /// </summary>
        private static readonly Regex MarkdownStart = new Regex(@"^\s*(#{1,3}\s+|-#\s+|>\s+)?");

        // Cada linha de todas as mensagens sai em letra pequena e começa com o horário dinâmico do Discord.
        // "Marcadores de data" em https://discord.com/developers/docs/reference#message-formatting.
        private string Stamp(string t)
        {
            // Drops that prefix so the line carries only the -# added below; e.g. "## Oi" becomes
            // "Oi".
            t = t.Substring(MarkdownStart.Match(t).Length);
            var f = (_time.Value ?? "").Trim();
            if (f.Length == 0) return "-# " + t;
            // Empty disables the timestamp; anything that is not exactly one of t, T, d, D, f, F,
            // R falls back to t, so "tt" or "x" both give the short time.
            if (f.Length != 1 || "tTdDfFR".IndexOf(f[0]) < 0) f = "t";
            var u = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // E.g. at unix second 1000 with format t, "Jogo salvo" becomes "-# <t:1000:t> | Jogo
            // salvo".
            return string.Format("-# <t:{0}:{1}> | ", u, f) + t;
        }

        /// <summary>
        /// Second small-text line with x and z rounded to whole units (height y is left out),
        /// formatted with the invariant culture so the separator is never a comma; (12.6, 3, -40.2)
        /// gives "📍 13, -40".
        /// </summary>
        private static string Pos(Vector3 p) { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "\n-# 📍 {0:0}, {1:0}", p.x, p.z); }
        // First ones
        private readonly HashSet<string> _joinedBefore = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ordinal comparison, so "Ana" and "ana" count as different players for the first-time
        /// messages.
        /// </summary>
        private readonly HashSet<string> _diedBefore = new HashSet<string>(StringComparer.Ordinal);
        private string PlayersFile { get { return Path.Combine(Paths.ConfigPath, Guid + ".jogadores.txt"); } }

        // Estado de prontidão do servidor
        private bool _isDedicated;
        /// <summary>
        /// Set once by MarkReady and never cleared.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set by ReadyListener when the "Opened Steam server" line appears; _openedAt is the start
        /// point of the readiness timeout.
        /// </summary>
        private bool _openedSteam;
        private float _openedAt;
        /// <summary>
        /// Next realtime second at which Update does its polling work.
        /// </summary>
        private float _nextPoll;
        /// <summary>
        /// Remembers which ZRoutedRpc instance received the registration, so a recreated instance
        /// is registered again and the same one is not registered twice.
        /// </summary>
        private ZRoutedRpc _rpcRegistered;

        void Awake()
        {
            Log = Logger;
            Instance = this;
            _isDedicated = Environment.GetCommandLineArgs().Any(a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase) || a.Equals("-nographics", StringComparison.OrdinalIgnoreCase));
            // With saving off, each Bind and each migrated Value assignment below would not write
            // the file, so it is written at most once, at the check below.
            Config.SaveOnConfigSet = false;   // sem gravações automáticas; mudanças do webhook valem na hora, outras precisam reiniciar

            _url = Config.Bind("Webhook", "URL", "", "URL do webhook do canal do Discord (Configurações do canal > Integrações > Webhooks). Vazio = nada é enviado. Só o servidor usa. Mudanças valem sem reiniciar.\nDiscord channel webhook URL (Channel settings > Integrations > Webhooks). Empty = nothing is sent. Only the server uses it. Changes apply without a restart.");
            _username = Config.Bind("Webhook", "Nome", "", "Nome exibido nas mensagens. Vazio = o nome do próprio webhook.\nName shown on the messages. Empty = the webhook's own name.");
            _time = Config.Bind("Webhook", "Hora", "t", "Todas as mensagens vão sendo acrescentadas, uma por linha, na última mensagem do Arauto; uma nova só sai quando passa do limite do Discord (2000 caracteres). Cada linha sai em letra pequena (-#) e começa com o horário (dinâmico do Discord, no fuso de quem lê) neste formato: t = 16:20, T = 16:20:30, f = data e hora, d = data, R = \"há 2 minutos\". Vazio = sem horário.\nAll messages are appended, one per line, to Arauto's last message; a new one is only sent past Discord's limit (2000 characters). Each line is in small text (-#) and starts with the time (Discord dynamic timestamp, in the reader's time zone) in this format: t = 16:20, T = 16:20:30, f = date and time, d = date, R = \"2 minutes ago\". Empty = no time.");

            // Mensagens canônicas: o valor default é o legado corrigido; o bloco abaixo migra saves que ainda tinham o legado
            Msg("Servidor", "Iniciando", "Servidor iniciando... ⏳", "Processo do servidor começou.", "Server process started.");
            Msg("Servidor", "Iniciado", "Servidor iniciado ✅", "Mundo pronto para jogar (com o Voxheim: quando ele termina de carregar).", "World ready to play (with Voxheim: when it finishes loading).");
            Msg("Servidor", "Parando", "Servidor está parando... 🤚", "Desligamento começou.", "Shutdown started.");
            Msg("Servidor", "Parado", "Servidor está parado 🔴", "Desligamento terminou (mundo já salvo).", "Shutdown finished (world already saved).");
            Msg("Servidor", "Salvamento", "💾 Jogo salvo", "Mundo salvo. Se nada aconteceu desde o salvamento anterior, a linha dele é substituída por esta (com o horário novo) em vez de acrescentar outra.", "World saved. If nothing happened since the previous save, its line is replaced by this one (with the new time) instead of adding another.");
            Msg("Servidor", "NovoDia", "🌅 %DAY_NUMBER%", "Começo de um novo dia no jogo. %DAY_NUMBER% = número do dia.", "Start of a new in-game day. %DAY_NUMBER% = day number.");
            Msg("Jogadores", "Entrada", "👋 %PLAYER_NAME% CHEGOU!", "Jogador entrou no mundo.", "Player joined the world.");
            Msg("Jogadores", "Saida", "💤 %PLAYER_NAME% PARTIU!", "Jogador saiu.", "Player left.");
            Msg("Jogadores", "Morte", "💀 %DEATH_TEXT%", "Jogador morreu. %DEATH_TEXT% = frase da causa (seção Mortes).", "Player died. %DEATH_TEXT% = phrase for the cause (section Mortes).");
            Msg("Jogadores", "Grito", "📢 %PLAYER_NAME%: **%SHOUT%**.", "Jogador gritou no chat.", "Player shouted in the chat.");
            Msg("Jogadores", "Ping", "📌 %PLAYER_NAME% marcou um local no mapa.", "Jogador marcou um ponto no mapa.", "Player pinged a spot on the map.");
            Msg("Primeiras vezes", "PrimeiraEntrada", "Boas vindas a %PLAYER_NAME%, entrando no servidor pela primeira vez!!", "Enviada logo depois da entrada, só na primeira vez de cada jogador.", "Sent right after the join, only the first time for each player.");
            Msg("Primeiras vezes", "PrimeiraMorte", "%PLAYER_NAME% morreu pela primeira vez.", "Enviada logo depois da morte, só na primeira vez de cada jogador.", "Sent right after the death, only the first time for each player.");
            Msg("Eventos", "EventoInicio", "**Evento**: %EVENT_MSG%", "Um ataque/evento começou. %EVENT_MSG% = mensagem de início do jogo.", "A raid/event started. %EVENT_MSG% = the game's start message.");
            Msg("Eventos", "EventoFim", "**Evento**: %EVENT_MSG%", "O evento terminou. %EVENT_MSG% = mensagem de fim do jogo.", "The event ended. %EVENT_MSG% = the game's end message.");
            Msg("Eventos", "EventoPausa", "**Evento**: %EVENT_END_MSG% — for now! (Currently paused due to no players in the event area.)", "Ninguém na área do evento.", "No one is in the event area.");
            Msg("Eventos", "EventoRetomada", "**Evento**: %EVENT_START_MSG%", "Alguém voltou à área do evento.", "Someone came back to the event area.");

            _pingPos = Config.Bind("Jogadores", "PingComPosicao", true, "Acrescenta a posição ao ping.\nAdds the position to the ping.");
            _eventPos = Config.Bind("Eventos", "EventoComPosicao", true, "Acrescenta a posição aos eventos.\nAdds the position to events.");
            _readyTimeout = Config.Bind("Servidor", "EsperaMaximaVoxheimMinutos", 20, "Com o Voxheim instalado, espera até ele ficar pronto para anunciar \"Iniciado\"; passado este tempo depois do \"Opened Steam server\", anuncia mesmo assim.\nWith Voxheim installed, waits for it to be ready before announcing \"Iniciado\"; this long after \"Opened Steam server\", announces anyway.");
            // Bound before the missing-keys check so their entries are compared against the file
            // too.
            Deaths.Bind(Config);
            Names.Bind(Config);
            // Writes only if the file is missing, unreadable, lacks a bound key, or had a legacy
            // text migrated; otherwise the file on disk is not rewritten here.
            if (ConfigMissingKeys() || _migrated) Config.Save();   // migração: entradas novas (com comentário) e valores legados gravados de volta, estrutura intacta
            // Re-enabled so later value changes persist.
            Config.SaveOnConfigSet = true;

            // The URL and name are read through delegates at each use, so a reloaded config
            // applies without rebuilding the Webhook.
            _webhook = new Webhook(Logger, () => _isDedicated ? _url.Value : "", () => _username.Value);
            // Baseline taken after the possible save above, so that write is not taken for a
            // manual edit.
            _cfgStamp = ConfigStamp();
            // Loaded before the patches go in, so the first join or death already sees who was
            // recorded before.
            LoadPlayers();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            BepInEx.Logging.Logger.Listeners.Add(new ReadyListener(this));
            Logger.LogInfo(Name + " " + Version + " carregado (" + (_isDedicated ? "servidor dedicado" : "cliente") + "; webhook " + (_webhook.Configured ? "configurado" : "vazio") + ").");
            // Sent before readiness; "Iniciado" follows later from MarkReady.
            if (_isDedicated) Announce("Iniciando");   // o processo do servidor começou
        }

        // Valores padrão antigos (com cabeçalhos markdown); quem ainda os tem passa para os novos
        private static readonly Dictionary<string, string> OldDefaults = new Dictionary<string, string>
        {
            {"Iniciando","## Servidor iniciando... ⏳"}, {"Iniciado","## Servidor iniciado ✅"}, {"Parando","## Servidor está parando... 🤚"}, {"Parado","## Servidor está parado 🔴"},
            {"Salvamento","-# 💾 Último salvamento às %SAVE_TIME%"}, {"NovoDia","## 🌅 %DAY_NUMBER%"},
            {"Entrada","### 👋 %PLAYER_NAME% CHEGOU!"}, {"Saida","### 💤 %PLAYER_NAME% PARTIU!"}, {"Morte","### 💀 %DEATH_TEXT%"},
            {"Grito","### 📢 %PLAYER_NAME%: **%SHOUT%**."}, {"Ping","### 📌 %PLAYER_NAME% marcou um local no mapa."},
        };
        private bool _migrated;

        // Arquivo gravado antigo (menos entradas que a versão) → reescreve ao carregar (mantém o comentário por cima)
        private bool ConfigMissingKeys()
        {
            try
            {
                // No file yet counts as missing keys, so Awake's save creates it.
                if (!File.Exists(Config.ConfigFilePath)) return true;
                var present = new HashSet<string>(StringComparer.Ordinal);
                string sec = "";
                foreach (var raw in File.ReadAllLines(Config.ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    // Section headers set the current section, and key lines are recorded as
                    // section + newline + key, the same composite built from Config.Keys;
                    // "[Webhook]" then "URL = x" records "Webhook\nURL", and lines with no '=' or
                    // a leading '=' are skipped.
                    if (line[0] == '[' && line[line.Length-1] == ']') sec = line.Substring(1, line.Length-2).Trim();
                    else { int e = line.IndexOf('='); if (e > 0) present.Add(sec + "\n" + line.Substring(0, e).Trim()); }
                }
                // True as soon as one bound definition has no line in the file.
                return Config.Keys.Any(k => !present.Contains(k.Section + "\n" + k.Key));
            }
            catch { return true; }
        }

        // Config manual: relê a cada 2s sem reiniciar. Uma edição só vale depois de 2 leituras iguais (~4s);
        // se outro mod regravar o arquivo por cima ao reler, a edição é gravada de volta.
        // Troca da URL ou do nome do webhook reinicia as mensagens do webhook.
        private (DateTime, long) _cfgStamp, _cfgPending;
        /// <summary>
        /// _cfgStamp is the last accepted stamp, _cfgPending is a new stamp seen once, and
        /// _cfgChanged says a confirmation is pending.
        /// </summary>
        private bool _cfgChanged;
        private void CheckConfigFile()
        {
            var s = ConfigStamp();
            if (s.Item2 < 0) { _cfgChanged = false; return; }                         // arquivo ainda não existe
            if (s == _cfgStamp) { _cfgChanged = false; return; }
            // Traced over 2 s polls: stamp B differs from accepted A, so B becomes pending; the
            // next poll sees B again and reloads. If it sees C instead, C becomes pending and the
            // wait restarts, so a file still being written is not reloaded.
            if (!_cfgChanged || s != _cfgPending) { _cfgChanged = true; _cfgPending = s; return; }  // visto pela 1ª vez
            _cfgChanged = false;
            // The old URL and name are captured before Reload so the change can be detected
            // afterwards.
            var url = _url.Value?.Trim() ?? "";
            var user = _username.Value ?? "";
            try
            {
                var text = File.ReadAllBytes(Config.ConfigFilePath);
                Config.Reload();
                // If the file bytes changed during Reload, the bytes read before it are written
                // back and reloaded, so the manual edit wins.
                if (!File.ReadAllBytes(Config.ConfigFilePath).SequenceEqual(text))
                {
                    Logger.LogWarning("config: outro mod regravou o arquivo por cima da edição; edição restaurada.");
                    File.WriteAllBytes(Config.ConfigFilePath, text);
                    Config.Reload();
                }
            }
            catch (Exception ex) { Logger.LogWarning("config: não deu para reler (" + ex.Message + "); valores anteriores mantidos."); return; }
            // Re-stamped after a possible write-back, so that write is not seen as a fresh edit.
            _cfgStamp = ConfigStamp();
            var now = _url.Value?.Trim() ?? "";
            string what = now == url ? "" : now.Length == 0 ? "; webhook removido" : url.Length == 0 ? "; webhook configurado" : "; webhook trocado";
            // A change of the name alone also resets, even though the URL is the same.
            if (now != url || (_username.Value ?? "") != user) _webhook.ResetMessages();   // outro webhook, outra mensagem
            Logger.LogInfo("config relida" + what + ".");
        }

        // Data da última gravação e tamanho do arquivo; tamanho -1 = arquivo não existe
        private (DateTime, long) ConfigStamp()
        {
            // Tuples compare by value, so an edit is noticed when either the write time or the
            // size changes.
            try { var fi = new FileInfo(Config.ConfigFilePath); return fi.Exists ? (fi.LastWriteTimeUtc, fi.Length) : (DateTime.MinValue, -1L); } catch { return (DateTime.MinValue, -1L); }
        }

        // Jogadores
        internal void PlayerJoined(string name)
        {
            Announce("Entrada", ("%PLAYER_NAME%", name));
            // HashSet.Add is true only the first time a name is added, so the welcome is sent and
            // the file rewritten once per name.
            if (_joinedBefore.Add(name)) { Announce("PrimeiraEntrada", ("%PLAYER_NAME%", name)); SavePlayers(); }
        }
        internal void PlayerLeft(string name) { Announce("Saida", ("%PLAYER_NAME%", name)); }
        internal void PlayerDied(string name, string cause, string enemy)
        {
            // The first-death line always follows the regular death line, and either can be
            // switched off independently.
            Announce("Morte", ("%DEATH_TEXT%", Deaths.Text(cause, name, enemy)), ("%PLAYER_NAME%", name));
            if (_diedBefore.Add(name)) { Announce("PrimeiraMorte", ("%PLAYER_NAME%", name)); SavePlayers(); }
        }
        internal void PlayerShout(string name, string text) { Announce("Grito", ("%PLAYER_NAME%", name), ("%SHOUT%", text)); }
        internal void PlayerPing(string name, Vector3 pos)
        {
            var t = Text("Ping");
            if (t == null) return;                                                        // tipo desligado
            // Does not use Announce because the position is appended after Stamp, keeping its own
            // -# line intact.
            _webhook.Send(Stamp(t.Replace("%PLAYER_NAME%", name)) + (_pingPos.Value ? Pos(pos) : ""));
        }

        // Mensagens de evento (ataques): início, fim, pausa e retomada
        private void Event(string key, RandomEvent ev)
        {
            var t = Text(key);
            // ev == null ends here without sending anything.
            if (t == null || ev == null) return;                                          // tipo desligado / evento sem dado
            var s = Localize(ev.m_startMessage);                                          // mensagens do evento são tokens de tradução
            var e = Localize(ev.m_endMessage);
            // Only EventoFim uses the end message for %EVENT_MSG%; start, pause and resume use the
            // start message, and a blank result falls back to the event's m_name.
            var m = key == "EventoFim" ? e : s;
            if (string.IsNullOrWhiteSpace(m)) m = ev.m_name;
            t = t.Replace("%EVENT_MSG%", m).Replace("%EVENT_START_MSG%", s).Replace("%EVENT_END_MSG%", e);
            // Position comes from m_pos and is appended after Stamp, as for pings.
            _webhook.Send(Stamp(t) + (_eventPos.Value ? Pos(ev.m_pos) : ""));
        }
        internal void EventStarted(RandomEvent ev) { Event("EventoInicio", ev); }
        internal void EventStopped(RandomEvent ev) { Event("EventoFim", ev); }
        internal void EventPaused(RandomEvent ev) { Event("EventoPausa", ev); }
        internal void EventResumed(RandomEvent ev) { Event("EventoRetomada", ev); }

        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            // Returns the raw token when there is no Localization instance or Localize throws.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; } catch { return token; }
        }

        // Prontidão: anuncia "Iniciado" uma única vez, só no servidor dedicado. Sinais: "Opened Steam server" no log
        // (sem o Voxheim), a mensagem de "terrain authority" do Voxheim, ou o tempo máximo de espera.
        private void MarkReady(string why)
        {
            // The guard makes every later signal, from the log or the timeout, a no-op.
            if (_ready || !_isDedicated) return;
            _ready = true;
            Logger.LogInfo("servidor pronto (" + why + "); anunciando.");
            Announce("Iniciado");
            // Runs Teste only when the environment variable ARAUTO_TESTE equals exactly "1".
            if (Environment.GetEnvironmentVariable("ARAUTO_TESTE") == "1") Teste.Run(this);   // teste do webhook
        }
        // Salvamento do mundo; %SAVE_TIME% = horário dinâmico do Discord
        internal void WorldSaved()
        {
            var t = Text("Salvamento");
            if (t == null) return;                                                        // tipo desligado
            var u = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // %SAVE_TIME% always uses the short-time format t, independent of the Hora setting,
            // and the line goes through SendSave instead of Send.
            _webhook.SendSave(Stamp(t.Replace("%SAVE_TIME%", string.Format("<t:{0}:t>", u))));
        }
        internal void NewDay(int day)
        {
            // Invariant culture keeps the day number free of culture-specific formatting.
            Announce("NovoDia", ("%DAY_NUMBER%", day.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Desligamento: na saída, a mensagem é enviada na hora, com teto de 5 s
        internal void ServerStopping() { var t = Text("Parando"); if (t != null) _webhook.SendNow(Stamp(t), 5000); }
        /// <summary>
        /// Both shutdown messages use SendNow with a 5000 ms cap instead of Announce's Send.
        /// </summary>
        internal void ServerStopped()  { var t = Text("Parado");  if (t != null) _webhook.SendNow(Stamp(t), 5000); }


        /// <summary>
        /// ServerDeaths.Tick runs every frame on the dedicated server; the rest runs at most every
        /// 2 s.
        /// </summary>
        void Update()
        {
            // Servidor: mortes
            if (_isDedicated) ServerDeaths.Tick();

            // A cada 2s: config, registro do RPC de morte (ZRoutedRpc.instance pode ser recriada), espera máxima, eventos e dia
            if (Time.realtimeSinceStartup < _nextPoll) return;
            // Scheduled from realtime, so it does not depend on game time scale.
            _nextPoll = Time.realtimeSinceStartup + 2f;
            CheckConfigFile();
            try
            {
                // Registers only on a server whose ZNet and ZRoutedRpc exist, and again whenever
                // ZRoutedRpc.instance is a different object from the one recorded.
                if (ZRoutedRpc.instance != null && _rpcRegistered != ZRoutedRpc.instance && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    ZRoutedRpc.instance.Register<string, string, string>(Deaths.Rpc, Server.OnDeathRpc);
                    _rpcRegistered = ZRoutedRpc.instance;
                }
                // With the default 20 the limit is 1200 s after the log line; 0 or less fires at
                // the first poll after it.
                if (_openedSteam && !_ready && Time.realtimeSinceStartup - _openedAt > _readyTimeout.Value * 60f)
                    MarkReady(_readyTimeout.Value + " min depois do Opened Steam server, sem resposta do Voxheim");
                // Event and day polling start only after readiness, so nothing is announced for
                // them before "Iniciado".
                if (_ready) { Server.PollEvent(); Server.PollDay(); }
            }
            catch (Exception ex) { Logger.LogDebug("update: " + ex.Message); }
        }

        // Lista de quem já entrou / já morreu, para as mensagens de primeira vez
        private void LoadPlayers()
        {
            try
            {
                if (!File.Exists(PlayersFile)) return;
                foreach (var line in File.ReadAllLines(PlayersFile))
                {
                    // Split at the first colon, so a name that itself contains ':' is kept whole;
                    // the header line splits into kind "# Arauto" and is ignored.
                    int c = line.IndexOf(':');
                    if (c <= 0) continue;
                    var kind = line.Substring(0, c).Trim();
                    var who = line.Substring(c + 1).Trim();
                    if (who.Length == 0) continue;
                    // Kinds other than "entrou" and "morreu" are skipped, and duplicate names
                    // collapse in the sets.
                    if (kind == "entrou") _joinedBefore.Add(who);
                    else if (kind == "morreu") _diedBefore.Add(who);
                }
            }
            catch (Exception ex) { Logger.LogWarning("lista de jogadores: " + ex.Message); }
        }
        private void SavePlayers()
        {
            try
            {
                // The header line starts with '#', and LoadPlayers skips it because its kind
                // matches neither "entrou" nor "morreu".
                var lines = new List<string> { "# Arauto: jogadores que já entraram / já morreram (para as mensagens de primeira vez). Uma linha por jogador." };
                lines.AddRange(_joinedBefore.OrderBy(n => n).Select(n => "entrou: " + n));
                lines.AddRange(_diedBefore.OrderBy(n => n).Select(n => "morreu: " + n));
                // The whole file is rewritten from both sets each time, sorted, so the order is
                // stable.
                File.WriteAllLines(PlayersFile, lines);
            }
            catch (Exception ex) { Logger.LogWarning("lista de jogadores: " + ex.Message); }
        }

        // Logger leve: detecta a abertura do portão no servidor; no Voxheim também a prontidão da posse do chunk de entrada.
        private sealed class ReadyListener : ILogListener
        {
            private readonly Plugin _p;
            public ReadyListener(Plugin p) { _p = p; }
            /// <summary>
            /// Called for every log entry from every source, so it returns early once ready or when
            /// not dedicated.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e)
            {
                try
                {
                    if (_p._ready || !_p._isDedicated) return;
                    var m = e.Data?.ToString(); if (m == null) return;
                    if (m.Contains("Opened Steam server"))
                    {
                        _p._openedSteam = true; _p._openedAt = Time.realtimeSinceStartup;
                        // Without the plugin looked up in Chainloader, this line alone marks
                        // readiness; with it, readiness waits for its "terrain authority" line or
                        // the timeout.
                        if (!Chainloader.PluginInfos.ContainsKey("com.bogey.voxheim")) _p.MarkReady("Opened Steam server");  // sem Voxheim: o mundo fica pronto já na abertura (com Voxheim espera o "is ready")
                    }
                    else if (m.Contains("terrain authority"))   // Voxheim: pronto, ou ainda bloqueado depois do tempo dele
                    {
                        // Both "is ready" and "remains blocked" mark readiness, and only the
                        // reason text differs.
                        if (m.Contains("is ready") || m.Contains("remains blocked")) _p.MarkReady("Voxheim: " + (m.Contains("is ready") ? "terrain authority is ready" : "terrain authority blocked"));
                    }
                }
                catch { }   // cuidado: logs podem estar em outras threads
            }
            public void Dispose() { }
        }
    }
}
