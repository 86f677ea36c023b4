/*
 * Sends a fixed run of sample notices through the given Plugin, one call after another: a join, a
 * shout, a ping, a death for each listed cause, deaths with enemy names, a full event lifecycle,
 * saves around a new day, and a leave.
 */
using UnityEngine;

namespace Arauto
{
    internal static class Teste
    {
        internal static void Run(Plugin p)
        {
            Plugin.Log.LogWarning("ARAUTO_TESTE=1: enviando mensagens de teste.");
            p.PlayerJoined("Teste");
            // The shout carries @everyone, so the text handling downstream can be checked.
            p.PlayerShout("Teste", "olá @everyone, isto não deve marcar ninguém");
            p.PlayerPing("Teste", new Vector3(1234.6f, 30f, -567.4f));
            // The list ends with an empty string, so the case with no known cause is sent too.
            string[] causas = { "Fall", "Drowning", "Smoke", "Burning", "CinderFire", "AshlandsLava", "AshlandsOcean", "Freezing",
                "Poisoned", "Water", "EdgeOfWorld", "Tree", "Structural", "Stalagtite", "Impact", "Cart",
                "Boat", "Turret", "Catapult", "Incinerator", "DrawBridge", "Self", "Undefined", "" };

            foreach (string cause in causas) p.PlayerDied("Teste", cause, "");
            p.PlayerDied("Teste", "EnemyHit", "Troll");
            p.PlayerDied("Teste", "EnemyHit", "Moder");
            // EnemyHit with an empty enemy name covers the case where no attacker could be named.
            p.PlayerDied("Teste", "EnemyHit", "");
            p.PlayerDied("Teste", "PlayerHit", "Outro Viking");

            // Only the name, the start and end message tokens and the position are filled in.
            var ev = new RandomEvent
            {
                m_name = "army_eikthyr", m_startMessage = "$event_eikthyrarmy_start",
                m_endMessage = "$event_eikthyrarmy_end", m_pos = new Vector3(100, 0, 200),
            };
            p.EventStarted(ev);
            p.EventPaused(ev);
            p.EventResumed(ev);
            p.EventStopped(ev);

            // Several saves in a row, then more after NewDay, show how repeated save notices come
            // out.
            p.WorldSaved();
            p.WorldSaved();
            p.WorldSaved();

            p.NewDay(123);
            p.WorldSaved();
            p.WorldSaved();
            p.PlayerLeft("Teste");
        }
    }
}
