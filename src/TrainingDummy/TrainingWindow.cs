/*
 * Builds and drives a screen-space overlay panel for a training dummy piece: a fifteen-segment
 * fuel meter with a timer, a slot that takes fuel stacks from an inventory, a fold-out list of
 * accepted fuel items with their minutes, the lines that say what will be trained, and start,
 * stop, mode and close buttons. Open resets the per-window state, picks the starting mode, runs
 * Build (which first calls Discover to borrow the game's font and panel skin), shows the inventory
 * if it was hidden and fills everything in with Refresh. Tick has to be called regularly: it
 * closes the window once the dummy is gone and otherwise refreshes every 0.2 seconds. Items put
 * into the slot are removed from their inventory and held only as slotPrefab and slotAmount until
 * AddFuel turns them into stored minutes or GiveBack returns them, which Close does before
 * destroying the window. All state is static, so only one window exists at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TrainingDummy
{
    // The training dummy panel: the fuel meter, the fuel slot, the trainer lines and the start and stop buttons.
    internal static class TrainingWindow
    {
        /// <summary>
        /// Top object of the window; IsOpen, Tick and Refresh all treat a null value here as "no
        /// window".
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// The panel's rect, which Layout resizes when the item list opens or closes.
        /// </summary>
        private static RectTransform panelRt;
        /// <summary>
        /// The piece this window works on; Tick closes the window once this compares equal to null,
        /// as a destroyed Unity object does.
        /// </summary>
        private static TrainingDummyUse dummy;

        /// <summary>
        /// Fill images of the meter, one per segment; it starts empty so Refresh has nothing to
        /// loop over before Build.
        /// </summary>
        private static Image[] ticks = new Image[0];
        private static TMP_Text trainLabel;
        private static TMP_Text warnLine;
        private static TMP_Text state;
        private static TMP_Text timer;
        private static TMP_Text weaponLine;
        private static TMP_Text noteLine;
        private static TMP_Text startLabel;
        private static TMP_Text modeLabel;
        /// <summary>
        /// Row objects of the fuel list, shown or hidden together by Layout and forgotten by Close.
        /// </summary>
        private static readonly List<GameObject> listParts = new List<GameObject>();
        private static TMP_Text slotCount;
        private static TMP_Text slotInfo;
        private static Image slotIcon;
        private static Image trainIcon;

        private static Button addButton;
        private static Button startButton;

        /// <summary>
        /// Mode used by the next Start; while this dummy is training, Refresh copies the live
        /// training mode into it.
        /// </summary>
        private static bool blockMode;
        private static bool listOpen;
        /// <summary>
        /// Measured in unscaled time, so the throttle keeps running while the game's time scale is
        /// zero.
        /// </summary>
        private static float nextRefresh;

        /// <summary>
        /// Panel heights for the open and closed list; Build computes the open one from the number
        /// of fuel items.
        /// </summary>
        private static float listHeightOpen;
        private static float listHeightClosed;

        private const float PanelWidth = 900f;
        private const float ShiftX = 420f;
        private const float TickCount = 15f;

        /// <summary>
        /// Makes Refresh write its log line once per opened window; Open clears it.
        /// </summary>
        private static bool loggedItem;
        /// <summary>
        /// Slot contents: the prefab name and the count taken out of an inventory. While held here
        /// these items are in no inventory, so each path ends in AddFuel, Put or GiveBack; an empty
        /// name with zero count means an empty slot.
        /// </summary>
        private static string slotPrefab = "";
        private static int slotAmount;

        /// <summary>
        /// Private members of the inventory screen that describe the item being dragged;
        /// AccessTools yields null when a member is not found, and SlotClicked checks each one
        /// before use.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragAmountField = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        /// <summary>
        /// Invoked with null item and inventory to clear the drag after the slot has taken the
        /// stack.
        /// </summary>
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });

        // Light text for the dark fuel panel.
        private static readonly Color Beige = new Color(0.98f, 0.95f, 0.9f);
        /// <summary>
        /// Colour of the skill note line under the trainer line.
        /// </summary>
        private static readonly Color Grey = new Color(0.65f, 0.62f, 0.58f);
        private static readonly Color Orange = new Color(1f, 0.63f, 0.235f);
        private static readonly Color Green = new Color(0.45f, 0.9f, 0.45f);
        private static readonly Color Amber = new Color(1f, 0.63f, 0.235f);
        private static readonly Color Red = new Color(0.96f, 0.36f, 0.28f);
        private static readonly Color Empty = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color RowBack = new Color(1f, 1f, 1f, 0.05f);

        /// <summary>
        /// Sprite cache by name; misses are stored as null too, but a null entry is ignored on
        /// lookup, so a missing sprite is searched for again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        // The panel skin pulled from the game: the crafting panel's own sprite, together with the
        // game's body font and colours, so the dialogue looks like it belongs in-game.
        private static Color panelColor = new Color(0.25f, 0.17f, 0.1f, 0.97f);
        /// <summary>
        /// These start as defaults and Discover overwrites them with the values of the panel image
        /// it finds.
        /// </summary>
        private static float panelPpu = 1f;
        private static Color titleColor = new Color(1f, 0.63f, 0.235f);
        private static Color bodyColor = new Color(0.98f, 0.95f, 0.9f);

        private static Sprite panelSprite;
        private static Image.Type panelType;
        private static Material panelMaterial;
        private static Button buttonTemplate;
        private static TMP_FontAsset font;
        /// <summary>
        /// True only when Discover found a panel image; Build and MakeButton use the borrowed
        /// sprite and button template only when it is set.
        /// </summary>
        private static bool skin;

        /// <summary>
        /// Runs the discovery lazily; if Discover leaves the font null, the next call tries again.
        /// </summary>
        internal static TMP_FontAsset BodyFont()
        {
            if (font == null) Discover();
            return font;
        }

        internal static bool IsOpen => root != null;

        /// <summary>
        /// Close runs first so a previous window's slot contents are given back and its objects
        /// destroyed before new ones are built.
        /// </summary>
        internal static void Open(TrainingDummyUse piece)
        {
            Close();

            var animator = InventoryGui.instance != null
                ? AccessTools.Field(typeof(InventoryGui), "m_animator").GetValue(InventoryGui.instance) as Animator
                : null;
            // Read before Build so the code knows whether the inventory screen was already showing
            // and only opens it when it was hidden.
            bool inventoryShown = animator != null && animator.GetBool("visible");

            dummy = piece;
            slotPrefab = "";
            slotAmount = 0;
            listOpen = false;
            loggedItem = false;

            Training.Capabilities(Player.m_localPlayer, out bool canAttack, out bool canBlock, out string _);
            // While training is active the current training mode is kept; otherwise block mode is
            // the default only when the player can block but not attack, for example canAttack
            // false and canBlock true.
            blockMode = Training.Active ? Training.BlockMode : !canAttack & canBlock;

            Build();

            var inventory = InventoryGui.instance;
            if (inventory != null && !inventoryShown)
            {
                try
                {
                    // A failure here is only logged; the training window stays open without the
                    // inventory.
                    inventory.Show(null, 1);
                }
                catch (System.Exception e)
                {
                    TrainingDummyPlugin.Log.LogWarning("The inventory could not be opened: " + e.Message);
                }
            }

            // Build leaves the changing labels empty, so this fills them in straight away.
            Refresh();
        }

        internal static void Close()
        {
            if (root != null)
            {
                // The slot is emptied back to the player before the objects go away; the fields
                // below are reset even when no window existed.
                GiveBack();
                Object.Destroy(root);
            }
            root = null;
            dummy = null;
            listParts.Clear();
        }

        internal static void Tick()
        {
            if (root == null) return;

            if (dummy == null)
            {
                Close();
                return;
            }

            // Throttles updates to one every 0.2 seconds; Refresh also runs directly after each
            // button action.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.2f;
                Refresh();
            }
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 aMin, Vector2 aMax,
                                          Vector2 oMin, Vector2 oMax)
        {
            // The object goes on the UI layer and is parented with worldPositionStays false, so
            // the anchors and offsets below are taken relative to the parent.
            var go = new GameObject(name, typeof(RectTransform)) { layer = LayerMask.NameToLayer("UI") };
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = oMin;
            rt.offsetMax = oMax;
            return rt;
        }

        private static Image Box(string name, Transform parent, Vector2 aMin, Vector2 aMax,
                                 Vector2 oMin, Vector2 oMax, Color color)
        {
            var image = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        private static Sprite FindSprite(string name)
        {
            // Returns the first loaded sprite whose name matches exactly, scanning every loaded
            // sprite only on a cache miss.
            if (sprites.TryGetValue(name, out var cached) && cached != null) return cached;

            Sprite result = null;
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name == name)
                {
                    result = sprite;
                    break;
                }
            }

            sprites[name] = result;
            return result;
        }

        /// <summary>
        /// A font counts as readable when it reports glyphs for an uppercase letter, a lowercase
        /// letter and a digit, with fallback fonts searched and dynamic adding allowed; any
        /// exception counts as unreadable.
        /// </summary>
        private static bool ReadableFont(TMP_FontAsset asset)
        {
            if (asset == null) return false;
            try
            {
                return asset.HasCharacter('A', true, true) && asset.HasCharacter('g', true, true) && asset.HasCharacter('7', true, true);
            }
            catch
            {
                return false;
            }
        }

        // Looks up the game's font and panel skin.
        private static void Discover()
        {
            // Resetting first means a search that fails part way leaves the plain colours in use
            // rather than a half-found skin.
            skin = false;
            panelSprite = null;
            buttonTemplate = null;

            var inventory = InventoryGui.instance;

            TMP_FontAsset fallback = null;
            try
            {
                fallback = inventory != null && inventory.m_recipeDecription != null ? inventory.m_recipeDecription.font : null;
                // The body text colour is also taken from the recipe description, so labels match
                // its colour even if its font is rejected.
                if (inventory != null && inventory.m_recipeDecription != null) bodyColor = inventory.m_recipeDecription.color;
            }
            catch
            {
            }

            // Font search order: the recipe description's font, then a font whose name contains
            // "Averia", then the TextMeshPro default, then any readable loaded font.
            var candidate = ReadableFont(fallback) ? fallback : null;

            if (candidate == null)
            {
                foreach (var found in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (found != null && found.name.IndexOf("Averia", System.StringComparison.OrdinalIgnoreCase) >= 0 && ReadableFont(found))
                    {
                        candidate = found;
                        break;
                    }
                }
            }

            if (candidate == null)
            {
                try
                {
                    var asset = TMP_Settings.defaultFontAsset;
                    if (ReadableFont(asset)) candidate = asset;
                }
                catch
                {
                    // Fall back to whatever text already works on screen.
                }
            }

            if (candidate == null)
            {
                foreach (var found in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (ReadableFont(found))
                        candidate = found;
                    if (candidate != null) break;
                }
            }

            // When nothing readable turns up, the recipe font is used as is; if that is null too,
            // Label leaves each text on its default font.
            font = candidate ?? fallback;

            // The skin search starts from the crafting panel, so without it the window keeps plain
            // colours.
            if (inventory == null || inventory.m_crafting == null) return;

            try
            {
                // Candidates are every image under the crafting panel plus the images on up to
                // three of its ancestors.
                var candidates = inventory.m_crafting.GetComponentsInChildren<Image>(true).ToList();
                var hop = inventory.m_crafting.parent;
                for (int up = 0; up < 3 && hop != null; up++, hop = hop.parent)
                {
                    var img = hop.GetComponent<Image>();
                    if (img != null) candidates.Add(img);
                }

                // Rejects images whose object or sprite name contains a decoration word; it runs
                // only on images with a sprite, because the Where below checks the sprite first.
                bool Bad(Image i)
                {
                    var id = (i.name + " " + i.sprite.name).ToLowerInvariant();
                    foreach (var word in new[] { "darken", "blob", "shadow", "glow", "select",
                                                 "icon", "scroll", "handle", "bar", "highlight", "button", "tab" })
                        if (id.Contains(word)) return true;
                    return false;
                }

                // Of the remaining mostly opaque images (alpha above 0.5), the one with the
                // largest rect area is taken as the panel background.
                var panel = candidates
                    .Where(i => i.sprite != null && !Bad(i) && i.color.a > 0.5f)
                    .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                    .FirstOrDefault();

                if (panel != null)
                {
                    panelSprite = panel.sprite;
                    panelType = panel.type;
                    panelColor = panel.color;
                    panelPpu = panel.pixelsPerUnitMultiplier;
                    panelMaterial = panel.material;
                }

                // The craft button is kept as a template, but skin stays false when no panel was
                // found, so MakeButton then draws plain buttons.
                buttonTemplate = inventory.m_craftButton;
                skin = panel != null;
            }
            catch (System.Exception e)
            {
                TrainingDummyPlugin.Log.LogWarning("Training Dummy window: the game's skin was not found (" + e.Message +
                    "), plain colours are used.");
            }
        }

        private static TMP_Text Label(string name, Transform parent, Vector2 aMin, Vector2 aMax,
                                      Vector2 oMin, Vector2 oMax, string text, float size, Color color,
                                      TextAlignmentOptions align)
        {
            // Labels take no raycasts so clicks reach the buttons under them, and they overflow
            // instead of wrapping.
            var l = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) l.font = font;
            l.text = text;
            l.fontSize = size;
            l.color = color;
            l.alignment = align;
            l.raycastTarget = false;
            l.enableWordWrapping = false;
            l.overflowMode = TextOverflowModes.Overflow;
            return l;
        }

        // A clone keeps the game's look but also carries its tooltip and hover behaviours;
        // only what a looks-only copy needs is kept.
        private static bool Keep(Component c)
        {
            return c is Graphic || c is Selectable || c is Mask || c is RectMask2D ||
                   c is LayoutGroup || c is ContentSizeFitter || c is LayoutElement || c is BaseMeshEffect;
        }

        private static Button MakeButton(string name, Transform parent, Vector2 aMin, Vector2 aMax,
                                         Vector2 oMin, Vector2 oMax, string text, Color colour,
                                         System.Action click, out TMP_Text labelOut, float size = 30f)
        {
            Button b;
            Image face;

            if (skin && buttonTemplate != null)
            {
                // Cloned button path: the copy is activated in case the template is hidden, and
                // the template's colours, transition and sprite state are read to be put on a
                // fresh Button.
                var copy = Object.Instantiate(buttonTemplate.gameObject, parent, false);
                copy.name = name;
                copy.SetActive(true);

                var colours = buttonTemplate.colors;
                var transition = buttonTemplate.transition;
                var spriteState = buttonTemplate.spriteState;

                // The component lists are copied before destroying; DestroyImmediate removes them
                // at once instead of at the end of the frame, so the cloned Selectables and
                // whatever click wiring they carried are gone before the new Button is added.
                foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true).ToList())
                    if (behaviour != null && !Keep(behaviour))
                        Object.DestroyImmediate(behaviour);
                foreach (var selectable in copy.GetComponentsInChildren<Selectable>(true).ToList())
                    if (selectable != null)
                        Object.DestroyImmediate(selectable);

                face = copy.GetComponent<Image>();
                b = copy.AddComponent<Button>();
                b.targetGraphic = face;
                b.transition = transition;
                b.colors = colours;
                b.spriteState = spriteState;

                // The template's own labels are hidden; the Label made below carries this button's
                // text.
                foreach (var oldLabel in copy.GetComponentsInChildren<TMP_Text>(true))
                    oldLabel.gameObject.SetActive(false);

                var faceRt = (RectTransform)copy.transform;
                faceRt.anchorMin = aMin;
                faceRt.anchorMax = aMax;
                faceRt.offsetMin = oMin;
                faceRt.offsetMax = oMax;
            }
            else
            {
                // Without a skin the button is a plain dark box.
                face = Box(name, parent, aMin, aMax, oMin, oMax, new Color(0.1f, 0.07f, 0.04f, 0.9f));
                b = face.gameObject.AddComponent<Button>();
                b.targetGraphic = face;
            }

            // Every button plays the click sound before running its action.
            b.onClick.AddListener(() => { ClickSound(); click(); });

            var l = Label("text", face.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero,
                          text, size, colour, TextAlignmentOptions.Center);
            // The tint component is handed the button, its label and the label colour.
            var tint = b.gameObject.AddComponent<TrainingButtonTint>();
            tint.Target = b;
            tint.Label = l;
            tint.Colour = colour;

            labelOut = l;
            return b;
        }

        private static void ClickSound()
        {
            // Spawns the game's button sound prefab at the main camera; when the scene or camera
            // is missing, the click is silent.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
            if (prefab != null && Utils.GetMainCamera() != null)
                Object.Instantiate(prefab, Utils.GetMainCamera().transform.position, Quaternion.identity);
        }

        private static void Build()
        {
            // Discover runs on every build, so a skin that was not loaded the first time can still
            // be found later.
            Discover();
            var itemList = TrainingItems.All;

            // Open height is 382 for the space above the list, 50 per row of three items (rounded
            // up, at least one row) and 222 for the bottom lines; for example 7 items give 9 / 3 =
            // 3 rows, so 382 + 150 + 222 = 754, while 0 items still count one row, giving 654.
            listHeightOpen = 382f + Mathf.Max(1, (itemList.Count + 2) / 3) * 50f + 222f;
            listHeightClosed = 586f;

            root = new GameObject("TD_Window", typeof(RectTransform));
            root.layer = LayerMask.NameToLayer("UI");

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas with sort order 900 draws above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 900;

            var scaler = root.AddComponent<CanvasScaler>();
            // Sizes are given for a 2300 x 1294 reference and scaled with the screen, weighting
            // width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(2300f, 1294f);
            scaler.matchWidthOrHeight = 0.5f;

            root.AddComponent<GraphicRaycaster>();

            var centre = new Vector2(0.5f, 0.5f);
            var top = new Vector2(0f, 1f);
            var topRight = new Vector2(1f, 1f);
            var zero = new Vector2(0f, 0f);
            var right = new Vector2(1f, 0f);

            // The panel sits 420 units right of the screen centre; Layout soon sets its real
            // height.
            var panel = Box("panel", root.transform, centre, centre,
                            new Vector2(-PanelWidth / 2f + ShiftX, -listHeightOpen / 2f), new Vector2(PanelWidth / 2f + ShiftX, listHeightOpen / 2f),
                            new Color(0.25f, 0.17f, 0.1f, 0.97f));
            if (skin)
            {
                panel.sprite = panelSprite;
                panel.type = panelType;
                panel.color = panelColor;
                panel.pixelsPerUnitMultiplier = panelPpu;
                if (panelMaterial != null) panel.material = panelMaterial;
            }
            panelRt = panel.rectTransform;

            // The title in the game's own font and orange, with a dark outline.
            var gameFont = Resources.FindObjectsOfTypeAll<Font>()
                .FirstOrDefault(f => f != null && f.name == "Norsebold");
            if (gameFont != null)
            {
                var t = Rect("title", panel.transform, top, topRight,
                             new Vector2(40f, -80f), new Vector2(-40f, -20f));
                var title = t.gameObject.AddComponent<Text>();
                title.font = gameFont;
                title.fontSize = 46;
                title.color = titleColor;
                title.alignment = TextAnchor.MiddleCenter;
                title.raycastTarget = false;
                title.horizontalOverflow = HorizontalWrapMode.Overflow;
                title.verticalOverflow = VerticalWrapMode.Overflow;
                title.text = "DummySeals";

                var shadow = t.gameObject.AddComponent<Outline>();
                shadow.effectColor = Color.black;
                shadow.effectDistance = new Vector2(2.5f, -2.5f);
            }
            else
            {
                Label("title", panel.transform, top, topRight, new Vector2(40f, -80f), new Vector2(-40f, -20f), "DUMMYSEALS", 44f, titleColor, TextAlignmentOptions.Center);
            }
            state = Label("state", panel.transform, top, topRight, new Vector2(40f, -106f), new Vector2(-40f, -80f), "", 26f, bodyColor, TextAlignmentOptions.Center);

            // Optional braid divider under the title, added only when that sprite is loaded.
            var braid = FindSprite("BraidLineHorisontalMedium");
            if (braid != null)
            {
                var braidImage = Box("braid", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                                new Vector2(-400f, -134f), new Vector2(400f, -112f),
                                new Color(1f, 1f, 1f, 0.55f));
                braidImage.sprite = braid;
                braidImage.raycastTarget = false;
            }

            // Fifteen segments, coloured by groups of five (i / 5): 0 to 4 green, 5 to 9 amber, 10
            // to 14 red; segment i starts at x = 33 + i * 56, so the last one spans 817 to 867
            // inside the 900-wide panel.
            ticks = new Image[15];
            var colours = new[] { Green, Amber, Red };
            const float tickWidth = 50f;
            const float tickPitch = 56f;
            for (int i = 0; i < 15; i++)
            {
                float x = 33f + i * tickPitch;
                var tick = Box("tick" + i, panel.transform, top, top,
                               new Vector2(x, -208f), new Vector2(x + tickWidth, -140f), Empty);

                var fill = Box("fill", tick.transform, Vector2.zero, Vector2.one,
                               new Vector2(4f, 4f), new Vector2(-4f, -4f), colours[i / 5]);
                // A filled image needs a sprite, so the flat white one is used and the fill shows
                // the group colour, growing upward from empty.
                fill.sprite = FlatSprite();
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Vertical;
                fill.fillOrigin = 0; // from the bottom
                fill.fillAmount = 0f;
                fill.raycastTarget = false;
                ticks[i] = fill;
            }

            timer = Label("timer", panel.transform, top, topRight, new Vector2(30f, -282f), new Vector2(-30f, -212f), "", 44f, Beige, TextAlignmentOptions.Center);

            // The slot, to the left of the buttons: it holds the fuel you add.
            var slotArea = Box("slot", panel.transform, top, top, new Vector2(30f, -364f), new Vector2(104f, -290f), Empty);
            var slotButton = slotArea.gameObject.AddComponent<Button>();
            slotButton.targetGraphic = slotArea;
            var slotColors = slotButton.colors;
            // Highlight components above 1 make the hover tint brighter than the slot's normal
            // tint.
            slotColors.highlightedColor = new Color(1.4f, 1.3f, 1.2f, 1f);
            slotButton.colors = slotColors;
            slotButton.onClick.AddListener(() => { ClickSound(); SlotClicked(); });

            // The icon stays transparent until Refresh puts a held item's sprite in it.
            slotIcon = Box("icon", slotArea.transform, Vector2.zero, Vector2.one,
                           new Vector2(5f, 5f), new Vector2(-5f, -5f), new Color(1f, 1f, 1f, 0f));
            slotIcon.raycastTarget = false;
            slotIcon.preserveAspect = true;

            slotCount = Label("count", slotArea.transform, Vector2.zero, Vector2.one,
                              new Vector2(4f, 2f), new Vector2(-6f, -2f), "", 28f, Beige, TextAlignmentOptions.BottomRight);
            slotInfo = Label("slotinfo", panel.transform, top, topRight,
                             new Vector2(470f, -364f), new Vector2(-30f, -290f), "", 24f, Beige, TextAlignmentOptions.Left);

            addButton = MakeButton("add", panel.transform, top, top, new Vector2(118f, -355f), new Vector2(268f, -299f), "Add Fuel", Green, AddFuel, out _, 26f);
            // The toggle flips the list, re-sizes the panel and refreshes.
            MakeButton("toggle", panel.transform, top, top, new Vector2(284f, -355f), new Vector2(454f, -299f), "Materials", Orange,
                       () => { listOpen = !listOpen; Layout(); Refresh(); }, out _, 26f);

            // The list: three columns of fuel items, hidden until "Materials" opens it.
            for (int i = 0; i < itemList.Count; i++)
            {
                string prefab = itemList[i].Key;
                float minutes = itemList[i].Value;

                // Three columns 290 apart and rows 50 apart; for example item 4 lands in column 1,
                // row 1, so its box is left 320 to 600 and top -432 to -478.
                int col = i % 3;
                int row = i / 3;
                float left = 30f + col * 290f;
                float topY = -382f - row * 50f;

                var rowImage = Box("item" + i, panel.transform, top, top,
                                   new Vector2(left, topY - 46f), new Vector2(left + 280f, topY),
                                   RowBack);
                rowImage.raycastTarget = false;

                var drop = TrainingItems.Item(prefab);

                var icon = Box("icon", rowImage.transform, Vector2.zero, Vector2.zero,
                               new Vector2(6f, 3f), new Vector2(46f, 43f),
                               Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                if (drop != null) icon.sprite = drop.m_itemData.GetIcon();
                else icon.color = new Color(1f, 1f, 1f, 0.1f);

                // The item's name is localized when both the item and the localization are
                // available, otherwise the prefab name is shown.
                string itemName = drop != null && Localization.instance != null
                    ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                    : prefab;

                Label("name", rowImage.transform, Vector2.zero, Vector2.one, new Vector2(52f, 0f), new Vector2(-82f, 0f),
                      itemName, 22f, Beige, TextAlignmentOptions.Left);
                // Minutes are rounded to one decimal, for example 1.333 becomes 13.33, then 13,
                // then 1.3.
                Label("min", rowImage.transform, Vector2.zero, Vector2.one, new Vector2(200f, 0f), new Vector2(-6f, 0f),
                      (Mathf.Round(minutes * 10f) / 10f) + " min", 22f, Orange, TextAlignmentOptions.Right);

                listParts.Add(rowImage.gameObject);
            }

            // The bottom rows are anchored to the panel's bottom edge, so they stay put when
            // Layout changes the height; the trainer label, icon and weapon line share the band of
            // the warning line, and Refresh shows one or the other.
            trainLabel = Label("trainlabel", panel.transform, zero, zero,
                               new Vector2(30f, 150f), new Vector2(140f, 202f), "Trains:", 26f, Beige, TextAlignmentOptions.Left);
            trainIcon = Box("trainicon", panel.transform, zero, zero,
                            new Vector2(146f, 152f), new Vector2(198f, 200f),
                            new Color(1f, 1f, 1f, 0f));
            trainIcon.raycastTarget = false;
            trainIcon.preserveAspect = true;
            weaponLine = Label("weapon", panel.transform, zero, right,
                               new Vector2(208f, 150f), new Vector2(-30f, 202f), "", 26f, Beige, TextAlignmentOptions.Left);
            warnLine = Label("warn", panel.transform, zero, right,
                             new Vector2(30f, 150f), new Vector2(-30f, 202f), "", 26f, Orange, TextAlignmentOptions.Left);
            noteLine = Label("note", panel.transform, zero, right,
                             new Vector2(30f, 112f), new Vector2(-30f, 148f), "", 22f, Grey, TextAlignmentOptions.Left);

            startButton = MakeButton("start", panel.transform, zero, zero, new Vector2(30f, 40f), new Vector2(230f, 104f), "Start", Green, StartPressed, out startLabel, 30f);
            MakeButton("stop", panel.transform, zero, zero, new Vector2(246f, 40f), new Vector2(396f, 104f), "Stop", Red,
                       () => Training.Stop("Training stopped. The minutes that are left stay in the dummy.", true), out _, 30f);
            MakeButton("mode", panel.transform, zero, zero, new Vector2(412f, 40f), new Vector2(690f, 104f), "Mode: Attack", Orange, ModePressed, out modeLabel, 30f);
            MakeButton("close", panel.transform, right, right, new Vector2(-186f, 40f), new Vector2(-30f, 104f), "Close", Beige, Close, out _, 30f);

            // Applies the closed height, since Open has just set listOpen to false.
            Layout();
        }

        private static void Layout()
        {
            if (panelRt == null) return;

            // The panel grows or shrinks equally up and down around its shifted centre while the
            // list rows are switched with it.
            float height = listOpen ? listHeightOpen : listHeightClosed;
            panelRt.offsetMin = new Vector2(-PanelWidth / 2f + ShiftX, -height / 2f);
            panelRt.offsetMax = new Vector2(PanelWidth / 2f + ShiftX, height / 2f);

            foreach (var part in listParts)
                if (part != null) part.SetActive(listOpen);
        }

        // A small all-white texture for the clock ticks.
        private static Sprite FlatSprite()
        {
            // Built once and kept in the static field; HideAndDontSave keeps the texture and
            // sprite out of scene unloading and saving.
            if (flat != null) return flat;

            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color32[16];
            for (int i = 0; i < 16; i++) pixels[i] = new Color32(255, 255, 255, 255);
            texture.SetPixels32(pixels);
            // Apply uploads the pixels and marks the texture no longer readable, dropping its CPU
            // copy.
            texture.Apply(false, true);
            flat = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            flat.hideFlags = HideFlags.HideAndDontSave;
            return flat;
        }
        private static Sprite flat;

        // --- Slot and buttons ---

        private static float Stored()
        {
            // While this dummy is the active training target, the live remaining minutes come from
            // Training; otherwise from the piece, or 0 with no piece.
            if (Training.Active && Training.Dummy == dummy) return Training.Remaining;
            return dummy != null ? dummy.Stored : 0f;
        }

        /// <summary>
        /// Minutes per item from the fuel table, first match wins; 0 means the prefab is not
        /// accepted as fuel.
        /// </summary>
        private static float MinutesOf(string prefab)
        {
            foreach (var pair in TrainingItems.All)
                if (pair.Key == prefab) return pair.Value;
            return 0f;
        }

        // Moves a whole stack from the player's inventory into the slot while the panel is open.
        internal static bool TryMoveToSlot(ItemDrop.ItemData item)
        {
            var player = Player.m_localPlayer;
            // Returns false only when no window, player or item is present, so the caller can go
            // on normally; a rejected item still returns true after the message.
            if (!IsOpen || player == null || item == null) return false;

            if (MinutesOf(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, "The dummy does not take this.");
                return true;
            }

            Put(player.GetInventory(), item, item.m_stack);
            return true;
        }

        private static void Put(Inventory source, ItemDrop.ItemData held, int amount)
        {
            if (source == null || held == null) return;

            string prefab = held.m_dropPrefab != null ? held.m_dropPrefab.name : "";
            // The amount is clamped to the held stack, at least 1: a drag amount of 0 becomes 1,
            // and 50 from a stack of 20 becomes 20.
            amount = Mathf.Clamp(amount, 1, held.m_stack);

            // The slot holds one kind at a time, so other contents go back to the player first;
            // the slot fields change only if the removal then succeeds.
            if (slotAmount > 0 && slotPrefab != prefab) GiveBack();
            if (!source.RemoveItem(held, amount)) return;

            slotPrefab = prefab;
            slotAmount += amount;
            Refresh();
        }

        // Clicking the slot with something held in the inventory screen moves that stack into the
        // slot; clicking the filled slot again, with nothing held, gives the fuel back.
        private static void SlotClicked()
        {
            var player = Player.m_localPlayer;
            var inventory = InventoryGui.instance;
            if (player == null || inventory == null) return;

            // With the drag field missing this counts as nothing held, so a click can only give
            // fuel back.
            var dragged = DragItemField != null ? DragItemField.GetValue(inventory) as ItemDrop.ItemData : null;

            if (dragged == null)
            {
                if (slotAmount > 0)
                {
                    GiveBack();
                    Refresh();
                }
                return;
            }

            if (MinutesOf(dragged.m_dropPrefab != null ? dragged.m_dropPrefab.name : "") <= 0f)
            {
                player.Message(MessageHud.MessageType.Center, "The dummy does not take this.");
                return;
            }

            var source = DragInventoryField != null ? DragInventoryField.GetValue(inventory) as Inventory : null;
            // The drag amount is unboxed from the field when present; otherwise the whole stack is
            // used.
            int amount = DragAmountField != null ? (int)DragAmountField.GetValue(inventory) : dragged.m_stack;
            if (source == null) return;

            Put(source, dragged, amount);
            // Clears the drag so the cursor no longer shows the items the slot took.
            if (SetupDrag != null) SetupDrag.Invoke(inventory, new object[] { null, null, 1 });
        }

        private static void GiveBack()
        {
            var player = Player.m_localPlayer;
            // GiveBack always leaves the slot empty; with nothing held or no player it only clears
            // the fields.
            if (slotAmount <= 0 || slotPrefab == "" || player == null)
            {
                slotAmount = 0;
                slotPrefab = "";
                return;
            }

            var prefab = TrainingItems.Item(slotPrefab);
            if (prefab != null)
            {
                int back = slotAmount;
                // When the inventory will not take the stack, it is dropped as one item stack just
                // in front of and above the player.
                bool added = player.GetInventory().AddItem(prefab.gameObject, back);
                if (!added)
                {
                    var drop = Object.Instantiate(prefab.gameObject,
                        player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                    var item = drop.GetComponent<ItemDrop>();
                    if (item != null) item.SetStack(back);
                }
            }

            // If no prefab is found for the name, the slot is emptied here all the same.
            slotAmount = 0;
            slotPrefab = "";
        }

        private static void AddFuel()
        {
            var player = Player.m_localPlayer;
            if (player == null || dummy == null || slotAmount <= 0) return;

            if (dummy.BusyWithOther)
            {
                player.Message(MessageHud.MessageType.Center, "Somebody else is training on this dummy.");
                return;
            }

            var item = MinutesOf(slotPrefab);
            // Whole items that still fit: the 0.001 absorbs float error so an exact fit counts;
            // for example with a capacity of 60, 45 stored and 5 minutes per item, floor(15.001 /
            // 5) = 3, so 3 of a 10-item slot go in and 7 stay.
            int room = Mathf.Max(0, Mathf.FloorToInt((TrainingItems.Capacity - Stored() + 0.001f) / item));
            int portion = Mathf.Min(slotAmount, room);
            if (portion <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "The dummy is full.");
                return;
            }

            float added = portion * item;
            // During training on this dummy the minutes go through Training so the running count
            // gets them; otherwise they are written to the piece.
            if (Training.Active && Training.Dummy == dummy) Training.Add(added);
            else dummy.SetStored(Stored() + added);

            slotAmount -= portion;
            // Once the slot is used up, its name is cleared too, leaving an empty slot.
            if (slotAmount <= 0)
            {
                slotAmount = 0;
                slotPrefab = "";
            }

            player.Message(MessageHud.MessageType.TopLeft, "+" + (Mathf.Round(added * 10f) / 10f) + " min of fuel" +
                (slotAmount > 0 ? " (" + slotAmount + " left in the slot: the dummy is full)" : ""));
            Refresh();
        }

        private static void StartPressed()
        {
            if (dummy == null) return;

            // When another dummy is training, it is stopped with no message before this one
            // starts.
            if (Training.Active && Training.Dummy == dummy) return; // already training on this one

            if (Training.Active) Training.Stop("", false);

            // The window closes, giving back the slot contents, and the inventory hides only when
            // training really started.
            if (Training.Start(dummy, blockMode))
            {
                Close();
                var inventory = InventoryGui.instance;
                if (inventory != null) inventory.Hide();
            }
        }

        private static void ModePressed()
        {
            if (Training.Active && Training.Dummy == dummy)
            {
                // During training the switch is asked of Training, and the local mode follows only
                // when it is accepted.
                if (Training.SetMode(!Training.BlockMode)) blockMode = Training.BlockMode;
            }
            else
            {
                blockMode = !blockMode;
            }
            Refresh();
        }

        // Fuel meter, timer, trainer lines, slot and buttons.
        private static void Refresh()
        {
            // Refresh does nothing without a window, a dummy or a local player.
            if (root == null || dummy == null) return;
            var player = Player.m_localPlayer;
            if (player == null) return;

            bool running = Training.Active && Training.Dummy == dummy;
            if (running) blockMode = Training.BlockMode;

            float minutes = Stored();

            // Each segment stands for a fifth of the configured segment minutes, so five segments
            // make one configured segment; with 10 configured minutes each segment is 2, and 5
            // minutes stored fill segments 0 and 1, half of segment 2 and none after.
            float tickMinutes = TrainingDummyPlugin.SegmentMinutes.Value / 5f;
            for (int i = 0; i < ticks.Length; i++)
                if (ticks[i] != null)
                    ticks[i].fillAmount = Mathf.Clamp01((minutes - i * tickMinutes) / tickMinutes);

            // Minutes shown as m:ss, for example 7.25 gives 7:15; with more than one trainer a
            // count is added, and the timer turns red below 5 minutes.
            int shown = Mathf.FloorToInt(minutes);
            int seconds = Mathf.FloorToInt((minutes - shown) * 60f);
            int trainers = dummy.Trainers;
            timer.text = string.Format("{0}:{1:00}", shown, seconds) + (trainers > 1 ? "   x" + trainers + " (" + trainers + " players)" : "");
            timer.color = minutes < 5f ? Red : Beige;

            state.text = "";

            if (!loggedItem)
            {
                loggedItem = true;
                TrainingDummyPlugin.Log.LogInfo("Training Dummy panel: trains " +
                    (Training.TrainedItem(player, blockMode)?.m_shared.m_name ?? "nothing") + ", time " + minutes + " min.");
            }

            // The slot.
            var held = slotAmount > 0 ? TrainingItems.Item(slotPrefab) : null;
            slotIcon.sprite = held != null ? held.m_itemData.GetIcon() : null;
            slotIcon.color = held != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            slotCount.text = slotAmount > 1 ? slotAmount.ToString() : "";
            if (slotAmount > 0 && held != null)
            {
                float perItem = MinutesOf(slotPrefab);
                string heldName = Localization.instance != null
                    ? Localization.instance.Localize(held.m_itemData.m_shared.m_name)
                    : slotPrefab;
                slotInfo.text = slotAmount + " x " + heldName + "  =  " + (Mathf.Round(slotAmount * perItem * 10f) / 10f) + " min";
            }
            else
            {
                slotInfo.text = "";
            }

            if (addButton != null) addButton.interactable = slotAmount > 0;

            // The line above the buttons: what is trained, or why nothing can be.
            Training.Capabilities(player, out bool available, out bool hasWeapon, out string naked);
            var trained = Training.TrainedItem(player, blockMode);
            var weaponName = trained != null && Localization.instance != null
                ? Localization.instance.Localize(trained.m_shared.m_name)
                : naked;
            bool usable = blockMode ? hasWeapon : available;
            warnLine.text = usable
                ? ""
                : (blockMode ? "You need a shield in your hand to train blocking." : "You stupid? What do you want to train with it?");
            trainLabel.gameObject.SetActive(usable);
            weaponLine.gameObject.SetActive(usable);
            trainIcon.gameObject.SetActive(usable);
            weaponLine.text = weaponName;

            Skills.SkillType skill = Training.TrainedSkill(player, blockMode);
            // The skill note appears only when a skill would be trained, showing its level rounded
            // down.
            noteLine.text = skill != Skills.SkillType.None
                ? "Current skill level: " + Training.SkillName(skill) + " " + Mathf.FloorToInt(player.GetSkillLevel(skill))
                : "";

            var trainingIcon = Training.TrainingIcon(player, blockMode);
            trainIcon.sprite = trainingIcon;
            trainIcon.color = trainingIcon != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            modeLabel.text = blockMode ? "Mode: Block" : "Mode: Attack";
            // Start reads "Training" and is disabled while this dummy is already training.
            startLabel.text = running ? "Training" : "Start";
            if (startButton != null) startButton.interactable = !running;
        }
    }
}
