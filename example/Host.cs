/*
 * Drives a headless session around the TrainingDummy plug-in from text commands. The constructor
 * points the loader's paths at the given BepInEx folder and attaches each attributed plug-in class
 * of that assembly to a manager object. It then builds the game's singletons and an inventory
 * screen, and creates the local player with a hammer, plus a workbench if that prefab exists. Do
 * hands each command to Act, calls Engine.Frame once, then drains the HUD and chat queues, so one
 * reply holds the action's own result plus every message raised by the action or that frame. Log
 * gathers every log line through the static listener event until Dispose unsubscribes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>The host's part: the loader creates the plug-in, the world runs 30 frames a second
    /// whenever time passes, and each action of the player is played as the game would.</summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// The length of one frame step: 30 steps make one second, used for the single frame after
        /// each action and for the loops in Run.
        /// </summary>
        private const float FrameSeconds = 1f / 30f;
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public readonly List<string> Log = new List<string>();
        public readonly Player Player;
        public GameObject Dummy;
        private readonly GameObject loader;
        private readonly GameObject scene;
        private readonly InventoryGui inventoryGui;

        /// <param name="root">The BepInEx folder.</param>
        /// <param name="prefabs">A change to the game's prefabs before the scene wakes.</param>
        public Host(string root, Action<List<GameObject>> prefabs = null)
        {
            Paths.BepInExRootPath = root;
            // Null makes Paths.ConfigPath fall back to <root>/config, so each plug-in's .cfg is
            // read and written under the given folder.
            Paths.ConfigPath = null;
            // Saves and data sit beside the BepInEx folder: a root of /game/BepInEx gives
            // /game/saves and /game/data.
            Utils.SaveDataPath = Path.Combine(Path.GetDirectoryName(root), "saves");
            Utils.persistantDataPath = Path.Combine(Path.GetDirectoryName(root), "data");
            // Subscribed before any plug-in exists, so lines logged while the plug-ins are
            // constructed and woken already land in Log.
            ManualLogSource.Listeners += Log.Add;

            // The loader: every plug-in class of the plug-in's assembly on its manager object.
            loader = new GameObject("BepInEx_Manager");
            // The attribute filter is needed because BaseUnityPlugin's constructor reads
            // BepInPlugin for its log name and config file; each match becomes one component on
            // the manager object.
            foreach (Type type in Assembly.Load("TrainingDummy").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                loader.AddComponent(type);

            // Words are copied before anything is built so that tokens already resolve when
            // localized; a key given twice keeps its last word.
            foreach (KeyValuePair<string, string> word in GameAssets.Words) Localization.instance.m_words[word.Key] = word.Value;
            List<GameObject> all = GameAssets.Load();
            // The optional callback may edit, add or remove prefabs in the shared list before
            // ObjectDB and ZNetScene copy from it.
            prefabs?.Invoke(all);
            new GameObject("_ZNet", typeof(ZNet));
            new GameObject("_ObjectDB", typeof(ObjectDB)).GetComponent<ObjectDB>().m_items.AddRange(all.Where(p => p.GetComponent<ItemDrop>() != null));
            scene = new GameObject("_ZNetScene");
            // Kept inactive so that ZNetScene.Awake, which indexes m_prefabs by name hash, runs
            // only at SetActive(true), after the list is filled. On an active object, Awake would
            // run inside AddComponent with an empty list, and every GetPrefab would return null.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(all);
            scene.SetActive(true);

            new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
            new GameObject("_GameMenu", typeof(Menu), typeof(MessageHud), typeof(Chat));
            inventoryGui = InventoryScreen();

            var playerObject = new GameObject("Player", typeof(Player), typeof(Skills), typeof(Rigidbody));
            Player = playerObject.GetComponent<Player>();
            // This is what lets the player's Update steer from the W key, lets BaseAI target it
            // and lets a right click on the inventory screen equip through it.
            Player.m_localPlayer = Player;
            inventoryGui.m_playerGrid.m_inventory = Player.GetInventory();
            Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
            // The bench stands 3 m along the x axis and is skipped when no piece_workbench prefab
            // was loaded.
            if (bench != null) Object.Instantiate(bench, new Vector3(3f, 0f, 0f), Quaternion.identity);
            Engine.Frame(FrameSeconds);
        }

        // The inventory screen: its animator, the player's grid and the crafting panel.
        private static InventoryGui InventoryScreen()
        {
            var go = new GameObject("InventoryGui", typeof(RectTransform), typeof(Animator), typeof(InventoryGui));
            var gui = go.GetComponent<InventoryGui>();
            gui.m_playerGrid = new GameObject("PlayerGrid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            gui.m_playerGrid.transform.SetParent(go.transform, false);
            gui.m_crafting = (RectTransform)new GameObject("Crafting", typeof(RectTransform), typeof(Image)).transform;
            gui.m_crafting.SetParent(go.transform, false);
            gui.m_crafting.offsetMax = new Vector2(600f, 800f);
            gui.m_crafting.GetComponent<Image>().sprite = new Sprite { name = "panel_bkg" };
            gui.m_recipeDecription = new GameObject("Description", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            gui.m_recipeDecription.transform.SetParent(gui.m_crafting, false);
            gui.m_craftButton = new GameObject("CraftButton", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
            gui.m_craftButton.transform.SetParent(gui.m_crafting, false);
            new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(gui.m_craftButton.transform, false);
            return gui;
        }

        /// <summary>
        /// Returns the first stack whose drop prefab has that name, or null. Inventory.AddItem sets
        /// m_dropPrefab on every stack it creates, so items added by give are found.
        /// </summary>
        private ItemDrop.ItemData Stack(string prefab)
        {
            return Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, so a TD_Window that exists
        /// but is hidden still counts as found.
        /// </summary>
        private static GameObject Panel() { return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "TD_Window"); }

        private static void Run(float seconds)
        {
            // The 0.0001 margin keeps float drift from adding a step: 1 s gives exactly 30 frames
            // and 0.5 s gives 15, while zero or a negative time gives none.
            for (float t = 0f; t < seconds - 0.0001f; t += FrameSeconds) Engine.Frame(FrameSeconds);
        }

        /// <summary>Plays one action and gives back what is new that the player sees.</summary>
        public string Do(string line)
        {
            // A blank line yields no words and returns at once, without running a frame.
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            var shown = new List<string>();
            try { shown.Add(Act(words[0], words.Skip(1).ToArray())); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { shown.Add("Cannot read the action: " + line.Trim()); }
            Engine.Frame(FrameSeconds);
            // Messages keep their shown order, centre ones labelled apart from all others;
            // clearing the queues afterwards keeps each reply to what is new.
            foreach (KeyValuePair<MessageHud.MessageType, string> m in MessageHud.instance.m_shown) shown.Add((m.Key == MessageHud.MessageType.Center ? "centre: " : "top-left: ") + m.Value);
            MessageHud.instance.m_shown.Clear();
            shown.AddRange(Chat.instance.m_npcTexts.Select(t => "chat " + t));
            Chat.instance.m_npcTexts.Clear();
            // Empty results are dropped, so an action that returns "" and raises nothing gives an
            // empty reply, which Program does not print.
            return string.Join("\n", shown.Where(s => s != ""));
        }

        private string Act(string action, string[] args)
        {
            // Count takes the argument at that index, or 1 when it is absent: give Wood 5 adds 5,
            // and give Wood adds 1.
            int Count(int at) { return args.Length > at ? int.Parse(args[at], CultureInfo.InvariantCulture) : 1; }
            float Seconds() { return float.Parse(args[0], CultureInfo.InvariantCulture); }
            bool needsDummy = new[] { "remove", "hover", "use", "other" }.Contains(action);
            // Unity's overloaded == also treats a destroyed GameObject as null, so once the dummy
            // is destroyed these actions give this answer too.
            if (needsDummy && Dummy == null) return "No dummy is placed.";
            switch (action)
            {
                case "give":
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(args[0]);
                    if (prefab == null) return "No item " + args[0] + ".";
                    // Inventory.AddItem adds all or nothing, so a refused give leaves the
                    // inventory unchanged.
                    return Player.GetInventory().AddItem(prefab, Count(1)) ? "" : "The inventory has no room for " + args[0] + ".";
                }
                case "equip":
                {
                    ItemDrop.ItemData item = Stack(args[0]);
                    if (item == null) return "No " + args[0] + " in the inventory.";
                    Player.EquipItem(item);
                    return "";
                }
                case "build":
                {
                    PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                    GameObject piece = table.m_pieces.FirstOrDefault(p => p != null && p.name == "TD_DummySeals");
                    if (piece == null) return "The hammer does not list DummySeals.";
                    GameObject placed = Player.PlacePiece(piece.GetComponent<Piece>(), Player.transform.position + Player.transform.forward * 2f);
                    // PlacePiece has already posted a centre message, which Do collects, so a
                    // failed placement returns nothing of its own.
                    if (placed == null) return "";
                    Dummy = placed;
                    return "Placed DummySeals at " + placed.transform.position + ".";
                }
                case "remove":
                    Player.RemovePiece(Dummy.GetComponent<Piece>());
                    return "";
                case "hover":
                {
                    Hoverable hover = Dummy.GetComponentInParent<Hoverable>();
                    return hover.GetHoverName() + "\n" + hover.GetHoverText();
                }
                case "use":
                    Player.Interact(Dummy, false, false);
                    return "";
                case "shift":
                case "ctrlright":
                case "drag":
                {
                    ItemDrop.ItemData item = Stack(args[0]);
                    if (item == null) return "No " + args[0] + " in the inventory.";
                    var pos = new Vector2i(0, 0);
                    if (action == "ctrlright")
                    {
                        // Control is held only for the duration of the reflected right click.
                        Input.Hold(KeyCode.LeftControl, true);
                        typeof(InventoryGui).GetMethod("OnRightClickItem", Private).Invoke(inventoryGui, new object[] { inventoryGui.m_playerGrid, item, pos });
                        Input.Hold(KeyCode.LeftControl, false);
                        return "";
                    }
                    // shift maps to Move and drag maps to Select; Select is the only modifier with
                    // which OnSelectedItem picks a stack up.
                    InventoryGrid.Modifier mod = action == "shift" ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select;
                    typeof(InventoryGui).GetMethod("OnSelectedItem", Private).Invoke(inventoryGui, new object[] { inventoryGui.m_playerGrid, item, pos, mod });
                    // A part of the stack, as the game's split gives it.
                    if (action == "drag" && args.Length > 1) inventoryGui.SetupDragItem(item, Player.GetInventory(), Count(1));
                    return "";
                }
                case "click":
                {
                    GameObject panel = Panel();
                    if (panel == null) return "No panel is open.";
                    Button button = panel.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == args[0]);
                    if (button == null) return "The panel has no " + args[0] + ".";
                    if (button.interactable) button.onClick.Invoke();
                    return "";
                }
                case "esc":
                    Input.Press(KeyCode.Escape);
                    return "";
                case "tab":
                    inventoryGui.Hide();
                    return "";
                case "walk":
                    Input.Hold(KeyCode.W, true);
                    // W is held across every frame of the walk: walk 2 holds it for 60 frames.
                    Run(Seconds());
                    Input.Hold(KeyCode.W, false);
                    return "";
                case "wait":
                    Run(Seconds());
                    return "";
                case "other":
                {
                    // Another player's client stamps the dummy as its own.
                    ZDO zdo = Dummy.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("td_user", 99L);
                    zdo.Set("td_beat", (float)ZNet.instance.GetTimeSeconds());
                    return "";
                }
                case "panel":
                    return PanelText();
                case "status":
                    return Status();
                default:
                    return "Unknown action: " + action + ".";
            }
        }

        private static string PanelText()
        {
            GameObject panel = Panel();
            if (panel == null) return "No panel is open.";
            var lines = new List<string>();
            RectTransform frame = panel.GetComponentsInChildren<RectTransform>().First(r => r.name == "panel");
            lines.Add("height " + frame.rect.height.ToString(CultureInfo.InvariantCulture));
            foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>())
                if (text.text != "") lines.Add(text.transform.parent.name + "/" + text.name + ": " + text.text.Replace("\n", " / ") + (text.name == "timer" ? " " + text.color : ""));
            IEnumerable<Image> strokes = panel.GetComponentsInChildren<Image>().Where(i => i.name == "fill");
            // Lists the fill amounts of the images named fill, in hierarchy order, each with up to
            // two decimals: 0.5 gives 0.5 and 1 gives 1.
            lines.Add("meter: " + string.Join(" ", strokes.Select(s => s.fillAmount.ToString("0.##", CultureInfo.InvariantCulture))));
            Image icon = panel.GetComponentsInChildren<Image>().FirstOrDefault(i => i.name == "trainicon");
            if (icon != null && icon.sprite != null) lines.Add("trainer icon: " + icon.sprite.name);
            lines.Add("material rows: " + panel.GetComponentsInChildren<Image>().Count(i => i.name.StartsWith("item")));
            return string.Join("\n", lines);
        }

        private string Status()
        {
            var lines = new List<string>();
            ZNetView view = Dummy != null ? Dummy.GetComponent<ZNetView>() : null;
            // Shows td_min from the dummy's data with up to three decimals (0 when unset), or "no
            // dummy" when none is placed.
            lines.Add("stored: " + (view != null ? view.GetZDO().GetFloat("td_min", 0f).ToString("0.###", CultureInfo.InvariantCulture) + " min" : "no dummy"));
            lines.Add("player: at " + Player.transform.position + ", health " + Player.m_health.ToString("0.#", CultureInfo.InvariantCulture) + ", stamina " + Player.m_stamina.ToString("0.#", CultureInfo.InvariantCulture));
            lines.Add("skills: " + string.Join(", ", Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>().Where(s => Player.GetSkillLevel(s) > 0f)
                .Select(s => s + " " + Player.GetSkillLevel(s).ToString("0.###", CultureInfo.InvariantCulture))));
            lines.Add("inventory: " + string.Join(", ", Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack
                + (i.m_shared.m_useDurability ? " (" + i.m_durability.ToString("0.#", CultureInfo.InvariantCulture) + ")" : "") + (i.m_equipped ? " equipped" : ""))));
            return string.Join("\n", lines);
        }

        /// <summary>Leaves the world: the player goes, the scene is destroyed and the plug-in unloaded.</summary>
        public void Dispose()
        {
            Object.Destroy(Player.gameObject);
            Engine.Frame(FrameSeconds);
            Object.Destroy(scene);
            Object.Destroy(loader);
            Engine.Clear();
            // The event is static, so without this line the list would keep receiving lines logged
            // in later sessions.
            ManualLogSource.Listeners -= Log.Add;
        }
    }
}
