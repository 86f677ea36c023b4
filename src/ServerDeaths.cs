/*
 * Guesses a cause of death on the server from routed RPCs, for deaths the client does not report.
 * OnRoute, fed by Server's RouteRPC prefix, keeps the latest damage per character and, on an
 * OnDeath RPC, works out a guess at once and queues it 1.5 s ahead. Server.OnDeathRpc calls
 * ClientReported to discard that guess. Tick must be called repeatedly: it sends due guesses
 * unless Server.WasReported shows a report within 10 s, and samples each player's height every
 * 0.25 s for fall detection. Infer tries, in order, a recent attributable hit, drowning, lava, a
 * fall and the nearest hostile creature.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Arauto
{
    /// <summary>
    /// Descobre a causa da morte no servidor quando o cliente fica mudo.
    /// Cada RPC que passa pelo servidor deixa uma pista: a qual personagem
    /// se dirige, com que dano, e quem deu a pancada.
    /// </summary>
    internal static class ServerDeaths
    {
        /// <summary>
        /// Both hashes are compared with m_methodHash to pick out the only two RPCs this class
        /// reads.
        /// </summary>
        private static readonly int OnDeathHash = StringExtensionMethods.GetStableHashCode("OnDeath");
        private static readonly int DamageHash  = StringExtensionMethods.GetStableHashCode("RPC_Damage");

        /// <summary>Último dano sofrido por cada personagem, com o tipo e o atacante.</summary>
        private sealed class Hit
        {
            /// <summary>
            /// Time.time of the latest hit, compared with HitWindow in Infer and with a 60 s age
            /// when pruning.
            /// </summary>
            public float Time;
            public HitData.HitType Type;
            public ZDOID Attacker;
        }

        /// <summary>Alturas de cada personagem nos últimos instantes,
        /// para reconhecer a queda.</summary>
        private sealed class Track
        {
            /// <summary>
            /// Character the samples belong to; when the peer's character changes, the samples are
            /// cleared so a respawn height is not read as a fall.
            /// </summary>
            public ZDOID Character;
            /// <summary>
            /// Pairs of (time, height), oldest first, trimmed to the last FallWindow seconds.
            /// </summary>
            public readonly Queue<KeyValuePair<float, float>> Heights = new Queue<KeyValuePair<float, float>>();
        }

        /// <summary>
        /// Keyed by target character; each new hit overwrites the previous one.
        /// </summary>
        private static readonly Dictionary<ZDOID, Hit> Hits = new Dictionary<ZDOID, Hit>();
        /// <summary>
        /// Keyed by peer uid; pruned only by the bulk clear in Tick.
        /// </summary>
        private static readonly Dictionary<long, Track> Tracks = new Dictionary<long, Track>();
        /// <summary>
        /// Holds at most one guess per character, enforced in OnRoute.
        /// </summary>
        private static readonly List<Pending> Waiting = new List<Pending>();
        /// <summary>
        /// A missing Character component is cached as null too, so unknown prefabs are not looked
        /// up again.
        /// </summary>
        private static readonly Dictionary<int, Character> Prefabs = new Dictionary<int, Character>();
        /// <summary>
        /// Reused buffer for FindObjects, emptied before and after each search.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();

        private sealed class Pending
        {
            public long Peer;
            public string Name;
            public ZDOID Character;
            /// <summary>
            /// Due time: the moment of death plus WaitForClient.
            /// </summary>
            public float At;
            public string Cause;
            public string Enemy;
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>O cliente dá um tempo antes de falar; aqui não é preciso correr.</summary>
        private const float WaitForClient = 1.5f;

        /// <summary>Quanto tempo vale um golpe: a pancada é de segundos antes da morte.</summary>
        private const float HitWindow = 10f;

        /// <summary>Queda: quanto precisa ter caído, e em que intervalo de tempo,
        /// para ser contada como tal.</summary>
        private const float FallWindow = 6f;
        /// <summary>
        /// A drop of 12 units or more from the highest sample within FallWindow counts as a fall.
        /// </summary>
        private const float FallHeight = 12f;

        // ---- ZDOMan.FindObjects, achado por reflexão.
        private static MethodInfo _findObjects;
        /// <summary>
        /// Object passed as the third FindObjects argument, created once from that parameter's type
        /// and emptied before each search.
        /// </summary>
        private static object _visited;

        /// <summary>Guarda o golpe recebido e o pedido de morte que o personagem faz.</summary>
        internal static void OnRoute(ZRoutedRpc.RoutedRPCData data)
        {
            // The cheap hash test comes first, so other RPCs cost nothing more.
            if (data == null || (data.m_methodHash != DamageHash && data.m_methodHash != OnDeathHash)) return;
            // With Deaths.InferOnServer off, no hits are recorded and no guesses are queued.
            if (!IsServer || !Deaths.InferOnServer) return;

            try
            {
                // Only RPCs aimed at a peer's current character pass; damage to creatures is
                // ignored.
                ZNetPeer peer = PeerOf(data.m_targetZDO);
                if (peer == null) return;

                if (data.m_methodHash == DamageHash)
                {
                    ZPackage pkg = new ZPackage(data.m_parameters.GetArray());
                    HitData hit = new HitData();
                    hit.Deserialize(ref pkg);
                    // Only the latest hit per character is kept.
                    if (!Hits.TryGetValue(data.m_targetZDO, out Hit h))
                        Hits[data.m_targetZDO] = h = new Hit();
                    h.Time = Time.time;
                    h.Type = hit.m_hitType;
                    h.Attacker = hit.m_attacker;
                    return;
                }

                // Morte deste personagem já está à espera.
                foreach (Pending w in Waiting)
                    if (w.Character == data.m_targetZDO) return;

                // The guess is made now, while the hit and height data match the moment of death;
                // a second OnDeath for a character already waiting returned in the loop above.
                var (cause, enemy) = Infer(peer, data.m_targetZDO);
                Waiting.Add(new Pending
                {
                    Peer = peer.m_uid, Name = peer.m_playerName,
                    Character = data.m_targetZDO, At = Time.time + WaitForClient,
                    Cause = cause, Enemy = enemy,
                });
                Plugin.Log.LogInfo($"morte de {peer.m_playerName} vista pelo servidor; causa deduzida: " +
                                   (cause.Length == 0 ? "desconhecida" : cause) +
                                   (enemy.Length == 0 ? "" : $" ({enemy})") + ".");
            }
            catch (Exception e) { Plugin.Log.LogDebug("morte (servidor): " + e.Message); }
        }

        /// <summary>O cliente falou: descarta o palpite.</summary>
        internal static void ClientReported(long peer) => Waiting.RemoveAll(w => w.Peer == peer);

        internal static void Tick()
        {
            if (!IsServer) return;
            float now = Time.time;

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Pending w = Waiting[i];
                if (now < w.At) continue;
                Waiting.RemoveAt(i);

                // Example: a client report at t=20.0 and an OnDeath routed at t=20.2 give a guess
                // due at 21.7; 21.7 − 20.0 < 10, so the guess is dropped.
                if (Server.WasReported(w.Peer, HitWindow)) continue;
                // Marking here keeps CharacterIdPatch from adding its generic death notice when
                // the new character arrives.
                Server.MarkReported(w.Peer);
                Plugin.Instance.PlayerDied(w.Name, w.Cause, w.Enemy);
            }

            if (now < _nextSample) return;
            // Sampling runs at most four times a second, so about 24 samples fit in FallWindow.
            _nextSample = now + 0.25f;

            try
            {
                if (!Deaths.InferOnServer || ZDOMan.instance == null) return;

                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Peers without a character are not sampled, and their old track stays as it
                    // was.
                    if (peer.m_characterID.IsNone()) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo == null) continue;

                    if (!Tracks.TryGetValue(peer.m_uid, out Track t))
                        Tracks[peer.m_uid] = t = new Track();

                    if (t.Character != peer.m_characterID)
                    {
                        t.Character = peer.m_characterID;
                        t.Heights.Clear();
                    }

                    t.Heights.Enqueue(new KeyValuePair<float, float>(now, zdo.GetPosition().y));
                    // Samples older than 6 s are dropped from the front.
                    while (t.Heights.Count > 0 && now - t.Heights.Peek().Key > FallWindow)
                        t.Heights.Dequeue();
                }

                // Muitas entradas de quem já saiu: recomeça do zero.
                if (Tracks.Count > 0)
                {
                    int online = ZNet.instance.GetPeers().Count;
                    // Example: 3 peers online and 12 tracks exceed 3 + 8, so every track is
                    // cleared and fall history restarts from empty.
                    if (Tracks.Count > online + 8) Tracks.Clear();
                }

                // Golpes velhos somem, para o dicionário não crescer sem fim.
                if (Hits.Count > 64)
                {
                    // Hits older than 60 s are removed, but only once there are more than 64
                    // entries.
                    List<ZDOID> old = new List<ZDOID>();
                    foreach (KeyValuePair<ZDOID, Hit> h in Hits)
                        if (now - h.Value.Time > 60f) old.Add(h.Key);
                    foreach (ZDOID id in old) Hits.Remove(id);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("morte (amostra): " + e.Message); }
        }
        /// <summary>
        /// Starts at 0, so the first Tick with a due time already samples.
        /// </summary>
        private static float _nextSample;

        /// <summary>Quem controla este personagem, pelo ZDOID do RPC.</summary>
        private static ZNetPeer PeerOf(ZDOID character)
        {
            // A linear search over the peers; null for an empty ID or when no peer controls the
            // character.
            if (character.IsNone() || ZNet.instance == null) return null;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.m_characterID == character) return p;
            return null;
        }

        /// <summary>Deduz a causa da morte pelas pistas guardadas.</summary>
        private static (string cause, string enemy) Infer(ZNetPeer peer, ZDOID character)
        {
            float now = Time.time;

            if (Hits.TryGetValue(character, out Hit h) && now - h.Time < HitWindow)
            {
                // Golpe de inimigo ou de jogador sem atacante conhecido é pista fraca:
                // segue para as outras evidências.
                string enemy = NameOf(h.Attacker);
                // EnemyHit or PlayerHit with no resolvable attacker falls through to the other
                // checks; any other hit type is returned as the cause by its enum name.
                if (!((h.Type == HitData.HitType.EnemyHit || h.Type == HitData.HitType.PlayerHit)
                    && enemy.Length == 0))
                    return (h.Type.ToString(), enemy);
            }

            ZDO zdo = ZDOMan.instance?.GetZDO(character);
            // No ZDO for the body means an unknown cause.
            if (zdo == null) return ("", "");

            Vector3 pos = zdo.GetPosition();
            // A height of 1000 or more sets loaded false, which turns off the ground and biome
            // lookups and the drowning check; ground then equals pos.y.
            bool loaded = pos.y < 1000f;
            float ground = loaded && WorldGenerator.instance != null
                                  ? WorldGenerator.instance.GetHeight(pos.x, pos.z)
                                  : pos.y;
            // 30 is used as the water level when ZoneSystem is missing. Example: water 30, body at
            // 28 and ground at 20 give drowning; ground at 28.5 does not, because it is not below
            // 27.7.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            bool ashland = loaded && WorldGenerator.instance != null
                           && WorldGenerator.instance.GetBiome(pos) == Heightmap.Biome.AshLands;

            // Abaixo da água, com o fundo mais baixo ainda: afogamento.
            if (loaded && pos.y < water - 0.5f && ground < pos.y - 0.3f)
                return (ashland ? "AshlandsOcean" : "Drowning", "");

            // Rente ao chão da Cinzalândia, sobre lava.
            if (ashland && Mathf.Abs(pos.y - ground) < 2.5f && ZoneSystem.IsLavaPreHeightmap(pos, 0.6f))
                return ("AshlandsLava", "");

            // Sem pancada recente: pode ter sido a queda.
            if (Tracks.TryGetValue(peer.m_uid, out Track t) && t.Character == character)
            {
                float top = float.MinValue;
                foreach (var s in t.Heights)
                    if (s.Value > top) top = s.Value;
                // Example: a highest sample of 60 and a body at 45 give a 15-unit drop, so the
                // cause is Fall; a track from another character is ignored.
                if (top - pos.y >= FallHeight)
                    return ("Fall", "");
            }

            // Por último, o inimigo hostil mais próximo.
            string hostile = NearestHostile(pos);
            // The last fallback names the nearest hostile creature as the cause EnemyHit.
            if (hostile.Length > 0)
                return ("EnemyHit", hostile);

            return ("", "");
        }

        /// <summary>Nome de quem está no ZDO: o jogador pelo nome gravado,
        /// a criatura pelo nome do seu prefab.</summary>
        private static string NameOf(ZDOID id)
        {
            if (id.IsNone() || ZDOMan.instance == null) return "";
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return "";

            Character c = CharacterOf(zdo.GetPrefab());
            // Players are named by the name stored in their ZDO; creatures by their translated
            // m_name; an unknown prefab gives "".
            if (c is Player) return zdo.GetString(ZDOVars.s_playerName, "") ?? "";
            return c != null ? Localize(c.m_name) : "";
        }

        private static Character CharacterOf(int prefab)
        {
            if (Prefabs.TryGetValue(prefab, out Character c)) return c;
            // ZNetScene being absent or lacking the prefab both cache null.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            c = go != null ? go.GetComponent<Character>() : null;
            Prefabs[prefab] = c;
            return c;
        }

        /// <summary>m_name guarda um token de tradução ("$enemy_troll" para Troll);
        /// a tradução fica por conta de Names.</summary>
        private static string Localize(string token)
        {
            return Names.Localize(token);
        }

        private static string NearestHostile(Vector3 pos)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return "";

            // The lookup runs lazily; if it fails, this call returns "" and the next call tries
            // again.
            if (_findObjects == null)
            {
                _findObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects");
                if (_findObjects == null) return "";
                _visited = Activator.CreateInstance(_findObjects.GetParameters()[2].ParameterType);
            }

            Near.Clear();
            // Clear is called through reflection because the collection type is known only at run
            // time.
            _visited.GetType().GetMethod("Clear")?.Invoke(_visited, null);

            // A zona do corpo e as vizinhas.
            Vector2s zone = ZoneSystem.GetZone(pos);
            // Searches the body's zone and its eight neighbours, a 3 × 3 block.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    _findObjects.Invoke(ZDOMan.instance, new object[] { new Vector2s(zone.x + dx, zone.y + dz), Near, _visited });

            string best = "";
            float bestScore = float.MaxValue;
            foreach (ZDO zdo in Near)
            {
                Character c = CharacterOf(zdo.GetPrefab());
                // Skips unknown prefabs, players and tamed creatures.
                if (c == null || c is Player || zdo.GetBool(ZDOVars.s_tamed, false)) continue;

                switch (c.m_faction)
                {
                    // Creatures of these factions are never blamed.
                    case Character.Faction.Players: case Character.Faction.PlayerSpawned:
                    case Character.Faction.TrainingDummy: continue;
                }

                // Quem está atacando já tem um alvo marcado no ZDO; o resto só entra
                // se estiver bem perto.
                bool attacking = zdo.GetBool(ZDOVars.s_haveTargetHash, false);
                float d = Vector3.Distance(zdo.GetPosition(), pos);
                // Creatures with a target count up to 20 units away, the rest only within 6.
                if (d > (attacking ? 20f : 6f)) continue;
                // AnimalsVeg creatures count only while they have a target.
                if (!attacking && c.m_faction == Character.Faction.AnimalsVeg) continue;

                // Having a target subtracts 100, so an attacker at 15 (score −85) beats an idle
                // creature at 2 (score 2).
                float score = d - (attacking ? 100f : 0f);
                if (score < bestScore) { bestScore = score; best = Localize(c.m_name); }
            }

            // Emptied so the buffer does not hold ZDOs between calls.
            Near.Clear();
            return best;
        }
    }
}
