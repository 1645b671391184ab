// Stand-in for the game's start-up and level loading, host side: the example and the tests drive the stand-in world through it.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameWorld
{
    private static int s_nextCharacter;

    // The managers, globals and content once, then the first scene.
    public static void Start(string scene)
    {
        if (ItemManager.Instance == null)
        {
            GameObject managers = new GameObject("GameManagers");
            Object.DontDestroyOnLoad(managers);
            NetworkLevelLoader.Instance = managers.AddComponent<NetworkLevelLoader>();
            Global.AudioManager = managers.AddComponent<GlobalAudioManager>();
            CharacterManager.Instance = new CharacterManager();
            ItemManager.Instance = new ItemManager();
            ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
            Content.Build(ResourcesPrefabManager.Instance);
        }
        NetworkLevelLoader.Instance.IsOverallLoadingDone = false;
        SceneManager.LoadScene(scene);
        NetworkLevelLoader.Instance.FinishLoading();
    }

    // Loading starts, the scene changes and one frame runs while loading, then loading is done.
    public static void LoadScene(string scene)
    {
        NetworkLevelLoader.Instance.IsOverallLoadingDone = false;
        SceneManager.LoadScene(scene);
        FrameLoop.Tick();
        NetworkLevelLoader.Instance.FinishLoading();
    }

    public static Character SpawnCharacter(string name, Vector3 position, bool localPlayer, bool ai)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        // Players stay across level loads; everything else belongs to its scene.
        if (!ai) Object.DontDestroyOnLoad(go);
        Character c = go.AddComponent<Character>();
        c.Name = name;
        c.UID = new UID("c" + (++s_nextCharacter).ToString("D11"));
        c.IsLocalPlayer = localPlayer;
        c.IsAI = ai;
        c.Faction = ai ? Character.Factions.Bandits : Character.Factions.Player;
        c.TargetingSystem = new TargetingSystem(c, ai ? Character.Factions.Player : Character.Factions.Bandits);
        if (!ai) c.OwnerPlayerSys = new PlayerSystem();
        c.Stats = go.AddComponent<CharacterStats>();
        c.Stats.m_character = c;
        c.StatusEffectMngr = go.AddComponent<StatusEffectManager>();
        c.Inventory = go.AddComponent<CharacterInventory>();
        c.Inventory.m_character = c;
        GameObject skills = new GameObject("Skills");
        skills.transform.SetParent(go.transform, false);
        c.Inventory.SkillKnowledge = skills.AddComponent<CharacterSkillKnowledge>();
        go.AddComponent<DetectabilityEmitter>();
        GameObject hurtbox = new GameObject("Hurtbox");
        hurtbox.layer = Global.HitboxLayer;
        hurtbox.transform.SetParent(go.transform, false);
        hurtbox.transform.localPosition = Vector3.up * 0.9f;
        hurtbox.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
        hurtbox.AddComponent<Hitbox>();
        hurtbox.AddComponent<LockingPoint>();
        CharacterManager.Instance.Characters[c.UID.Value] = c;
        return c;
    }

    // As the game drops or places an item: a copy of the prefab with a UID, in WorldItems; a trap is placed (StartInit).
    public static Item SpawnItem(int itemID, Vector3 position, Character owner)
    {
        return ItemManager.Instance.Spawn(itemID, position, owner);
    }
}
