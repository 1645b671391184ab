// Stand-in for the game's effects: shooters with their projectiles and blasts, summons, the runic blade and the arrow visual.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Effect : MonoBehaviour
{
    public enum SyncTypes { Local, Everyone }

    public Character OwnerCharacter { get { return GetComponentInParent<Character>(); } }

    public void Affect(Character _affectedCharacter) { ActivateLocally(_affectedCharacter, new object[0]); }

    protected virtual void ActivateLocally(Character _affectedCharacter, object[] _infos) { }
}

public class Shooter : Effect
{
    public enum CastPositionType { AtTransform, Local }
    public enum TargetTypes { Self, Enemies }

    public Vector3 LocalPositionAdd;
    private Character.Factions[] m_targetableFactions;
    private Transform m_shootTransform;

    public void Setup(Character.Factions[] _targetFactions, Transform _parent)
    {
        m_targetableFactions = _targetFactions;
        m_shootTransform = _parent;
    }

    // The factions a shot may take; without Setup, the owner's.
    protected Character.Factions[] Targetable()
    {
        Character owner = OwnerCharacter;
        return m_targetableFactions ?? (owner && owner.TargetingSystem != null ? owner.TargetingSystem.TargetableFactions : new Character.Factions[0]);
    }

    // Where the shot starts and where it points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void GetActivationInfos(Character _affectedCharacter, out Vector3 _pos, out Vector3 _dir)
    {
        Transform t = m_shootTransform ? m_shootTransform : transform;
        _pos = t.position + LocalPositionAdd;
        _dir = t.forward;
    }
}

public class ShootProjectile : Shooter
{
    public enum TargetMode { Single, Multiple }

    public Projectile BaseProjectile;
    public float TargetRange = 10f, ProjectileForce = 10f, Lifespan = 5f;
    public List<Character> Targets = new List<Character>();

    // One projectile, aimed at the first target when there is one.
    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Vector3 pos, dir;
        GetActivationInfos(_affectedCharacter, out pos, out dir);
        ProcessAffectInfos(_affectedCharacter, pos, dir);
        if (Targets.Count > 0) dir = (Targets[0].CenterPosition - pos).normalized;
        Instantiate(BaseProjectile).Shoot(pos, dir, ProjectileForce, Lifespan);
    }

    // Targets: characters of a targetable faction whose locking point is in range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ProcessAffectInfos(Character _affectedCharacter, Vector3 _pos, Vector3 _dir)
    {
        Targets.Clear();
        Character owner = OwnerCharacter;
        Character.Factions[] factions = Targetable();
        foreach (Collider c in Physics.OverlapSphere(_pos, TargetRange, Global.HitboxMask))
        {
            LockingPoint lp = c ? c.GetComponent<LockingPoint>() : null;
            Character t = lp ? lp.OwnerChar : null;
            if (t && t != owner && !Targets.Contains(t) && Array.IndexOf(factions, t.Faction) >= 0) Targets.Add(t);
        }
    }
}

public class ShootBlast : Shooter
{
    public Blast BaseBlast;
    public float BlastLifespan = 1f;
    public bool IgnoreStop, ParentToShootTransform;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Vector3 pos, dir;
        GetActivationInfos(_affectedCharacter, out pos, out dir);
        Blast blast = Instantiate(BaseBlast);
        blast.m_owner = OwnerCharacter;
        if (ParentToShootTransform) blast.Shoot(transform, pos, dir, BlastLifespan);
        else blast.Shoot(pos, dir, BlastLifespan);
    }
}

// Shows the bow's loaded arrow on the shot.
public class ShootProjectileAmmoVisuals : Effect
{
    public GameObject ShotVisual;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        WeaponLoadout loadout = ((ProjectileWeapon)OwnerCharacter.CurrentWeapon).Loadout;
        ShotVisual = Instantiate(loadout.m_loadedVisual.gameObject, transform);
    }
}

// Places an item beside the affected character.
public class Summon : Effect
{
    public int SummonedItemID;
    protected Transform[] m_lastSummonedObject;

    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        Transform at = _affectedCharacter.transform;
        m_lastSummonedObject = new[] { ItemManager.Instance.Spawn(SummonedItemID, at.position + at.forward, _affectedCharacter).transform };
    }
}

// A conjured weapon, held for SummonLifeSpan seconds.
public class RunicBlade : Summon
{
    public float SummonLifeSpan = 20f;
    public float LastLifeSpan;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        base.ActivateLocally(_affectedCharacter, _infos);
        LastLifeSpan = SummonLifeSpan;
        _affectedCharacter.CurrentWeapon = m_lastSummonedObject[0].GetComponent<Weapon>();
        Destroy(m_lastSummonedObject[0].gameObject, SummonLifeSpan);
    }
}

public class Projectile : MonoBehaviour
{
    public enum EndLifeMode { Normal, EnvironmentOnly }

    private bool m_firstUpdate;
    private Vector3 m_origin, m_velocity;
    private float m_endTime, m_lifespan;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vector3 _pos, Vector3 _dir, float _force, float _lifespan)
    {
        transform.position = m_origin = _pos;
        m_velocity = _dir.normalized * _force;
        m_lifespan = _lifespan;
        m_firstUpdate = true;
    }

    // The first update places the projectile at its origin and starts its life, later ones fly it until its life ends.
    private void Update()
    {
        if (m_firstUpdate) { m_firstUpdate = false; transform.position = m_origin; m_endTime = Time.time + m_lifespan; return; }
        if (m_endTime <= 0f) return;
        transform.position = transform.position + m_velocity * Time.deltaTime;
        if (Time.time >= m_endTime) { m_endTime = 0f; Destroy(gameObject); }
    }
}

// Hits the hitboxes within Radius, other than its caster's, on shoot and every RefreshTime while its lifespan lasts, then
// stays for its explosion FX plus AddedTimeForFX.
public class Blast : MonoBehaviour
{
    public float Radius = 1f, RefreshTime, AddedTimeForFX;
    public List<Character> Affected = new List<Character>();
    internal Character m_owner;
    private float m_shotTime, m_lifespan, m_nextRefresh;
    private bool m_shot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vector3 _pos, Vector3 _dir, float _lifespan) { Launch(_pos, _dir, _lifespan); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Transform _parent, Vector3 _pos, Vector3 _dir, float _lifespan)
    {
        transform.SetParent(_parent, true);
        Launch(_pos, _dir, _lifespan);
    }

    private void Launch(Vector3 pos, Vector3 dir, float lifespan)
    {
        transform.position = pos;
        if (dir.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(dir);
        m_shotTime = Time.time;
        m_lifespan = lifespan;
        m_shot = true;
        Transform fx = transform.Find("ExplosionFX");
        ParticleSystem ps = fx ? fx.GetComponent<ParticleSystem>() : null;
        Destroy(gameObject, Mathf.Max(lifespan, (ps ? ps.main.duration : 0f) + AddedTimeForFX));
        foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) p.Play(false);
        Refresh();
    }

    private void Refresh()
    {
        m_nextRefresh = Time.time + RefreshTime;
        List<Hitbox> hits = new List<Hitbox>();
        foreach (Collider c in Physics.OverlapSphere(transform.position, Radius, Global.HitboxMask))
        {
            Hitbox h = c.GetComponent<Hitbox>();
            if (h && h.OwnerChar != m_owner && !hits.Contains(h)) hits.Add(h);
        }
        AffectHit(hits);
    }

    private void Update()
    {
        if (m_shot && RefreshTime > 0f && Time.time < m_shotTime + m_lifespan && Time.time >= m_nextRefresh - 1e-4f) Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void AffectHit(List<Hitbox> _hitTargets)
    {
        foreach (Hitbox h in _hitTargets) if (h && h.OwnerChar) Affected.Add(h.OwnerChar);
    }
}
