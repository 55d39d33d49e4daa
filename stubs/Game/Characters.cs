// Stand-in for the game: characters and the player, hits, status effects and the object database.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined }
    public HitDamage m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
}

public struct HitDamage
{
    public float m_damage;
}

public class MessageHud
{
    public enum MessageType { Center }
}

/// <summary>Effects played when a status effect starts or stops: what the player sees of it.</summary>
public sealed class EffectList
{
    public string[] m_effectPrefabs = new string[0];

    public void Create(Vector3 position)
    {
        foreach (string prefab in m_effectPrefabs) Debug.Log($"[Effect] {prefab} at ({position.x:F0}, {position.z:F0})");
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
}

/// <summary>A character's status effects, keyed by the hash of each effect's object name; they end after their ttl.</summary>
public sealed class SEMan
{
    readonly Character _character;
    readonly Dictionary<int, (StatusEffect effect, double until)> _effects = new Dictionary<int, (StatusEffect, double)>();

    public SEMan(Character character) { _character = character; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        int hash = statusEffect.name.GetStableHashCode();
        if (!_effects.ContainsKey(hash)) statusEffect.m_startEffects.Create(_character.transform.position);
        _effects[hash] = (statusEffect, statusEffect.m_ttl > 0f ? Time.realtimeSinceStartupAsDouble + statusEffect.m_ttl : double.MaxValue);
        return statusEffect;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        if (_effects.Remove(nameHash, out var entry) && !quiet) entry.effect.m_stopEffects.Create(_character.transform.position);
    }

    public bool HaveStatusEffect(int nameHash) => _effects.ContainsKey(nameHash);

    internal void Update()
    {
        foreach (var pair in new List<KeyValuePair<int, (StatusEffect effect, double until)>>(_effects))
            if (Time.realtimeSinceStartupAsDouble >= pair.Value.until) RemoveStatusEffect(pair.Key);
    }
}

/// <summary>A character whose health and dead flag live in its ZDO.</summary>
public class Character : MonoBehaviour
{
    public float m_health = 100f;
    protected ZDO m_zdo;
    SEMan m_seman;
#pragma warning disable CS0649 // the plug-in sets it by reflection before a lethal hit
    HitData m_lastHit;
#pragma warning restore CS0649

    protected void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        m_zdo.Set(ZDOVars.s_health, m_health);
        m_seman = new SEMan(this);
    }

    protected void Update()
    {
        if (IsOwner()) m_zdo.SetPosition(transform.position);
        m_seman.Update();
    }

    public ZDOID GetZDOID() => m_zdo.m_uid;
    public bool IsOwner() => m_zdo.GetOwner() == ZNet.GetUID();
    public float GetHealth() => m_zdo.GetFloat(ZDOVars.s_health, m_health);
    public void SetHealth(float health) { m_zdo.Set(ZDOVars.s_health, health); }
    public bool IsDead() => m_zdo.GetBool(ZDOVars.s_dead, false);
    public SEMan GetSEMan() => m_seman;

    /// <summary>The game's death path: a character at or below zero health dies.</summary>
    void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        m_zdo.Set(ZDOVars.s_dead, true);
        Debug.Log($"[Death] {name} died (last hit: {m_lastHit?.m_damage.m_damage ?? 0f} damage)");
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    bool m_pvp;

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>Changes the PvP flag when it differs, and tells the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        if (m_pvp == enabled) return;
        m_pvp = enabled;
        Message(MessageHud.MessageType.Center, enabled ? "$msg_pvpon" : "$msg_pvpoff");
    }

    public bool IsPVPEnabled() => m_pvp;

    /// <summary>A message shown to the player in the middle of the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        Debug.Log("[Message] " + msg);
    }
}

/// <summary>The game's database of items and effects.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.name.GetStableHashCode() == nameHash);
}
