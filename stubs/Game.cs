// Stand-in for the game's own classes: the scene and its prefabs, items and inventories, pieces and
// the hammer, characters, the player and its skills, the AI, the network view and its data, the
// inventory screen, the menu, the camera, chat, messages and localization. Each does the plain part
// that the plug-in and the host need, nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run and on every machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Legacy, Cloud }
}

public static class Utils
{
    /// <summary>The game's save folder (set by the host).</summary>
    public static string SaveDataPath;
    public static string persistantDataPath { get; set; }
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) { return SaveDataPath; }
    public static Camera GetMainCamera() { return Camera.main; }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; } = true;
    public static void Show() { Visible = true; }
    public static void Hide() { Visible = false; }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logUsage = true) { return Input.GetKeyDown(key); }
    public static bool GetKey(KeyCode key, bool logUsage = true) { return Input.GetKey(key); }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Localization
{
    private static Localization current;
    public static Localization instance { get { return current ?? (current = new Localization()); } }

    /// <summary>The game's words for the tokens that the world uses.</summary>
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Each $token is replaced by its word; an unknown one is shown in brackets.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : "[" + m.Value.Substring(1) + "]");
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i != null && i.name == name); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly long m_uid = DateTime.Now.Ticks;

    private void Awake() { instance = this; }
    public long GetUID() { return m_uid; }
    /// <summary>
    /// Returns Unity's Time.time, the seconds since play began, whereas the game's ZNet returns its
    /// network time, which is kept in step with the server.
    /// </summary>
    public double GetTimeSeconds() { return Time.time; }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None { get { return new ZDOID(0L, 0u); } }
}

/// <summary>The synced data of an object in the world.</summary>
public class ZDO
{
    private static uint lastId;
    public ZDOID m_uid = new ZDOID(1L, ++lastId);
    public long m_owner;
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
    private readonly Dictionary<string, long> longs = new Dictionary<string, long>();
    private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

    public float GetFloat(string name, float defaultValue = 0f) { return floats.TryGetValue(name, out float v) ? v : defaultValue; }
    public long GetLong(string name, long defaultValue = 0L) { return longs.TryGetValue(name, out long v) ? v : defaultValue; }
    public int GetInt(string name, int defaultValue = 0) { return ints.TryGetValue(name, out int v) ? v : defaultValue; }
    public void Set(string name, float value) { floats[name] = value; }
    public void Set(string name, long value) { longs[name] = value; }
    public void Set(string name, int value) { ints[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A copy placed in the world gets its own data.
    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public void ClaimOwnership() { if (m_zdo != null && ZNet.instance != null) m_zdo.m_owner = ZNet.instance.GetUID(); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>What was shown, oldest first: the host reads and empties it.</summary>
    public readonly List<KeyValuePair<MessageType, string>> m_shown = new List<KeyValuePair<MessageType, string>>();

    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) { m_shown.Add(new KeyValuePair<MessageType, string>(type, text)); }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>The lines that characters said, oldest first: the host reads and empties it.</summary>
    public readonly List<string> m_npcTexts = new List<string>();

    private void Awake() { instance = this; }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only the talker's name and the text are recorded; offset, distance, lifetime, topic and
        // size are ignored, whereas the game's Chat shows the text floating above the talker for
        // that lifetime.
        m_npcTexts.Add(talker.name + ": " + text);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) m_visible = !m_visible;
    }
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate() { UpdateMouseCapture(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

public class CraftingStation : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

[Serializable]
public class Attack
{
    public bool m_bowDraw;
    public bool m_requiresReload;
    public float m_attackStamina = 12f;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, OneHandedWeapon, Bow, Shield, Ammo, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() { return m_shared.m_icons[0]; }
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }
}

/// <summary>A grid of slots, each holding one stack.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height) { m_slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }

    /// <summary>Fills the stacks of that item, then free slots; adds nothing when it does not all fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = template.m_shared.m_maxStackSize;
        int room = m_inventory.Where(i => i.m_shared.m_name == template.m_shared.m_name).Sum(i => max - i.m_stack) + (m_slots - m_inventory.Count) * max;
        if (amount > room) return false;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == template.m_shared.m_name))
        {
            int put = Math.Min(amount, max - stack.m_stack);
            stack.m_stack += put;
            amount -= put;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, max);
            item.m_durability = item.m_shared.m_maxDurability;
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Takes that many of an item by name, from any of its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, stack.m_stack);
            RemoveItem(stack, take);
            amount -= take;
        }
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public Inventory m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public RectTransform m_crafting;
    public TMP_Text m_recipeDecription;
    public Button m_craftButton;
    private Animator m_animator;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return instance != null && instance.m_animator.GetBool("visible"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(object container, int activeGroup = 1) { m_animator.SetBool("visible", true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_animator.SetBool("visible", false);
        SetupDragItem(null, null, 1);
    }

    /// <summary>What the mouse holds: a stack (or part of it) of an inventory.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    // A plain click picks the stack up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (mod == InventoryGrid.Modifier.Select && item != null && m_dragItem == null) SetupDragItem(item, grid.m_inventory, item.m_stack);
    }

    // A right click equips the item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.EquipItem(item);
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public float GetTotalDamage() { return m_blunt; }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_staggerMultiplier;
    public int m_statusEffectHash;
    public float m_backstabBonus = 1f;
    public bool m_blockable;
    public Vector3 m_dir;
    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() { return m_attacker; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Pickaxes, Unarmed, Crossbows }

    /// <summary>The level that one raise with a factor of 1 adds.</summary>
    public const float LevelPerRaise = 0.05f;
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        // Each raise adds a flat 0.05 × factor here, capped at 100, so two raises at factor 1 give
        // level 0.1. The game's Skills instead fills an accumulator and raises the level when it
        // reaches a requirement that grows with the level.
        m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + LevelPerRaise * factor);
    }

    public float GetSkillLevel(SkillType skill) { return m_levels.TryGetValue(skill, out float level) ? level : 0f; }
}

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_regenAllHPTime = 3600f;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor = 1f;
    private float m_staggerUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return Localization.instance.Localize(m_name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() { return Localization.instance.Localize(m_name); }

    public virtual bool IsPlayer() { return false; }
    public bool IsDead() { return m_health <= 0f; }
    public virtual bool IsBlocking() { return false; }
    public virtual Skills GetSkills() { return null; }
    public float GetSkillLevel(Skills.SkillType skill) { return GetSkills() != null ? GetSkills().GetSkillLevel(skill) : 0f; }
    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.6f; }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { transform.rotation = Quaternion.LookRotation(dir); }

    /// <summary>A guard that is up takes a blockable hit; anything else hurts and pushes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Here a raised guard stops every blockable hit outright and costs nothing; in the game,
        // blocking spends stamina, and damage beyond the block power still gets through.
        if (IsBlocking() && hit.m_blockable)
        {
            GetSkills()?.RaiseSkill(Skills.SkillType.Blocking, 1f);
            return;
        }
        m_health -= hit.m_damage.GetTotalDamage();
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.velocity = body.velocity + hit.m_dir.normalized * hit.m_pushForce;
        if (hit.m_staggerMultiplier > 0f) Stagger(hit.m_dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection) { m_staggerUntil = Time.time + 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() { return Time.time < m_staggerUntil; }
}

/// <summary>Every 2 s it hits an enemy local player within 3 m.</summary>
public class BaseAI : MonoBehaviour
{
    private float m_nextHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b) { return a.IsPlayer() != b.IsPlayer(); }

    private void Update()
    {
        Character self = GetComponent<Character>();
        Player player = Player.m_localPlayer;
        if (self == null || player == null || Time.time < m_nextHit) return;
        m_nextHit = Time.time + 2f;
        Vector3 toPlayer = player.transform.position - transform.position;
        if (toPlayer.magnitude > 3f || !IsEnemy(self, player)) return;
        var hit = new HitData { m_pushForce = 10f, m_staggerMultiplier = 1f, m_blockable = true, m_dir = toPlayer.normalized };
        hit.m_damage.m_blunt = 10f;
        hit.SetAttacker(self);
        player.RPC_Damage(0L, hit);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    public ItemDrop.ItemData LeftItem { get { return m_leftItem; } }
    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    /// <summary>A shield goes to the left hand, anything else to the right.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        bool left = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        ItemDrop.ItemData old = left ? m_leftItem : m_rightItem;
        if (old != null) old.m_equipped = false;
        if (left) m_leftItem = item; else m_rightItem = item;
        item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public float m_walkSpeed = 2f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 8f;
    public long m_playerID = 7;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private bool m_blocking;
    private float m_attackUntil;
    private bool m_swingPending;
    private float m_drawStart = -1f;
    private float m_reload;
    private bool m_loaded;

    public override bool IsPlayer() { return true; }
    public override bool IsBlocking() { return m_blocking; }
    public override Skills GetSkills() { return GetComponent<Skills>(); }
    public long GetPlayerID() { return m_playerID; }
    public float GetStaminaPercentage() { return m_stamina / m_maxStamina; }
    public bool InAttack() { return Time.time < m_attackUntil || m_drawStart >= 0f; }
    public bool IsWeaponLoaded() { return m_loaded; }
    public float GetAttackDrawPercentage() { return m_drawStart < 0f ? 0f : Mathf.Clamp01(Time.time - m_drawStart); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // amount and icon are dropped here, whereas the game's Player.Message passes them on to
        // MessageHud.ShowMessage.
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return !Menu.IsVisible(); }

    /// <summary>Known once the player has seen every material; buildable when the inventory holds them all.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            string material = r.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.IsKnown ? !m_knownMaterial.Contains(material) : m_inventory.CountItems(material) < r.m_amount) return false;
        }
        return true;
    }

    /// <summary>The hammer's placement: a known piece whose materials are in the inventory.</summary>
    public GameObject PlacePiece(Piece piece, Vector3 position)
    {
        if (!HaveRequirements(piece, RequirementMode.IsKnown)) { Message(MessageHud.MessageType.Center, "Unknown piece"); return null; }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing: " + string.Join(", ", piece.m_resources.Select(r => Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name) + " x" + r.m_amount)));
            return null;
        }
        foreach (Piece.Requirement r in piece.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return Instantiate(piece.gameObject, position, Quaternion.identity);
    }

    public void RemovePiece(Piece piece)
    {
        // The piece is destroyed with nothing given back; in the game, removing a piece with the
        // hammer drops its recoverable materials.
        if (piece.m_canBeRemoved) Destroy(piece.gameObject);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    /// <summary>Moves along the look direction, swings, guards, draws, reloads and shoots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        transform.position = transform.position + transform.rotation * movedir * (m_walkSpeed * Time.deltaTime);
        m_blocking = blockHold;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return;
        Attack kind = weapon.m_shared.m_attack;
        if (kind.m_bowDraw)
        {
            if (attack && m_drawStart < 0f) m_drawStart = Time.time;
            else if (!attackHold && m_drawStart >= 0f) { m_drawStart = -1f; Shoot(weapon); }
        }
        else if (kind.m_requiresReload && !m_loaded)
        {
            if (attackHold && (m_reload += Time.deltaTime) >= 2f) { m_loaded = true; m_reload = 0f; }
        }
        else if (attack && !InAttack())
        {
            if (kind.m_requiresReload) { m_loaded = false; Shoot(weapon); return; }
            m_attackUntil = Time.time + 0.8f;
            m_swingPending = true;
            m_stamina = Mathf.Max(0f, m_stamina - kind.m_attackStamina);
            if (weapon.m_shared.m_useDurability) weapon.m_durability -= 1f;
        }
    }

    // One shot takes one matching ammunition.
    private void Shoot(ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = m_inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
        if (ammo == null) return;
        m_inventory.RemoveItem(ammo, 1);
        m_attackUntil = Time.time + 0.3f;
        GetSkills().RaiseSkill(weapon.m_shared.m_skillType, 1f);
    }

    private void Update()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            transform.position = transform.position + body.velocity * Time.deltaTime;
            body.velocity = body.velocity * Mathf.Max(0f, 1f - 5f * Time.deltaTime);
        }
        if (m_swingPending && Time.time >= m_attackUntil)
        {
            m_swingPending = false;
            bool inReach = Resources.FindObjectsOfTypeAll<Character>().Any(c => c != this && c.gameObject.activeInHierarchy
                && (c.transform.position - transform.position).magnitude <= 2.5f);
            if (inReach) GetSkills().RaiseSkill(GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Unarmed, 1f);
        }
        if (!InAttack()) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        if (this != m_localPlayer) return;
        bool input = TakeInput();
        SetControls(input && ZInput.GetKey(KeyCode.W) ? Vector3.forward : Vector3.zero, false, false, false, false, false, false, false, false, false, false);
    }
}
