/*
 * Builds the Discord death announcement text and captures each local player's death cause. A
 * Harmony prefix on Character.ApplyDamage records the hit type, time and attacker name of the
 * latest damage to the local player. A prefix on Player.OnDeath then sends cause, attacker and
 * player name through the routed RPC named by Rpc, but only if that damage came within 30 seconds.
 * On the receiving side, Text turns the cause into one random phrase from the config entries
 * created by Bind. Bind must run before Text, because Text always ends by indexing Lines, at least
 * with the "Generico" key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Arauto
{
    /// Frases de morte configuráveis por causa. Uma frase é escolhida aleatoriamente por morte
    internal static class Deaths
    {
        /// <summary>
        /// Name of the routed RPC; the sender here and the handler registered in the plugin must
        /// use this same string.
        /// </summary>
        internal const string Rpc = "LANMEREL_Arauto_Morte";

        /// <summary>(chave do HitType, título da sessão, frases padrão separadas por "|")</summary>
        private static readonly ValueTuple<string, string, string>[] Defaults =
        {
            ("EnemyHit",      "Morto por criatura",          "%PLAYER_NAME% foi morto por %ENEMY%.|%PLAYER_NAME% foi despedaçado por %ENEMY%.|%PLAYER_NAME% virou o jantar de %ENEMY%.|%PLAYER_NAME% perdeu a briga com %ENEMY%.|%PLAYER_NAME% foi abatido por %ENEMY%.|%PLAYER_NAME% subestimou %ENEMY%."),
            ("PlayerHit",     "Morto por outro jogador",     "%PLAYER_NAME% foi assassinado por %ENEMY%.|%PLAYER_NAME% não sobreviveu ao duelo com %ENEMY%.|%PLAYER_NAME% foi traído por %ENEMY%."),
            ("Fall",          "Queda",                       "%PLAYER_NAME% caiu para a morte.|%PLAYER_NAME% esqueceu que não sabe voar.|%PLAYER_NAME% achou que o chão estava mais perto.|%PLAYER_NAME% testou a gravidade. A gravidade venceu."),
            ("Drowning",      "Afogamento",                  "%PLAYER_NAME% se afogou.|%PLAYER_NAME% tentou respirar debaixo d'água.|%PLAYER_NAME% foi dormir com os peixes.|%PLAYER_NAME% esqueceu de voltar à superfície."),
            ("Smoke",         "Fumaça",                      "%PLAYER_NAME% sufocou na fumaça.|%PLAYER_NAME% esqueceu de abrir a chaminé.|%PLAYER_NAME% respirou fumaça demais.|%PLAYER_NAME% defumou a si mesmo."),
            ("Burning",       "Fogo",                        "%PLAYER_NAME% morreu queimado.|%PLAYER_NAME% virou churrasco.|%PLAYER_NAME% chegou perto demais do fogo.|%PLAYER_NAME% ardeu até virar cinzas."),
            ("CinderFire",    "Fogo de cinzas",              "%PLAYER_NAME% morreu queimado nas brasas.|%PLAYER_NAME% foi consumido pelo fogo de Ashlands."),
            ("AshlandsLava",  "Lava",                        "%PLAYER_NAME% tentou nadar na lava.|%PLAYER_NAME% descobriu que lava é quente.|%PLAYER_NAME% derreteu.|%PLAYER_NAME% achou que a lava era só um chão alaranjado."),
            ("AshlandsOcean", "Mar fervente",                "%PLAYER_NAME% foi cozido no mar fervente.|%PLAYER_NAME% tomou um banho quente demais."),
            ("Freezing",      "Frio",                        "%PLAYER_NAME% congelou até a morte.|%PLAYER_NAME% virou picolé.|%PLAYER_NAME% esqueceu o casaco."),
            ("Poisoned",      "Veneno",                      "%PLAYER_NAME% sucumbiu ao veneno.|%PLAYER_NAME% provou algo que não devia."),
            ("Water",         "Água",                        "%PLAYER_NAME% foi levado pelas águas."),
            ("EdgeOfWorld",   "Borda do mundo",              "%PLAYER_NAME% caiu da borda do mundo.|%PLAYER_NAME% foi longe demais."),
            ("Tree",          "Árvore",                      "%PLAYER_NAME% foi esmagado por uma árvore.|%PLAYER_NAME% esqueceu de gritar \"madeira!\"."),
            ("Structural",    "Estrutura",                   "%PLAYER_NAME% foi soterrado pela própria construção.|%PLAYER_NAME% confiou demais na engenharia."),
            ("Stalagtite",    "Estalactite",                 "%PLAYER_NAME% foi empalado por uma estalactite."),
            ("Impact",        "Impacto",                     "%PLAYER_NAME% foi esmagado.|%PLAYER_NAME% levou uma pancada fatal."),
            ("Cart",          "Carroça",                     "%PLAYER_NAME% foi atropelado por uma carroça."),
            ("Boat",          "Barco",                       "%PLAYER_NAME% foi atropelado por um barco."),
            ("Turret",        "Balista",                     "%PLAYER_NAME% foi alvejado por uma balista."),
            ("Catapult",      "Catapulta",                   "%PLAYER_NAME% foi atingido por uma catapulta."),
            ("Incinerator",   "Incinerador",                 "%PLAYER_NAME% foi incinerado."),
            ("DrawBridge",    "Ponte levadiça",              "%PLAYER_NAME% foi esmagado por uma ponte levadiça."),
            ("Self",          "Por conta própria",           "%PLAYER_NAME% morreu pelas próprias mãos.|%PLAYER_NAME% se derrotou sozinho."),
            ("Generico",      "Causa desconhecida",          "%PLAYER_NAME% morreu.|%PLAYER_NAME% encontrou seu fim.|%PLAYER_NAME% partiu para Valhalla."),
        };

        /// <summary>
        /// Maps each hit key to its config entry of '|'-separated phrases; it is filled only by
        /// Bind.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> Lines = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// System.Random is not thread-safe, so Text locks on this instance while drawing.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Creates one entry per default tuple in the "Mortes" section, using the hit key as the
        /// config key and the title plus usage help as the description.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            foreach (ValueTuple<string, string, string> d in Defaults)
            {
                Lines[d.Item1] = cfg.Bind("Mortes", d.Item1, d.Item3,
                    d.Item2 + ". Frases separadas por '|', uma é sorteada a cada morte. %PLAYER_NAME% = jogador, %ENEMY% = quem matou.");
            }
        }

        /// <summary>Monta o texto a partir da causa do último hit, do jogador e de quem matou (pode ser vazio).</summary>
        internal static string Text(string cause, string player, string enemy)
        {
            // Whitespace-only attacker names count as no attacker, both for the cause fallback and
            // for the %ENEMY% replacement below.
            bool hasEnemy = !string.IsNullOrWhiteSpace(enemy);
            // Creature and player hit phrases all mention %ENEMY%, so without a known attacker,
            // "EnemyHit" with enemy "" becomes "Generico".
            if (cause == "EnemyHit" || cause == "PlayerHit")
            {
                if (!hasEnemy) cause = "Generico";     // não sabemos quem matou: usa a frase genérica
            }
            // Covers an empty cause from an expired hit, the enum's "Undefined", and any HitType
            // name with no entry in Defaults.
            if (string.IsNullOrEmpty(cause) || cause == "Undefined" || !Lines.ContainsKey(cause))
            {
                cause = "Generico";                     // causa desconhecida
            }
            // Empty or blank pieces are dropped: "a| |b|" yields ["a","b"].
            string[] opts = Lines[cause].Value.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // Keeps a usable phrase if the configured value is empty or only separators.
            if (opts.Length == 0) opts = new[] { "%PLAYER_NAME% morreu." };

            string pick;
            // Rng.Next(n) returns 0..n-1, so every remaining phrase has an equal chance.
            lock (Rng) pick = opts[Rng.Next(opts.Length)];

            // With no attacker, %ENEMY% becomes "algo". For example, cause "Fall" with player "X"
            // can give "X caiu para a morte.".
            return pick.Replace("%PLAYER_NAME%", player).Replace("%ENEMY%", hasEnemy ? enemy : "algo");
        }

        /// <summary>Último dano recebido pelo jogador local (HitType + quem declarou). Usado no OnDeath.</summary>
        private static HitData.HitType _lastType;
        /// <summary>
        /// Null when the last hit had no attacker or was self-inflicted.
        /// </summary>
        private static string _lastEnemy;
        /// <summary>
        /// Starts far in the past so that, before any damage, the 30-second check in OnDeath is
        /// false: Time.time minus -1000 is at least 1000.
        /// </summary>
        private static float _lastTime = -1000f;

        /// <summary>
        /// Prefix runs before damage is applied, so the hit that kills is recorded before OnDeath
        /// fires.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class ApplyDamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Only damage to this client's own player is tracked; hits on other characters
                    // leave the stored values untouched.
                    if (hit == null || Player.m_localPlayer == null || __instance != Player.m_localPlayer) return;
                    _lastType = hit.m_hitType;
                    _lastTime = Time.time;

                    Character att = hit.GetAttacker();
                    // No attacker, or the player hitting itself, clears the attacker so Text does
                    // not name anyone.
                    if (att == null || att == __instance) { _lastEnemy = null; return; }
                    // Players are named by their player name; creatures by their localized m_name
                    // token.
                    _lastEnemy = (att is Player p) ? p.GetPlayerName() : Localization.instance.Localize(att.m_name);
                }
                catch { }
            }
        }

        /// <summary>Dispara (local) quando um jogador morre; o Arauto traduz no servidor e envia.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class OnDeathPatch
        {
            /// <summary>
            /// Runs on every client for every dying Player, but only the local player's own client
            /// sends the report.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || ZRoutedRpc.instance == null) return;

                    // Damage older than 30 seconds is not treated as the cause. Cause and attacker
                    // are then sent empty, which Text maps to "Generico".
                    bool recent = (Time.time - _lastTime) < 30f;
                    // The enum name, such as "Fall" or "EnemyHit", is what must match the keys in
                    // Defaults.
                    string cause = recent ? _lastType.ToString() : "";
                    string enemy = recent ? (_lastEnemy ?? "") : "";
                    // Arguments go as cause, enemy, player name, and must keep that order to match
                    // the three-string handler registered under Rpc.
                    ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, cause, enemy, __instance.GetPlayerName());
                    // Resets the window so a later death with no new damage is not blamed on this
                    // hit.
                    _lastTime = -1000f;
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("aviso de morte: " + e.Message); }
            }
        }
    }
}
