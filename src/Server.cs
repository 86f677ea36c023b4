/*
 * Every hook here returns early unless the process is the server. Harmony patches on ZNet,
 * ZRoutedRpc and RandEventSystem turn network and world events into calls on Plugin.Instance.
 * LastCharacter and DeathReported are keyed by peer uid and shared by the character-ID, disconnect
 * and death paths: the first non-empty character means a join, and a later different one means a
 * death unless a report arrived within 600 s. PollDay and PollEvent do nothing by themselves and
 * must be called repeatedly from outside. _stopping is set by the Shutdown prefix, then
 * silences save notices and lets the OnDestroy postfix send the stopped notice and clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Arauto
{
    /// <summary>
    /// Hooks feitos apenas no servidor (ou no cliente que hospeda o mundo).
    /// </summary>
    internal static class Server
    {
        /// <summary>
        /// While true, SaveWorldPatch stays silent; OnDestroyPatch sends the stopped notice and clears it.
        /// </summary>
        private static bool _stopping;
        /// <summary>
        /// Event announced by the SetRandomEvent postfix; PollEvent only watches an event that is
        /// still this same object.
        /// </summary>
        private static RandomEvent _event;
        /// <summary>
        /// Last pause state sent, so PollEvent notifies only when the state changes.
        /// </summary>
        private static bool _eventPaused;
        /// <summary>
        /// Peer uid to the last character announced; a key being present means the join was already
        /// announced, and DisconnectPatch uses it to decide on a leave notice.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> LastCharacter = new Dictionary<long, ZDOID>();

        /// <summary>Quando se soube da morte do jogador, por peer (para não avisar duas vezes).</summary>
        private static readonly Dictionary<long, float> DeathReported = new Dictionary<long, float>();

        /// <summary>
        /// False until ZNet exists, which keeps every hook inert during startup.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Já se soube da morte desse jogador recentemente?</summary>
        internal static bool WasReported(long peer, float seconds)
            => DeathReported.TryGetValue(peer, out float at) && Time.time - at < seconds;

        /// <summary>
        /// Overwrites any earlier time; ServerDeaths.Tick pairs it with WasReported so only one of
        /// the client and server paths announces a death.
        /// </summary>
        internal static void MarkReported(long peer) => DeathReported[peer] = Time.time;

        internal static void OnDeathRpc(long sender, string cause, string enemy, string playerName)
        {
            try
            {
                if (!IsServer) return;
                // The name the server holds for the peer wins over the one the client sent;
                // GetPeer may give null, hence the ?.
                string name = ZNet.instance.GetPeer(sender)?.m_playerName;
                if (string.IsNullOrEmpty(name)) name = playerName;
                // With neither name available the report is dropped without a timestamp.
                if (string.IsNullOrEmpty(name)) return;

                // CharacterIdPatch reads this time to skip its generic death notice, and
                // ServerDeaths.Tick reads it to drop its own guess.
                DeathReported[sender] = Time.time;
                // O cliente já avisou: o palpite do servidor fica descartado.
                ServerDeaths.ClientReported(sender);
                // Null cause or enemy reach Plugin as empty strings.
                Plugin.Instance.PlayerDied(name, cause ?? "", enemy ?? "");
            }
            catch (Exception e) { Plugin.Log.LogWarning("aviso de morte: " + e.Message); }
        }

        // -------------------------------------------------- chat interceptado

        private static readonly int ChatHash = StringExtensionMethods.GetStableHashCode("ChatMessage");
        /// <summary>
        /// Key "sender|type|text" to the time last seen; Chat is called from both the RouteRPC and
        /// HandleRoutedRPC prefixes, so this filters the second sighting.
        /// </summary>
        private static readonly Dictionary<string, float> RecentChat = new Dictionary<string, float>();

        /// <summary>Intercepta o chat sem mexer nele: só lê gritos e marcações no mapa.</summary>
        private static void Chat(ZRoutedRpc.RoutedRPCData data)
        {
            // The hash check rejects other RPCs before any parsing is done.
            if (data == null || data.m_methodHash != ChatHash || !IsServer) return;

            try
            {
                // Fields must be read in the order the message was written: position, type, name,
                // user id, text; a mismatch throws and is only logged at debug level.
                ZPackage pkg = new ZPackage(data.m_parameters.GetArray());
                Vector3 pos = pkg.ReadVector3();
                var type = (Talker.Type)pkg.ReadInt();
                string name = pkg.ReadString();
                pkg.ReadString(); // id do usuário
                string text = pkg.ReadString();

                // Only shouts and map pings are announced; every other chat type returns here.
                if (type != Talker.Type.Shout && type != Talker.Type.Ping) return;

                // O mesmo pacote pode passar por mais de um ponto: conta uma vez só.
                string key = data.m_senderPeerID + "|" + (int)type + "|" + text;
                float now = Time.time;
                // Example: the same peer shouting the same text at t=10.0 and t=11.5 gives one
                // notice; a repeat at t=14 counts again.
                if (RecentChat.TryGetValue(key, out float at) && now - at < 3f) return;
                RecentChat[key] = now;

                // Limpeza de vez em quando, sem varrer a cada pacote.
                if (RecentChat.Count > 200)
                    foreach (var k in RecentChat.Where(kv => now - kv.Value > 10f).Select(kv => kv.Key).ToList())
                        RecentChat.Remove(k);

                // Falls back to the name inside the packet when the sender is not a known peer.
                string who = ZNet.instance.GetPeer(data.m_senderPeerID)?.m_playerName ?? name;
                // Shouts carry their text; pings carry only the map position.
                if (type == Talker.Type.Shout) Plugin.Instance.PlayerShout(who, text);
                else Plugin.Instance.PlayerPing(who, pos);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("chat: " + e.Message);
            }
        }

        // -------------------------------------------------- evento pausado

        private static readonly MethodInfo AnyPlayerInArea =
            AccessTools.Method(typeof(RandEventSystem), "IsAnyPlayerInEventArea");

        /// <summary>
        /// -1 means no day seen yet, so the first poll only records the day.
        /// </summary>
        private static int _day = -1;

        /// <summary>Confere o dia do mundo: o jogo não avisa quando vira, então olha-se de vez em quando.</summary>
        internal static void PollDay()
        {
            if (!IsServer || EnvMan.instance == null) return;
            int day = EnvMan.instance.GetDay();
            // Only an increase announces, and only the day reached: a jump from 5 to 8 gives one
            // notice for 8, and a lower day just resyncs silently.
            if (_day >= 0 && day > _day) Plugin.Instance.NewDay(day);
            _day = day;
        }

        /// <summary>O jogo congela o timer quando ninguém está perto do evento.</summary>
        internal static void PollEvent()
        {
            try
            {
                // AnyPlayerInArea is null if the lookup by name failed; pause detection is then
                // off.
                if (!IsServer || RandEventSystem.instance == null || AnyPlayerInArea == null) return;
                RandomEvent ev = RandEventSystem.instance.GetCurrentRandomEvent();
                // Ignores an event that was never announced or was replaced.
                if (ev == null || ev != _event) return;

                // Called by reflection because the method was found by name through AccessTools.
                bool near = (bool)AnyPlayerInArea.Invoke(RandEventSystem.instance, new object[] { ev });
                // No change when a player is near and the event is not paused, or nobody is near
                // and it is already paused.
                if (near == !_eventPaused) return;
                _eventPaused = !near;

                if (_eventPaused) Plugin.Instance.EventPaused(ev);
                else Plugin.Instance.EventResumed(ev);
            }
            catch (Exception e) { Plugin.Log.LogDebug("evento (pausa): " + e.Message); }
        }

        // -------------------------------------------------- mortes

        [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
        private static class CharacterIdPatch
        {
            // É por esta chamada que o servidor fica sabendo
            // qual personagem cada cliente controla.
            private static void Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID)
            {
                try
                {
                    if (!IsServer) return;
                    // The peer is matched by its connection object, because the RPC carries no
                    // peer id.
                    var peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                    if (peer == null) return;

                    // An empty ID neither joins nor kills, and leaves LastCharacter untouched.
                    if (characterID.IsNone()) return;

                    // First non-empty character for this uid: record it and announce the join.
                    if (!LastCharacter.TryGetValue(peer.m_uid, out ZDOID previous))
                    {
                        LastCharacter[peer.m_uid] = characterID;
                        Plugin.Instance.PlayerJoined(peer.m_playerName);
                        return;
                    }

                    // Repeats of the same character ID change nothing.
                    if (previous == characterID) return;

                    LastCharacter[peer.m_uid] = characterID;

                    // Se a morte já foi avisada antes de o personagem ser trocado, não avisa de novo.
                    bool reported = DeathReported.TryGetValue(peer.m_uid, out float at)
                        && Time.time - at < 600f;
                    // Clearing the time means the next character change is judged on its own.
                    DeathReported.Remove(peer.m_uid);

                    // Example: a report at t=100 and the new character at t=130 (30 < 600) skip
                    // this notice; with no report, the death is announced with empty cause and
                    // enemy.
                    if (!reported)
                        Plugin.Instance.PlayerDied(peer.m_playerName, "", "");
                }
                catch (Exception e) { Plugin.Log.LogWarning("entrada/morte: " + e.Message); }
            }
        }

        // -------------------------------------------------- saída: Disconnect

        // Acontece na hora, enquanto o peer ainda está na lista.
        [HarmonyPatch(typeof(ZNet), "Disconnect")]
        private static class DisconnectPatch
        {
            /// <summary>
            /// Runs before Disconnect, so peer.m_playerName is still readable.
            /// </summary>
            private static void Prefix(ZNetPeer peer)
            {
                try
                {
                    if (!IsServer || peer == null) return;
                    // Remove returns true only for peers whose join was announced, so a peer that
                    // never sent a character leaves without a notice.
                    if (LastCharacter.Remove(peer.m_uid))
                        Plugin.Instance.PlayerLeft(peer.m_playerName);
                    // Dropped so a peer reconnecting with the same uid does not inherit an old
                    // death time.
                    DeathReported.Remove(peer.m_uid);
                }
                catch (Exception e) { Plugin.Log.LogWarning("saída: " + e.Message); }
            }
        }

        // -------------------------------------------------- salvamento

        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        private static class SaveWorldPatch
        {
            private static void Postfix()
            {
                // Saves made after shutdown has begun are not announced.
                if (IsServer && !_stopping) Plugin.Instance.WorldSaved();
            }
        }

        // -------------------------------------------------- saída

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            private static void Prefix()
            {
                // A second Shutdown call finds _stopping already set and announces nothing.
                if (!IsServer || _stopping) return;
                _stopping = true;
                Plugin.Instance.ServerStopping();
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class OnDestroyPatch
        {
            /// <summary>
            /// Without a prior Shutdown prefix on the server, _stopping stays false and no stopped
            /// notice is sent.
            /// </summary>
            private static void Postfix(ZNet __instance)
            {
                // No dedicado o objeto some dentro do Exit(), com Application.Quit
                // na sequência: o Update da fila nunca mais roda, e o ponto da
                // parada sumia. O OnDestroy corre antes, já na thread principal.
                if (!_stopping) return;
                _stopping = false;
                Plugin.Instance.ServerStopped();
            }
        }

        // -------------------------------------------------- roteamento

        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        private static class RoutePatch
        {
            /// <summary>
            /// Both callees filter by method hash, so each RPC reaches only the one it matches.
            /// </summary>
            private static void Prefix(ZRoutedRpc.RoutedRPCData rpcData)
            {
                Chat(rpcData);
                ServerDeaths.OnRoute(rpcData);
            }
        }

        // -------------------------------------------------- recebimento

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        private static class HandlePatch
        {
            /// <summary>
            /// The same chat can arrive here after RoutePatch; RecentChat removes the repeat.
            /// </summary>
            private static void Prefix(ZRoutedRpc.RoutedRPCData data) => Chat(data);
        }

        // -------------------------------------------------- evento aleatório

        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        private static class SetRandomEventPatch
        {
            // Ainda com o evento antigo: avisa o fim antes de o novo ser gravado.
            private static void Prefix(RandEventSystem __instance)
            {
                try
                {
                    if (!IsServer) return;
                    RandomEvent ending = __instance.GetCurrentRandomEvent();
                    // The current event is still the old one here, so its end is announced before
                    // it is replaced.
                    if (ending != null) Plugin.Instance.EventStopped(ending);
                    // Cleared so PollEvent ignores everything until the postfix records the new
                    // event.
                    _event = null;
                }
                catch (Exception e) { Plugin.Log.LogWarning("evento (fim): " + e.Message); }
            }

            private static void Postfix(RandEventSystem __instance, RandomEvent ev)
            {
                try
                {
                    // A null ev means the event was only cleared, so nothing starts.
                    if (!IsServer || ev == null) return;

                    // O evento pode não ter ficado gravado; aí não há o que anunciar.
                    _event = __instance.GetCurrentRandomEvent();
                    // A new event always begins as not paused, whatever state the previous one
                    // had.
                    _eventPaused = false;
                    // A new event is announced only when it is still current after SetRandomEvent.
                    if (_event != null) Plugin.Instance.EventStarted(_event);
                }
                catch (Exception e) { Plugin.Log.LogWarning("evento (início): " + e.Message); }
            }
        }
    }
}
