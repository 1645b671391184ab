// Stand-in for the game's items: Item and its kinds, traps, loadouts, item visuals and imbues.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectSynchronizer : MonoBehaviour
{
    public Character SourceCharacter;
}

public class Item : EffectSynchronizer
{
    public int ItemID;
    public string UID;
    public Sprite ItemIcon;
    internal string m_name;
    internal Transform m_visualPrefab;
    private ItemVisual m_currentVisual;

    public string Name { get { return m_name; } }
    public ItemVisual CurrentVisual { get { return m_currentVisual; } }

    public Transform GetItemVisual() { return m_visualPrefab; }

    public string ToShortString() { return ItemID + "_" + UID; }

    // The raw name: ID, name without spaces, the start of the UID.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (string.IsNullOrEmpty(UID)) return;
        name = ItemID + "_" + m_name.Replace(" ", "") + "_" + (UID.Length > 10 ? UID.Substring(0, 10) : UID);
    }

    // The visual shown in the world, a copy of the visual prefab.
    internal void ShowVisual()
    {
        if (!m_currentVisual && m_visualPrefab)
            m_currentVisual = Instantiate(m_visualPrefab.gameObject, transform).GetComponent<ItemVisual>();
    }

    private void OnDestroy()
    {
        Item i;
        if (ItemManager.Instance != null && UID != null && ItemManager.Instance.WorldItems.TryGetValue(UID, out i) && ReferenceEquals(i, this))
            ItemManager.Instance.WorldItems.Remove(UID);
    }
}

public class Weapon : Item
{
    // An imbue takes hold: the weapon's visual in the world takes the imbue's particles.
    public ImbueStack Imbue()
    {
        ImbueStack stack = new ImbueStack();
        if (CurrentVisual) CurrentVisual.AddImbueFX(stack, this);
        return stack;
    }
}

public class ProjectileWeapon : Weapon
{
    public WeaponLoadout Loadout { get { return GetComponentInChildren<WeaponLoadout>(true); } }
}

public class Ammunition : Item { }

public class DeployableTrap : Item
{
    public bool IsActivatingAndPendingDestroy;

    // Placing the trap shows it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartInit() { ShowVisual(); }
}

public class WeaponLoadout : MonoBehaviour
{
    internal ItemVisual m_loadedVisual = null; // what the loaded arrow shows; nothing here loads one
    internal int m_loadedItemID = -1;
}

public class WeaponLoadoutItem : WeaponLoadout { }

public class ImbueStack
{
    public Transform ImbueFX;
    public ParticleSystem[] ParticleSystems;
}

public class ItemVisual : MonoBehaviour
{
    // The imbue's particles, copied onto the visual.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddImbueFX(ImbueStack _newStack, Weapon _weapon)
    {
        _newStack.ImbueFX = Instantiate(Content.ImbueFX, transform).transform;
        _newStack.ParticleSystems = _newStack.ImbueFX.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem ps in _newStack.ParticleSystems) ps.Play();
    }
}

public class WeaponTrail : MonoBehaviour { }

public class TrapTrigger : MonoBehaviour { }

public class VFXSystem : MonoBehaviour { }
