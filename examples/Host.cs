/*
 * The host's part, as the game server's BepInEx loader plays it, over the stand-ins in stubs/:
 * creates the plug-in, calls Awake, then Update every frame while time advances, and builds the
 * stand-in game world that the plug-in's Harmony patches watch. Clients' calls arrive as routed
 * RPCs, as they would over the network.
 */
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Arauto.Example
{
    public sealed class Host
    {
        private static long _nextUid = 100;
        public readonly Plugin Plugin = new Plugin();
        public readonly ZNetScene Scene;
        public readonly RandEventSystem Events = new RandEventSystem();
        public readonly EnvMan Env = new EnvMan();
        public readonly WorldGenerator World = new WorldGenerator();
        public readonly ZoneSystem Zones = new ZoneSystem();
        public readonly ZDOMan Objects = new ZDOMan();
        public readonly ZRoutedRpc Rpc;
        public readonly ZNet Net;
        public readonly int PlayerPrefab, TrollPrefab;

        /// <summary>The loader wakes the plug-in before the world loads; a server then opens to players.</summary>
        public Host(bool server)
        {
            new GameObject().AddComponent(Plugin);
            Unity("Awake");
            Localization.AddWord("English", "enemy_troll", "Troll");
            Localization.AddWord("Portuguese_Brazilian", "enemy_troll", "Trol");
            Localization.AddWord("English", "event_army_start", "The ground is shaking");
            Localization.AddWord("English", "event_army_end", "The ground rests");
            new Localization("English");
            Scene = new ZNetScene();
            PlayerPrefab = Scene.AddPrefab("Player", Prefab(new Player { m_name = "Human", m_faction = Character.Faction.Players }));
            TrollPrefab = Scene.AddPrefab("Troll", Prefab(new Character { m_name = "$enemy_troll", m_faction = Character.Faction.ForestMonsters }));
            Rpc = new ZRoutedRpc(1);
            Net = new ZNet(server);
        }

        private static GameObject Prefab(Character c) { var go = new GameObject(); go.AddComponent(c); return go; }
        private void Unity(string method) { typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null); }

        /// <summary>Runs the frames of that many seconds, 0.1 s each, with the senders' pace.</summary>
        public void Frames(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f) { Time.Advance(0.1f); Unity("Update"); }
            Thread.Sleep(50);
        }

        /// <summary>A client connects and gets its first character at that spot.</summary>
        public ZNetPeer Join(string name, Vector3 at)
        {
            var peer = new ZNetPeer(Interlocked.Increment(ref _nextUid), name);
            Net.AddPeer(peer);
            Respawn(peer, at);
            return peer;
        }

        /// <summary>The client's new character (at join or after death), which it tells the server.</summary>
        public ZDO Respawn(ZNetPeer peer, Vector3 at)
        {
            var zdo = Objects.CreateNewZDO(at, PlayerPrefab);
            zdo.Set(ZDOVars.s_playerName, peer.m_playerName);
            Net.RPC_CharacterID(peer.m_rpc, zdo.m_uid);
            return zdo;
        }

        public ZDO Spawn(int prefab, Vector3 at) { return Objects.CreateNewZDO(at, prefab); }

        /// <summary>A routed RPC that this client sends to the server.</summary>
        public void Route(ZNetPeer from, ZDOID target, string method, params object[] args)
        {
            Rpc.RouteRPC(new ZRoutedRpc.RoutedRPCData(from.m_uid, target, method, args));
        }

        /// <summary>A client without the plug-in dies: the last damage from that attacker, then its character's death.</summary>
        public void Die(ZNetPeer peer, ZDOID attacker, HitData.HitType type)
        {
            if (type != HitData.HitType.Undefined) Route(peer, peer.m_characterID, "RPC_Damage", new HitData { m_damage = 500, m_hitType = type, m_attacker = attacker });
            Route(peer, peer.m_characterID, "OnDeath");
        }

        public void Chat(ZNetPeer peer, Talker.Type type, Vector3 at, string text)
        {
            Route(peer, ZDOID.None, "ChatMessage", at, (int)type, peer.m_playerName, "id" + peer.m_uid, text);
        }
    }
}
