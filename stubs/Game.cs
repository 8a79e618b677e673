// A plain stand-in for the game's own classes that SyvoTra touches: the ballista (Turret), its
// bolts, characters, items, chests and the networked object data. Only the plain work that the
// plug-in's jobs need is done, with one peer and no network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public long m_owner;

    public bool GetBool(string name, bool defaultValue) => values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;

    public int GetInt(string name, int defaultValue) => values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;

    public string GetString(string name, string defaultValue) => values.TryGetValue(name, out object v) && v is string s ? s : defaultValue;

    public void Set(string name, bool value) => values[name] = value;

    public void Set(string name, int value) => values[name] = value;

    public void Set(string name, string value) => values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This peer's id; a ZDO whose owner is another id belongs to another peer.</summary>
    public static long m_localPeer = 1;

    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO { m_owner = m_localPeer };

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo.m_owner == m_localPeer;

    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership() => m_zdo.m_owner = m_localPeer;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center,
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters,
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public float m_health = 100f;

    private void Awake()
    {
        s_characters.Add(this);
        gameObject.layer = LayerMask.NameToLayer("character");
        gameObject.AddComponent<SphereCollider>().center = Vector3.up;
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public bool IsTamed() => m_tamed;

    public Faction GetFaction() => IsPlayer() || m_tamed ? Faction.Players : m_faction;

    public bool IsDead() => m_health <= 0f;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    /// <summary>
    /// The game's Character.Damage takes a HitData, while this stub subtracts a plain amount from
    /// m_health, floored at zero.
    /// </summary>
    public void Damage(float damage) => m_health = Math.Max(0f, m_health - damage);
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();

    public string m_lastMessage;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The game shows this message on the HUD, while this stub only keeps the text in m_lastMessage
    /// and writes it to the console, ignoring the type, amount, icon and flag.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool x)
    {
        m_lastMessage = msg;
        Console.WriteLine("[" + name + "] " + msg);
    }
}

public class Player : Humanoid
{
    public override bool IsPlayer() => true;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

/// <summary>Items are counted and taken by their shared name, as a player sees them.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    /// <summary>A stack of the prefab's item.</summary>
    public void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        m_items.Add(new ItemDrop.ItemData { m_shared = data.m_shared, m_stack = amount, m_dropPrefab = prefab });
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    public int CountItems(string name) => m_items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_items.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_items.Remove(item);
        }
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

/// <summary>The game's item prefabs by name, with the vanilla ones that SyvoTra uses.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        GameObject trophy = AddItem("TrophySkeleton", "$item_trophy_skeleton");
        var model = new GameObject("attach");
        model.transform.SetParent(trophy.transform);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "skeleton_head" };
        var material = new Material(Shader.Find("Standard")) { name = "skeleton", mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, true) };
        material.SetTexture("_BumpMap", new Texture2D(256, 256, TextureFormat.RGBA32, true));
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        model.AddComponent<LODGroup>();
        foreach (string bolt in Turret.s_bolts) AddItem(bolt, "$item_" + bolt.ToLowerInvariant());
        // Jotunn tells the mods once the vanilla prefabs exist.
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    private void OnDestroy() => instance = null;

    private GameObject AddItem(string prefabName, string itemName)
    {
        var prefab = new GameObject(prefabName);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = itemName;
        data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), Vector2.zero) };
        data.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
}

/// <summary>
/// The vanilla ballista. Its methods that SyvoTra patches are kept from being inlined, as the
/// game's runtime would not inline them either.
/// </summary>
public class Turret : MonoBehaviour
{
    internal static readonly string[] s_bolts = { "TurretBolt", "TurretBoltWood", "TurretBoltFlametal", "TurretBoltBloodgold" };

    public string m_name = "$piece_turret";
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public float m_viewDistance = 30f;
    public float m_horizontalAngle = 50f;
    public float m_turnRate = 22f;
    public float m_noTargetScanRate = 10f;
    public float m_attackCooldown = 2f;
    public float m_shootSpeed = 60f;
    public int m_maxAmmo = 40;
    public int m_maxConfigTargets = 1;
    public Character m_target;
    public GameObject m_eye;
    public List<ItemDrop> m_allowedAmmo = new List<ItemDrop>();
    public ItemDrop m_defaultAmmo;

    private ZNetView m_nview;
    private float m_cooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_eye = new GameObject("eye");
        m_eye.transform.SetParent(transform);
        m_eye.transform.localPosition = Vector3.up * 1.5f;
        m_allowedAmmo = s_bolts.Select(b => ObjectDB.instance.GetItemPrefab(b).GetComponent<ItemDrop>()).ToList();
        m_defaultAmmo = m_allowedAmmo[0];
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateTarget(dt);
        UpdateTurretRotation();
        m_cooldown -= dt;
        if (m_target != null && GetAmmo() > 0 && m_cooldown <= 0f)
        {
            m_cooldown = m_attackCooldown;
            ShootProjectile();
        }
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt("ammo", 0);

    public string GetAmmoType() => m_nview.GetZDO().GetString("ammoType", "");

    private bool InView(Character c) => !c.IsDead() && Vector3.Distance(m_eye.transform.position, c.GetCenterPoint()) <= m_viewDistance;

    /// <summary>A living target in view is kept; else the nearest character in view that it may shoot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(float dt)
    {
        if (m_target != null && InView(m_target)) return;
        m_target = Character.GetAllCharacters().Where(c => InView(c) && (c.IsPlayer() ? m_targetPlayers : !c.IsTamed() || m_targetTamed))
            .OrderBy(c => Vector3.Distance(m_eye.transform.position, c.GetCenterPoint())).FirstOrDefault();
    }

    /// <summary>The stand-in draws nothing and aims each bolt at its target, so there is nothing to turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTurretRotation()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        ItemDrop ammo = m_allowedAmmo.FirstOrDefault(a => a.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (ammo == null || GetAmmo() >= m_maxAmmo || (GetAmmo() > 0 && GetAmmoType() != ammo.name)) return false;
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_nview.GetZDO().Set("ammo", GetAmmo() + 1);
        m_nview.GetZDO().Set("ammoType", ammo.name);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\nAmmo: " + GetAmmo() + " / " + m_maxAmmo + " " + GetAmmoType();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        m_nview.GetZDO().Set("ammo", GetAmmo() - 1);
        Vector3 from = m_eye.transform.position;
        var bolt = new GameObject(GetAmmoType() + "_projectile").AddComponent<Projectile>();
        bolt.transform.position = from;
        bolt.Setup((m_target.GetCenterPoint() - from).normalized * m_shootSpeed);
    }
}

/// <summary>A bolt in flight: it hits the first collider on its way, and one whose hit is skipped flies on.</summary>
public class Projectile : MonoBehaviour
{
    public float m_damage = 25f;
    public float m_ttl = 4f;

    private Vector3 m_vel;
    private readonly HashSet<Collider> m_passed = new HashSet<Collider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity) => m_vel = velocity;

    private void FixedUpdate()
    {
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * Time.deltaTime;
        transform.position = to;
        while (!gameObject.destroyed)
        {
            var hit = FindObjectsOfType<Collider>().Where(c => c.enabled && !m_passed.Contains(c))
                .Select(c => (collider: c, at: c.Cross(from, to))).Where(h => h.at >= 0f).OrderBy(h => h.at).FirstOrDefault();
            if (hit.collider == null) break;
            m_passed.Add(hit.collider);
            OnHit(hit.collider, from + (to - from) * hit.at, false, Vector3.up);
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f && !gameObject.destroyed) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        collider.GetComponentInParent<Character>()?.Damage(m_damage);
        Destroy(gameObject);
    }
}
