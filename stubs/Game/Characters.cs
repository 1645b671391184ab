// Stand-in for the game's characters: Character and its stats, inventory, skills, statuses, damage and hurtbox parts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Models characters for the host. A Character holds its stats, inventory, skill knowledge,
/// targeting system and status manager, and the host drives them through ReceiveHit, PickUp, Learn
/// and SetVitals. A hit first goes to any OnHitPreResistance listener with the DamageList.
/// OnReceiveHit then subtracts the list's TotalDamage from health, floored at zero, so a type a
/// listener removed deals nothing. Update drains stamina while sprinting and moving. The status
/// manager instances a status once per IdentifierName, together with a copy of its FXPrefab; a
/// second add only restarts its age, and statuses past their Lifespan are dropped. A destroyed
/// Character removes itself from CharacterManager when it is registered under its UID.
/// </summary>
public class UID
{
    public string Value;
    public UID(string value) { Value = value; }
}

public class PlayerSystem { }

public class Tag
{
    public UID UID;
    public Tag(string uid) { UID = new UID(uid); }
}

public static class TagSourceManager
{
    public static readonly Tag Sprint = new Tag("tag_sprint");
}

public class Character : MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Mercs, Monsters }

    public const float SprintStaminaPerSecond = 10f;

    public string Name;
    public UID UID;
    public Factions Faction;
    public bool IsAI, IsLocalPlayer, Sprinting, HasEventOnDeath;
    public float AnimMoveSqMagnitude, DetectabilityMult = 1f, VisualDetectabilityBase = 10f;
    public CharacterStats Stats;
    public StatusEffectManager StatusEffectMngr;
    public CharacterInventory Inventory;
    public TargetingSystem TargetingSystem;
    public PlayerSystem OwnerPlayerSys;
    public Weapon CurrentWeapon;
    public UnityAction<UnityEngine.Object, DamageList> OnHitPreResistance;

    public bool IsDead { get { return Stats && Stats.CurrentHealth <= 0f; } }
    public bool Alive { get { return !IsDead; } }
    public Vector3 CenterPosition { get { return transform.position + Vector3.up * 0.9f; } }

    public void Teleport(Vector3 _pos, Quaternion _rot) { transform.SetPositionAndRotation(_pos, _rot); }

    // Host side: a hit lands. Listeners see the list before resistances, then the hit is received.
    public void ReceiveHit(UnityEngine.Object source, DamageList damage, Vector3 hitDir, Vector3 hitPoint, Character dealer)
    {
        if (OnHitPreResistance != null) OnHitPreResistance(source, damage);
        OnReceiveHit(source as Weapon, damage.TotalDamage, damage, hitDir, hitPoint, 0f, 0f, dealer, 0f);
    }

    // Takes what is left in the list from health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnReceiveHit(Weapon _weapon, float _damage, DamageList _damageList, Vector3 _hitDir, Vector3 _hitPoint,
        float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        Stats.m_health = Mathf.Max(0f, Stats.m_health - _damageList.TotalDamage);
    }

    // Sprinting costs stamina every frame.
    private void Update()
    {
        if (Sprinting && AnimMoveSqMagnitude > 0f && Stats)
            Stats.UseStamina(TagSourceManager.Sprint, SprintStaminaPerSecond * Time.deltaTime);
    }

    private void OnDestroy()
    {
        Character c;
        if (CharacterManager.Instance != null && UID != null && CharacterManager.Instance.Characters.TryGetValue(UID.Value, out c) && ReferenceEquals(c, this))
            CharacterManager.Instance.Characters.Remove(UID.Value);
    }
}

public class CharacterStats : MonoBehaviour
{
    internal Character m_character;
    internal float m_health = 100f, m_maxHealth = 100f, m_maxMana = 100f, m_stamina = 100f;
    private float m_mana = 100f;
    private float m_burntMana;

    public float[] DamageProtection = new float[9];
    public float[] DamageResistance = new float[9];
    public float ManaRegen, Barrier, ManaCostModifier = 1f, StaminaCostModifier = 1f;

    public float CurrentHealth { get { return m_health; } }
    public float CurrentMana { get { return m_mana; } }
    public float MaxMana { get { return m_maxMana * (1f - m_burntMana); } }
    public float CurrentStamina { get { return m_stamina; } }

    // Host side: sets health and mana.
    public void SetVitals(float health, float mana) { m_health = health; m_mana = mana; }

    public float GetBarrier() { return Barrier; }

    public float GetFinalManaConsumption(IList<Tag> _tags, float _manaCost) { return _manaCost * ManaCostModifier; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFinalStaminaConsumption(Tag _tag, float _stamina) { return _stamina * StaminaCostModifier; }

    internal void UseStamina(Tag _tag, float _cost) { m_stamina = Mathf.Max(0f, m_stamina - GetFinalStaminaConsumption(_tag, _cost)); }

    // The ratio of max mana burnt away.
    private void IncreaseBurntMana(float _ratio)
    {
        m_burntMana = Mathf.Clamp01(m_burntMana + _ratio);
        m_mana = Mathf.Min(m_mana, MaxMana);
    }
}

public class CharacterInventory : MonoBehaviour
{
    internal Character m_character;
    public CharacterSkillKnowledge SkillKnowledge;
    public List<Item> Pouch = new List<Item>();
    public Ammunition EquippedAmmo;

    public Ammunition GetEquippedAmmunition() { return EquippedAmmo; }

    // Host side: the character picks an item up; it goes to the pouch.
    public void PickUp(Item _item) { TakeItemToPouch(_item); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeItemToPouch(Item _item)
    {
        Pouch.Add(_item);
        _item.transform.SetParent(transform, false);
    }
}

public class CharacterSkillKnowledge : MonoBehaviour
{
    private readonly List<Item> m_learned = new List<Item>();

    public bool IsItemLearned(int _itemID) { return GetItemFromItemID(_itemID); }
    public Item GetItemFromItemID(int _itemID) { return m_learned.Find(i => i && i.ItemID == _itemID); }

    // Host side: the skill item is copied under the character.
    public Item Learn(int itemID)
    {
        Item skill = Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(itemID), transform);
        skill.UID = ItemManager.NewUID();
        m_learned.Add(skill);
        return skill;
    }
}

public class TargetingSystem
{
    private readonly Character m_character;
    public Character.Factions[] TargetableFactions;
    public Character LockedCharacter;

    public TargetingSystem(Character character, params Character.Factions[] targetable) { m_character = character; TargetableFactions = targetable; }

    public bool IsTargetable(Character _target)
    {
        return _target && _target != m_character && Array.IndexOf(TargetableFactions, _target.Faction) >= 0;
    }
}

public class StatusEffect : MonoBehaviour
{
    public enum FXInstantiationTypes { None, OnCharacter }

    public string IdentifierName;
    public float Lifespan;
    public Transform FXPrefab;
    public FXInstantiationTypes FxInstantiation;
    public Sprite StatusIcon;
    internal float m_startTime;

    public float Age { get { return Time.time - m_startTime; } }
}

public class StatusEffectManager : MonoBehaviour
{
    private readonly List<StatusEffect> m_statuses = new List<StatusEffect>();
    private readonly Dictionary<string, float> m_buildUps = new Dictionary<string, float>();

    public StatusEffect AddStatusEffect(StatusEffect _status, Character _source)
    {
        StatusEffect se = GetStatusEffectOfName(_status.IdentifierName);
        if (!se)
        {
            se = Instantiate(_status, transform);
            se.name = _status.IdentifierName;
            if (_status.FXPrefab) Instantiate(_status.FXPrefab.gameObject, se.transform);
            m_statuses.Add(se);
        }
        se.m_startTime = Time.time;
        return se;
    }

    // A buildup reaching 100 applies the status.
    public void AddStatusEffectBuildUp(StatusEffect _status, float _value, Character _source)
    {
        if (HasStatusEffect(_status.IdentifierName)) return;
        float total;
        m_buildUps.TryGetValue(_status.IdentifierName, out total);
        total += _value;
        m_buildUps[_status.IdentifierName] = total >= 100f ? 0f : total;
        if (total >= 100f) AddStatusEffect(_status, _source);
    }

    public bool HasStatusEffect(string _identifier) { return GetStatusEffectOfName(_identifier); }

    public StatusEffect GetStatusEffectOfName(string _identifier)
    {
        return m_statuses.Find(s => s && s.IdentifierName == _identifier);
    }

    public void CleanseStatusEffect(string _identifier) { RemoveStatusWithIdentifierName(_identifier); }

    public void RemoveStatusWithIdentifierName(string _identifier)
    {
        foreach (StatusEffect s in m_statuses.FindAll(s => !s || s.IdentifierName == _identifier)) Remove(s);
    }

    private void Remove(StatusEffect s)
    {
        m_statuses.Remove(s);
        if (s) Destroy(s.gameObject);
    }

    // Statuses with a lifespan run out.
    private void Update()
    {
        foreach (StatusEffect s in m_statuses.FindAll(s => !s || (s.Lifespan > 0f && s.Age >= s.Lifespan))) Remove(s);
    }
}

public class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire, Poison, Bleed, Raw }

    public Types Type;
    public float Damage;
    public DamageType(Types type, float damage) { Type = type; Damage = damage; }
}

public class DamageList
{
    private readonly List<DamageType> m_list = new List<DamageType>();

    public DamageList(params DamageType[] damages) { m_list.AddRange(damages); }

    public int Count { get { return m_list.Count; } }
    public DamageType this[int index] { get { return m_list[index]; } }
    public float TotalDamage { get { float t = 0f; foreach (DamageType d in m_list) t += d.Damage; return t; } }

    public void Remove(DamageType.Types _type) { m_list.RemoveAll(d => d.Type == _type); }
}

public class Hitbox : MonoBehaviour
{
    public Character OwnerChar { get { return GetComponentInParent<Character>(); } }
}

public class LockingPoint : MonoBehaviour
{
    public Character OwnerChar { get { return GetComponentInParent<Character>(); } }
}

// How loud and how visible the character is: noise grows with the move speed, sight from a base.
public class DetectabilityEmitter : MonoBehaviour
{
    public Character OwnerChar { get { return GetComponentInParent<Character>(); } }

    public float Detectability
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { Character c = OwnerChar; return c ? 16f * Mathf.Sqrt(c.AnimMoveSqMagnitude) * c.DetectabilityMult : 0f; }
    }

    public float VisualDetectability
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { Character c = OwnerChar; return c ? (c.VisualDetectabilityBase + 2f * Mathf.Sqrt(c.AnimMoveSqMagnitude)) * c.DetectabilityMult : 0f; }
    }
}

// A light that reveals: the level it casts at a position falls off linearly to its range.
public class StealthLight : MonoBehaviour
{
    public float Multiplier = 1f;

    public float CheckPosition(Vector3 _pos)
    {
        Light l = GetComponent<Light>();
        if (!l || l.range <= 0f) return 0f;
        float fall = 1f - Vector3.Distance(transform.position, _pos) / l.range;
        return fall <= 0f ? 0f : 1.2f * l.intensity * (l.color.r + l.color.g + l.color.b) / 3f * Multiplier * fall;
    }
}
