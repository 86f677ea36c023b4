/*
 * Stand-in for the game's world (not the real game): networked objects (ZDO) by zone, prefabs,
 * a flat world of one biome with its water level, characters and their damage, raid events,
 * the day clock and the translation tables. Only the members that src/ and the host call; the
 * methods that src/ patches with Harmony are kept out of inlining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2s
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
}

public static class ZDOVars
{
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_haveTargetHash = "haveTarget".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 _position;
    private readonly int _prefab;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; _position = position; _prefab = prefab; }
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) => _position = p;
    public int GetPrefab() => _prefab;
    public void Set(int hash, object value) => _values[hash] = value;
    public string GetString(int hash, string defaultValue) => _values.TryGetValue(hash, out var v) ? (string)v : defaultValue;
    public bool GetBool(int hash, bool defaultValue) => _values.TryGetValue(hash, out var v) ? (bool)v : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private static uint _next;   // ids never repeat, as the game's do within a run
    public ZDOMan() { instance = this; }
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(1, ++_next), position, prefab);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out var z) ? z : null;
    /// <summary>Adds the objects of one zone not found before.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZDOID> visited)
    {
        foreach (var z in _objects.Values)
        {
            var zone = ZoneSystem.GetZone(z.GetPosition());
            if (zone.x == sector.x && zone.y == sector.y && visited.Add(z.m_uid)) objects.Add(z);
        }
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();
    public ZNetScene() { instance = this; }
    public int AddPrefab(string name, GameObject prefab) { _prefabs[name.GetStableHashCode()] = prefab; return name.GetStableHashCode(); }
    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out var g) ? g : null;
}

public class Heightmap
{
    public enum Biome { Meadows = 1, BlackForest = 8, Ocean = 256, AshLands = 32 }
}

/// <summary>A flat world: ground at one height, one biome, with or without lava.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_groundHeight = 40f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public bool m_lava;
    public WorldGenerator() { instance = this; }
    /// <summary>
    /// GetHeight ignores x and z and gives m_groundHeight everywhere, so the world is flat, while
    /// the game's generator gives ground that varies from place to place.
    /// </summary>
    public float GetHeight(float x, float z) => m_groundHeight;
    /// <summary>
    /// Every point gets m_biome here, while the game picks the biome from where the point lies.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 p) => m_biome;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public ZoneSystem() { instance = this; }
    /// <summary>Zones are squares of 64 units centred on the origin.</summary>
    public static Vector2s GetZone(Vector3 p) => new Vector2s((int)Math.Floor((p.x + 32) / 64), (int)Math.Floor((p.z + 32) / 64));
    /// <summary>
    /// The position and threshold are ignored: the whole world is lava when m_lava is set, or none
    /// is when it is not or when no WorldGenerator exists, while the game looks up lava at the
    /// given point.
    /// </summary>
    public static bool IsLavaPreHeightmap(Vector3 p, float threshold) => WorldGenerator.instance != null && WorldGenerator.instance.m_lava;
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public float m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public Character GetAttacker() => Character.s_characters.FirstOrDefault(c => !m_attacker.IsNone() && c.m_zdoid == m_attacker);
    public void Serialize(ZPackage pkg) { pkg.Write(m_damage); pkg.Write((int)m_hitType); pkg.Write(m_attacker); }
    public void Deserialize(ref ZPackage pkg) { m_damage = pkg.ReadSingle(); m_hitType = (HitType)pkg.ReadInt(); m_attacker = pkg.ReadZDOID(); }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Boss, PlayerSpawned, TrainingDummy }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name;
    public Faction m_faction;
    public float m_health = 100f;
    /// <summary>The networked object of this character in the running world.</summary>
    public ZDOID m_zdoid = ZDOID.None;
    public Character() { s_characters.Add(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health <= 0 && this is Player p) p.OnDeath();
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public string m_playerName;
    public string GetPlayerName() => m_playerName;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => Debug.Log(m_playerName + " died");
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class RandomEvent
{
    public string m_name;
    public string m_startMessage;
    public string m_endMessage;
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    private RandomEvent _current;
    public RandEventSystem() { instance = this; }
    public RandomEvent GetCurrentRandomEvent() => _current;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        _current = ev;
    }
    /// <summary>True while a player's character stands within the event's range.</summary>
    private bool IsAnyPlayerInEventArea(RandomEvent ev)
        => ZNet.instance.GetPeers().Select(p => ZDOMan.instance?.GetZDO(p.m_characterID))
            .Any(z => z != null && Vector3.Distance(z.GetPosition(), ev.m_pos) < ev.m_eventRange);
}

public class EnvMan
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    public EnvMan() { instance = this; }
    public int GetDay() => (int)(Time.time / m_dayLengthSec);
}

/// <summary>Translates "$token" words by the table of the selected language; unknown tokens stay.</summary>
public class Localization
{
    public static Localization instance;
    /// <summary>The translation tables of the game and its mods, by language name.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> s_languages = new Dictionary<string, Dictionary<string, string>>();
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language;

    public Localization(string language) { instance = this; SetupLanguage(language); }
    public static void AddWord(string language, string token, string text)
    {
        if (!s_languages.TryGetValue(language, out var words)) s_languages[language] = words = new Dictionary<string, string>();
        words[token] = text;
    }
    public string GetSelectedLanguage() => m_language;
    public bool SetupLanguage(string language)
    {
        if (!s_languages.TryGetValue(language, out var words)) return false;
        m_language = language;
        foreach (var w in words) m_translations[w.Key] = w.Value;
        return true;
    }
    public string Localize(string text)
        => Regex.Replace(text, @"\$\w+", m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : m.Value);
}
