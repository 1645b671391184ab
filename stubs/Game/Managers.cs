// Stand-in for the game's managers: characters, world items, prefabs, level loading, globals and audio.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterManager
{
    public static CharacterManager Instance;
    public Dictionary<string, Character> Characters = new Dictionary<string, Character>();

    public Character GetCharacter(string _uid)
    {
        Character c;
        return _uid != null && Characters.TryGetValue(_uid, out c) ? c : null;
    }
}

public class ItemManager
{
    public static ItemManager Instance;
    public Dictionary<string, Item> WorldItems = new Dictionary<string, Item>();
    private static int s_nextUID;

    // Queued: the item goes at the end of the frame and leaves WorldItems then.
    public void DestroyItem(string _uid)
    {
        Item item;
        if (WorldItems.TryGetValue(_uid, out item) && item) UnityEngine.Object.Destroy(item.gameObject);
    }

    public static ItemVisual GetVisuals(int _itemID)
    {
        Item prefab = ResourcesPrefabManager.Instance != null ? ResourcesPrefabManager.Instance.GetItemPrefab(_itemID) : null;
        Transform visual = prefab ? prefab.GetItemVisual() : null;
        return visual ? visual.GetComponent<ItemVisual>() : null;
    }

    internal static string NewUID() { return "u" + (++s_nextUID).ToString("D11"); }

    // A copy of the item prefab in the world, with its visual; a trap is placed.
    internal Item Spawn(int itemID, Vector3 position, Character owner)
    {
        Item item = UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(itemID), position, Quaternion.identity);
        item.UID = NewUID();
        item.SourceCharacter = owner;
        WorldItems[item.UID] = item;
        DeployableTrap trap = item as DeployableTrap;
        if (trap) trap.StartInit();
        else item.ShowVisual();
        return item;
    }
}

// The prefabs, kept inactive under Content's holder.
public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance;
    public Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();
    public Dictionary<string, StatusEffect> StatusEffectPrefabs = new Dictionary<string, StatusEffect>();

    public Item GetItemPrefab(int _itemID)
    {
        Item i;
        return ItemPrefabs.TryGetValue(_itemID, out i) ? i : null;
    }

    public StatusEffect GetStatusEffectPrefab(string _identifier)
    {
        StatusEffect s;
        return _identifier != null && StatusEffectPrefabs.TryGetValue(_identifier, out s) ? s : null;
    }
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance;
    public bool IsOverallLoadingDone;

    public static event Action OnOverallLoadingDone;

    internal void FinishLoading()
    {
        IsOverallLoadingDone = true;
        if (OnOverallLoadingDone != null) OnOverallLoadingDone();
    }
}

public static class Global
{
    public const int HitboxLayer = 9;
    public static GlobalAudioManager AudioManager;
    // Walls are plain colliders on the default layer; hurtboxes sit on their own layer.
    public static int LargeEnvironmentMask = 1 << 0;
    public static int HitboxMask = 1 << HitboxLayer;
}

public class GlobalAudioManager : MonoBehaviour
{
    public enum Sounds
    {
        None,
        SFX_SKILL_RuneMagic,
        Amplification,
        Steel_BlockAttempt_Evolve_Pull_In,
        Steel_ManifestedBlade_PairBone_In,
        Steel_BlockAttempt_Evolve_Pull_Out,
        Steel_ManifestedBlade_PairBone_Out,
        CS_GolemShielded_ShieldImpact_01,
        CS_GolemShielded_ShieldImpact_02,
        CS_GolemShielded_ShieldImpact_03,
        CS_GolemShielded_ShieldImpact_04,
    }

    // Every sound played, in order.
    public List<Sounds> Played = new List<Sounds>();

    public SplitableSoundSource PlaySoundAndFollow(Sounds _sound, Transform _follow, float _delay, float _volume, float _pitch, float _minPitch, float _maxPitch)
    {
        return Play(_sound, _follow, _follow.position, _volume);
    }

    public SplitableSoundSource PlaySoundAtPosition(Sounds _sound, Vector3 _position, float _delay, float _volume, float _pitch, float _minPitch, float _maxPitch)
    {
        return Play(_sound, null, _position, _volume);
    }

    // One source per listener (one listener here), following the transform or left at the position for a few seconds.
    private SplitableSoundSource Play(Sounds sound, Transform follow, Vector3 position, float volume)
    {
        Played.Add(sound);
        GameObject go = new GameObject("Sound_" + sound);
        if (follow) go.transform.SetParent(follow, false);
        else Destroy(go, 5f);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.volume = volume;
        source.Play();
        SplitableSoundSource s = new SplitableSoundSource();
        s.RealSoundsPerListener.Add(0, source);
        return s;
    }
}

public class SplitableSoundSource
{
    public SortedList<int, AudioSource> RealSoundsPerListener = new SortedList<int, AudioSource>();

    public void StopSound()
    {
        foreach (AudioSource a in RealSoundsPerListener.Values)
            if (a) { a.Stop(); UnityEngine.Object.Destroy(a.gameObject); }
    }
}
