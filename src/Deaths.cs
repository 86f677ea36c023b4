/*
 * Keeps one configurable list of death phrases per cause and builds announcements from them. On a
 * client running the mod, it also records the last hit on the local player and sends that player's
 * cause of death and killer over a routed RPC when they die. The ApplyDamage prefix writes
 * _lastType, _lastEnemy and _lastTime, and the OnDeath prefix reads them and then resets the time.
 * Text picks a random phrase for a cause and fills in the player and killer. Bind must run before
 * Text, because Text looks up entries in Lines, including the Generico fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Arauto
{
    internal static class Deaths
    {
        /// <summary>
        /// Routed RPC name used by OnDeathPatch to send (cause, enemy, player name); the handler
        /// must be registered under this exact string.
        /// </summary>
        internal const string Rpc = "SAFADOS_Arauto_Morte";

        /// <summary>
        /// Each tuple holds the config key, the Portuguese and English titles used only in the
        /// config description, and the default phrases separated by '|'; Text finds a cause's
        /// phrases only when the cause string equals a key exactly.
        /// </summary>
        private static readonly (string key, string title, string titleEn, string def)[] Defaults = new[]
        {
            ("EnemyHit", "Morto por criatura", "Killed by a creature", "%PLAYER_NAME% foi morto por %ENEMY%.|%PLAYER_NAME% foi despedaçado por %ENEMY%.|%PLAYER_NAME% virou o jantar de %ENEMY%.|%PLAYER_NAME% perdeu a briga com %ENEMY%.|%PLAYER_NAME% foi abatido por %ENEMY%.|%PLAYER_NAME% subestimou %ENEMY%."),
            ("PlayerHit", "Morto por outro jogador", "Killed by another player", "%PLAYER_NAME% foi assassinado por %ENEMY%.|%PLAYER_NAME% não sobreviveu ao duelo com %ENEMY%.|%PLAYER_NAME% foi traído por %ENEMY%."),
            ("Fall", "Queda", "Fall", "%PLAYER_NAME% caiu para a morte.|%PLAYER_NAME% esqueceu que não sabe voar.|%PLAYER_NAME% achou que o chão estava mais perto.|%PLAYER_NAME% testou a gravidade. A gravidade venceu."),
            ("Drowning", "Afogamento", "Drowning", "%PLAYER_NAME% se afogou.|%PLAYER_NAME% tentou respirar debaixo d'água.|%PLAYER_NAME% foi dormir com os peixes.|%PLAYER_NAME% esqueceu de voltar à superfície."),
            ("Smoke", "Fumaça", "Smoke", "%PLAYER_NAME% sufocou na fumaça.|%PLAYER_NAME% esqueceu de abrir a chaminé.|%PLAYER_NAME% respirou fumaça demais.|%PLAYER_NAME% defumou a si mesmo."),
            ("Burning", "Fogo", "Fire", "%PLAYER_NAME% morreu queimado.|%PLAYER_NAME% virou churrasco.|%PLAYER_NAME% chegou perto demais do fogo.|%PLAYER_NAME% ardeu até virar cinzas."),
            ("CinderFire", "Fogo de cinzas", "Cinder fire", "%PLAYER_NAME% morreu queimado nas brasas.|%PLAYER_NAME% foi consumido pelo fogo de Ashlands."),
            ("AshlandsLava", "Lava", "Lava", "%PLAYER_NAME% tentou nadar na lava.|%PLAYER_NAME% descobriu que lava é quente.|%PLAYER_NAME% derreteu.|%PLAYER_NAME% achou que a lava era só um chão alaranjado."),
            ("AshlandsOcean", "Mar fervente", "Boiling sea", "%PLAYER_NAME% foi cozido no mar fervente.|%PLAYER_NAME% tomou um banho quente demais."),
            ("Freezing", "Frio", "Cold", "%PLAYER_NAME% congelou até a morte.|%PLAYER_NAME% virou picolé.|%PLAYER_NAME% esqueceu o casaco."),
            ("Poisoned", "Veneno", "Poison", "%PLAYER_NAME% sucumbiu ao veneno.|%PLAYER_NAME% provou algo que não devia."),
            ("Water", "Água", "Water", "%PLAYER_NAME% foi levado pelas águas."),
            ("EdgeOfWorld", "Borda do mundo", "Edge of the world", "%PLAYER_NAME% caiu da borda do mundo.|%PLAYER_NAME% foi longe demais."),
            ("Tree", "Árvore", "Tree", "%PLAYER_NAME% foi esmagado por uma árvore.|%PLAYER_NAME% esqueceu de gritar \"madeira!\"."),
            ("Structural", "Estrutura", "Structure", "%PLAYER_NAME% foi soterrado pela própria construção.|%PLAYER_NAME% confiou demais na engenharia."),
            ("Stalagtite", "Estalactite", "Stalactite", "%PLAYER_NAME% foi empalado por uma estalactite."),
            ("Impact", "Impacto", "Impact", "%PLAYER_NAME% foi esmagado.|%PLAYER_NAME% levou uma pancada fatal."),
            ("Cart", "Carroça", "Cart", "%PLAYER_NAME% foi atropelado por uma carroça."),
            ("Boat", "Barco", "Boat", "%PLAYER_NAME% foi atropelado por um barco."),
            ("Turret", "Balista", "Ballista", "%PLAYER_NAME% foi alvejado por uma balista."),
            ("Catapult", "Catapulta", "Catapult", "%PLAYER_NAME% foi atingido por uma catapulta."),
            ("Incinerator", "Incinerador", "Incinerator", "%PLAYER_NAME% foi incinerado."),
            ("DrawBridge", "Ponte levadiça", "Drawbridge", "%PLAYER_NAME% foi esmagado por uma ponte levadiça."),
            ("Self", "Por conta própria", "Self-inflicted", "%PLAYER_NAME% morreu pelas próprias mãos.|%PLAYER_NAME% se derrotou sozinho."),
            ("Generico", "Causa desconhecida", "Unknown cause", "%PLAYER_NAME% morreu.|%PLAYER_NAME% encontrou seu fim.|%PLAYER_NAME% partiu para Valhalla.")
        };

        /// <summary>
        /// Config entries by cause key, filled by Bind; Text reads .Value on every call, so edited
        /// phrases apply to the next death.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> Lines = new Dictionary<string, ConfigEntry<string>>();
        /// <summary>
        /// Shared between callers, so Text locks it around Next because System.Random is not
        /// thread-safe.
        /// </summary>
        private static readonly Random Rng = new Random();
        /// <summary>
        /// Stays null until Bind runs; InferOnServer treats that as enabled.
        /// </summary>
        private static ConfigEntry<bool> _infer;

        // último golpe que o jogador local recebeu, lembrado para quando ele morrer
        private static HitData.HitType _lastType;
        private static string _lastEnemy;
        /// <summary>
        /// Starts far in the past so that a death with no recorded hit falls outside the 30-second
        /// window in OnDeathPatch.
        /// </summary>
        private static float _lastTime = -1000f;

        /// <summary>
        /// True before Bind and otherwise follows the config value, which defaults to true.
        /// </summary>
        internal static bool InferOnServer => _infer == null || _infer.Value;

        internal static void Bind(ConfigFile cfg)
        {
            // Controls whether the server works out the cause for players without the mod; without
            // it, those deaths use the unknown-cause phrases.
            _infer = cfg.Bind("Mortes", "DeduzirCausaNoServidor", true,
                "Para quem não tem o Arauto instalado, o servidor deduz a causa da morte pelo que ele vê: golpes de outros jogadores e de criaturas controladas por outros PCs (exato), água, lava, queda e criatura hostil por perto. Fumaça, fogo, frio e veneno só com o Arauto no cliente; sem dedução, sai a frase de causa desconhecida.\n" +
                "For players without Arauto, the server works out the cause of death from what it sees: hits from other players and from creatures run by other PCs (exact), water, lava, falls and a hostile creature nearby. Smoke, fire, cold and poison only with Arauto on the client; with nothing found, the unknown-cause phrase is used.");
            // One entry per Defaults tuple in section "Mortes", and the config key doubles as the
            // key into Lines.
            foreach (var k in Defaults)
                Lines[k.key] = cfg.Bind("Mortes", k.key, k.def, k.title + ". Frases separadas por '|', uma é sorteada a cada morte. %PLAYER_NAME% = jogador, %ENEMY% = quem matou.\n" +
                    k.titleEn + ". Phrases separated by '|', one is picked at random for each death. %PLAYER_NAME% = player, %ENEMY% = the killer.");
        }

        /// <summary>
        /// Returns one random phrase for the cause with %PLAYER_NAME% and %ENEMY% replaced; e.g.
        /// cause "Fall", player "Ana", enemy "" gives a Fall phrase with any %ENEMY% turned into
        /// "algo".
        /// </summary>
        internal static string Text(string cause, string player, string enemy)
        {
            bool hasEnemy = !string.IsNullOrWhiteSpace(enemy);
            // Killer-based phrases need a killer, so "EnemyHit" or "PlayerHit" with a blank enemy
            // falls back to the unknown-cause phrases.
            if ((cause == "EnemyHit" || cause == "PlayerHit") && !hasEnemy) cause = "Generico";
            // Empty, "Undefined" or unknown causes all use Generico, so Lines is only indexed with
            // a bound key.
            if (string.IsNullOrEmpty(cause) || cause == "Undefined" || !Lines.ContainsKey(cause)) cause = "Generico";
            // Blank pieces are dropped, so "a| |b|" yields two options, "a" and "b".
            var options = Lines[cause].Value.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // A phrase list left empty in the config still produces an announcement.
            if (options.Length == 0) options = new[] { "%PLAYER_NAME% morreu." };
            string pick;
            lock (Rng) pick = options[Rng.Next(options.Length)];
            // Replacement is literal and happens after the pick; a player name containing
            // "%ENEMY%" would also be replaced.
            return pick.Replace("%PLAYER_NAME%", player).Replace("%ENEMY%", hasEnemy ? enemy : "algo");
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class ApplyDamagePatch
        {
            /// <summary>
            /// Runs before damage is applied and records only hits on the local player; the type
            /// and time are stored even when there is no attacker, so environmental deaths still
            /// report their hit type.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || Player.m_localPlayer == null || __instance != Player.m_localPlayer) return;
                    _lastType = hit.m_hitType;
                    _lastTime = Time.time;
                    var attacker = hit.GetAttacker();
                    // No attacker, or self-damage, clears the killer so that a name from an
                    // earlier hit is not reported.
                    if (attacker == null || attacker == __instance) { _lastEnemy = null; return; }
                    var p = attacker as Player;
                    // Players are named by player name and creatures by their m_name, localized in
                    // this client's own language.
                    _lastEnemy = p != null ? p.GetPlayerName() : Localization.instance.Localize(attacker.m_name);
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class OnDeathPatch
        {
            /// <summary>
            /// Sends the local player's death only when a routed RPC instance exists; other
            /// players' deaths are ignored here.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || ZRoutedRpc.instance == null) return;
                    // A hit counts only if it landed within 30 seconds of the death, e.g. hit at
                    // 100s and death at 125s sends the hit type, while death at 140s sends an
                    // empty cause, which Text turns into Generico.
                    bool recent = Time.time - _lastTime < 30f;
                    string cause = recent ? _lastType.ToString() : "";
                    string enemy = recent ? (_lastEnemy ?? "") : "";
                    // The argument order (cause, enemy, player name) must match the order the
                    // receiver reads.
                    ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, cause, enemy, __instance.GetPlayerName());
                    // Reset so that a later death with no new hit is not blamed on this one.
                    _lastTime = -1000f;
                }
                catch (Exception e) { Plugin.Log.LogWarning("aviso de morte: " + e.Message); }
            }
        }
    }
}
