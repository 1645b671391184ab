// Stand-in for the game's content: blank placeholder prefabs with the children and components the mod looks up, kept inactive across loads.
using System.Collections.Generic;
using UnityEngine;

public static class Content
{
    public static Transform Holder;
    public static GameObject ImbueFX;
    private static readonly Dictionary<string, Blast> s_blasts = new Dictionary<string, Blast>();
    private static readonly Dictionary<string, Projectile> s_projectiles = new Dictionary<string, Projectile>();

    // Placeholder blast and projectile prefabs by name, made on first use (after GameWorld.Start).
    public static Blast GetBlast(string name)
    {
        Blast b;
        if (!s_blasts.TryGetValue(name, out b))
        {
            s_blasts[name] = b = Node(name, null).AddComponent<Blast>();
            PS("ProjectileFX", b.transform);
            PS("Flash", b.transform);
        }
        return b;
    }

    public static Projectile GetProjectile(string name)
    {
        Projectile p;
        if (!s_projectiles.TryGetValue(name, out p))
        {
            s_projectiles[name] = p = Node(name, null).AddComponent<Projectile>();
            PS("ProjectileFX", p.transform);
            PS("Trail", p.transform);
            Node("Light", p.transform).AddComponent<Light>();
        }
        return p;
    }

    internal static void Build(ResourcesPrefabManager r)
    {
        GameObject holder = new GameObject("GamePrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        Holder = holder.transform;

        ImbueFX = Node("ImbueFX", null);
        PS("Sparks", ImbueFX.transform);
        PS("Glow", ImbueFX.transform);

        // Rune traps: both share one visual.
        GameObject trap = Node("RuneTrapVisual", null);
        trap.layer = 2;
        trap.AddComponent<ItemVisual>();
        trap.AddComponent<TrapTrigger>();
        trap.AddComponent<SphereCollider>().isTrigger = true;
        ParticleSystem.MainModule sparkles = PS("Sparkles", trap.transform).main;
        sparkles.startColor = new Color(0.3f, 0.6f, 1f, 1f);
        GameObject mesh = Node("RunicTrapVisual", trap.transform);
        mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        GameObject fx = Node("FX", mesh.transform);
        Material disc = new Material(Shader.Find("Particles/Additive"));
        disc.SetColor("_Color", new Color(0.4f, 1.2f, 3f, 1f));
        Node("mdl_fx_runeTrapEmitter", fx.transform).AddComponent<MeshRenderer>().sharedMaterial = disc;
        PS("Runes", fx.transform);
        AddItem<DeployableTrap>(r, 8000001, "Runic Trap", trap.transform);
        AddItem<DeployableTrap>(r, 8000002, "Runic Trap Amplified", trap.transform);

        GameObject sigil = Node("RuneSigilVisual", null);
        sigil.AddComponent<ItemVisual>();
        GameObject circle = Node("mdl_fx_magicCircle", Node("Sigil", sigil.transform).transform);
        circle.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(3.02f, 0f, 3.02f)) };
        circle.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Additive"));
        AddItem<Item>(r, 8000011, "Rune Sigil", sigil.transform);

        // The overcharge rune: a slow wave blast, and a flash.
        Item rune = AddItem<Item>(r, 8100210, "Overcharge Rune", null);
        Blast wave = Node("RunicOverchargeBlast", null).AddComponent<Blast>();
        wave.Radius = 6f;
        PS("Wave", wave.transform);
        ParticleSystem explosion = PS("ExplosionFX", wave.transform);
        ParticleSystem.MainModule em = explosion.main;
        em.duration = 2f;
        ParticleSystem fire = PS("NewFire", explosion.transform);
        ParticleSystem.MainModule fm = fire.main;
        fm.startLifetime = 2f;
        ParticleSystem.SizeOverLifetimeModule size = fire.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(1f, 1f)));
        AddShooter<ShootBlast>(rune.transform, "RunicOvercharge").BaseBlast = wave;
        Blast flash = Node("RunicFlashBlast", null).AddComponent<Blast>();
        flash.Radius = 1.5f;
        PS("Orb", flash.transform);
        AddShooter<ShootBlast>(rune.transform, "RunicFlash").BaseBlast = flash;

        // The sight-checked rune shooters, each with a plain bolt.
        Projectile bolt = Node("RuneBolt", null).AddComponent<Projectile>();
        AddShooter<ShootProjectile>(AddItem<Item>(r, 8100220, "Missile Rune", null).transform, "RunicMissiles").BaseProjectile = bolt;
        AddShooter<ShootProjectile>(AddItem<Item>(r, 8100230, "Cursed Orb Rune", null).transform, "RunicCursedOrbs").BaseProjectile = bolt;

        Item fal = AddItem<Item>(r, 8100240, "Fal Rune", null);
        Node("Summon", fal.transform).AddComponent<Summon>().SummonedItemID = 8000001;
        AddItem<Item>(r, 8205200, "Runic Prefix", null);
        Item conjure = AddItem<Item>(r, 8100100, "Runic Blade", null);
        Node("Summon", conjure.transform).AddComponent<RunicBlade>().SummonedItemID = 2100999;

        AddItem<Weapon>(r, 2000100, "Rune Sword", Blade("RuneSwordVisual"));
        AddItem<Weapon>(r, 2100999, "Runic Blade", Blade("RunicBladeVisual"));
        // A plain bow and arrow, the bases packs build on.
        GameObject bow = Node("BowVisual", null);
        bow.AddComponent<ItemVisual>();
        Node("mdl_bow", bow.transform).AddComponent<SkinnedMeshRenderer>();
        Node("Loadout", AddItem<ProjectileWeapon>(r, 2200000, "Simple Bow", bow.transform).transform).AddComponent<WeaponLoadoutItem>();
        GameObject arrow = Node("ArrowVisual", null);
        arrow.AddComponent<ItemVisual>();
        Node("mdl_arrow", arrow.transform).AddComponent<MeshRenderer>();
        AddItem<Ammunition>(r, 5200001, "Arrow", arrow.transform);

        AddStatus(r, "RunicBarrier", BarrierFX("RunicBarrierFX"), 0f);
        AddStatus(r, "RunicBarrierAmplified", BarrierFX("RunicBarrierAmplifiedFX"), 0f);
        Transform over = PS("RunicOverchargeFX", null).transform;
        ParticleSystem streaks = PS("Cyl", over);
        ParticleSystem.ShapeModule cyl = streaks.shape;
        cyl.radius = 0.6f;
        streaks.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        ParticleSystem.MainModule late = streaks.main;
        late.startDelay = 0.2f;
        ParticleSystem.MainModule glow = PS("Ember", over).main;
        glow.startColor = new Color(1f, 0.55f, 0.2f, 1f);
        PS("Flare", over);
        AddStatus(r, "RunicOvercharge", over, 0f);
        foreach (string id in new[] { "RunicSpeed", "RunicSpeedAmplified", "RunicStealth", "RunicStealthAmplified", "RunicTouch", "RunicTouchAmplified" })
        {
            Transform root = Node(id + "FX", null).transform;
            PS("Glow", root);
            ParticleSystem.MainModule sparks = PS("Sparks", root).main;
            if (id.StartsWith("RunicTouch")) sparks.simulationSpace = ParticleSystemSimulationSpace.World;
            if (id.StartsWith("RunicStealth")) Node("Light", root).AddComponent<Light>();
            AddStatus(r, id, root, 0f);
        }
        foreach (string id in new[] { "RunicTrap", "RunicTrapAmplified", "RunicPortalBlue", "RunicPortalOrange", "RunicPortalBlueAmplified", "RunicPortalOrangeAmplified" })
            AddStatus(r, id, null, 0f);
        AddStatus(r, "Disoriented", null, 10f);
        AddStatus(r, "Blinded", null, 10f);
        GameObject lantern = Node("LanternLight", AddStatus(r, "Runic Lantern Amplified", null, 0f).transform);
        Light light = lantern.AddComponent<Light>();
        light.intensity = 2f;
        light.range = 8f;
        lantern.AddComponent<StealthLight>();
    }

    private static GameObject Node(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent ? parent : Holder, false);
        return go;
    }

    private static ParticleSystem PS(string name, Transform parent) { return Node(name, parent).AddComponent<ParticleSystem>(); }

    private static T AddItem<T>(ResourcesPrefabManager r, int id, string name, Transform visual) where T : Item
    {
        T item = Node(id + "_" + name.Replace(" ", ""), null).AddComponent<T>();
        item.ItemID = id;
        item.m_name = name;
        item.m_visualPrefab = visual;
        item.ItemIcon = new Sprite { name = "tex_" + id };
        r.ItemPrefabs[id] = item;
        return item;
    }

    private static StatusEffect AddStatus(ResourcesPrefabManager r, string id, Transform fx, float lifespan)
    {
        StatusEffect s = Node(id, null).AddComponent<StatusEffect>();
        s.IdentifierName = id;
        s.Lifespan = lifespan;
        s.FXPrefab = fx;
        s.FxInstantiation = fx ? StatusEffect.FXInstantiationTypes.OnCharacter : StatusEffect.FXInstantiationTypes.None;
        s.StatusIcon = new Sprite { name = "icon_" + id };
        r.StatusEffectPrefabs[id] = s;
        return s;
    }

    private static T AddShooter<T>(Transform item, string branch) where T : Shooter
    {
        return Node("Shooter", Node(branch, item).transform).AddComponent<T>();
    }

    private static Transform Blade(string name)
    {
        GameObject v = Node(name, null);
        v.AddComponent<ItemVisual>();
        Node("LeftHand_Grip", v.transform).AddComponent<MeshRenderer>();
        GameObject trail = Node("Trail", v.transform);
        trail.AddComponent<MeshRenderer>();
        trail.AddComponent<WeaponTrail>();
        Node("Blade", v.transform).AddComponent<MeshRenderer>();
        return v.transform;
    }

    // A dome on the root, smoke and streaks to drop, embers bursting.
    private static Transform BarrierFX(string name)
    {
        Transform root = PS(name, null).transform;
        PS("SphereSmoke", root);
        PS("Cyl", root);
        ParticleSystem embers = PS("Ember", root);
        ParticleSystem.MainModule glow = embers.main;
        glow.startColor = new Color(1f, 0.55f, 0.2f, 1f);
        ParticleSystem.EmissionModule ember = embers.emission;
        ember.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)30) });
        return root;
    }
}
