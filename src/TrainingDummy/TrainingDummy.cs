/*
 * Serves as the BepInEx plugin entry. It binds the config, applies a fixed list of Harmony patch
 * classes one by one so that a failing patch is only logged, and drives Training and
 * TrainingWindow every frame. The patches in this file register the dummy prefab after ZNetScene
 * wakes and release it before the scene is destroyed. They also make the dummy count as known to
 * the hammer. While TrainingWindow is open, they block player input, report the inventory as
 * visible and keep the cursor free.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TrainingDummy
{
    /// <summary>DummySeals: a training dummy built with the hammer. Materials fed to it
    /// become stored minutes of training; while they last the character swings at it
    /// and the skill rises faster than in a normal fight.</summary>
    [BepInPlugin(Id, "Training Dummy", Version)]
    public sealed class TrainingDummyPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin GUID and as the Harmony id that UnpatchSelf removes.
        /// </summary>
        public const string Id = "welbevik.trainingdummy";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        /// <summary>
        /// Static so the other classes can read the current values directly.
        /// </summary>
        internal static ConfigEntry<string> ItemMinutes;
        internal static ConfigEntry<float> SegmentMinutes;
        internal static ConfigEntry<float> SkillBonus;
        internal static ConfigEntry<float> LowStamina;
        internal static ConfigEntry<float> ResumeStamina;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<bool> PauseOnMove;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            ItemMinutes = Config.Bind("Items", "Materials",
                "SurtlingCore=2,Ectoplasm=3,Guck=3,Ruby=4,AmberPearl=4,FlametalNew=5,SilverNecklace=5,Eitr=6,BlackCore=7,MoltenCore=9",
                "The materials the dummy takes and the minutes of training one of each gives (prefab=minutes, separated by commas). The panel has three segments of SegmentMinutes: the higher the tier of the material, the more minutes it gives. The panel has fifteen strokes of SegmentMinutes / 5 minutes each (2 minutes by default: 30 minutes in all).");
            // a config written before gets the current default list once
            ConfigEntry<int> listVersion = Config.Bind("Items", "ListVersion", 0,
                "Set by the mod: when the default list of materials changes it replaces the one in this file once.");
            // A stored ListVersion below 3 overwrites Materials with the default once and then
            // records 3. Later edits to Materials are kept. A new file starts at 0 and simply gets
            // the default.
            if (listVersion.Value < 3)
            {
                ItemMinutes.Value = (string)ItemMinutes.DefaultValue;
                listVersion.Value = 3;
            }
            // Limited to 1–60 minutes. Capacity is three times this value.
            SegmentMinutes = Config.Bind("Items", "SegmentMinutes", 10f, new ConfigDescription(
                "The length of one of the three segments of the panel, in minutes (the dummy holds three: 30 minutes by default).", new AcceptableValueRange<float>(1f, 60f)));
            SkillBonus = Config.Bind("Training", "SkillGainMultiplier", 1.5f, new ConfigDescription(
                "How much faster the skill rises while you train on the dummy than in a normal fight (1.5 = 50% more).", new AcceptableValueRange<float>(1f, 5f)));
            // The character stops below LowStamina and swings again at ResumeStamina, so there is
            // a gap between the two thresholds.
            LowStamina = Config.Bind("Training", "LowStamina", 0.1f, new ConfigDescription(
                "Below this part of your stamina the character stops swinging and waits for it to come back (0.1 = 10%).", new AcceptableValueRange<float>(0f, 0.5f)));
            ResumeStamina = Config.Bind("Training", "ResumeStamina", 0.7f, new ConfigDescription(
                "The character swings again when the stamina is back at this part (0.7 = 70%).", new AcceptableValueRange<float>(0.2f, 1f)));
            MaxDistance = Config.Bind("Training", "MaxDistance", 3.2f, new ConfigDescription(
                "How far from the dummy you may stand while training, in metres; farther away the training pauses.", new AcceptableValueRange<float>(1f, 8f)));
            PauseOnMove = Config.Bind("Training", "PauseWhenYouMove", true,
                "Moving (walking, jumping) pauses the training; press E on the dummy to continue.");

            harmony = new Harmony(Id);
            System.Type[] patches = new[]
            {
                typeof(RegisterPatch), typeof(UnregisterPatch),
                typeof(UnlockPatch), typeof(TakeInputPatch), typeof(VisiblePatch), typeof(MouseCapturePatch),
                typeof(EnemyPatch), typeof(NoStaggerPatch), typeof(NotStaggeringPatch),
                typeof(DummyHoverTextPatch), typeof(DummyHoverNamePatch),
                typeof(MoveToSlotPatch), typeof(RightClickSlotPatch), typeof(HidePatch),
                typeof(HarmlessPatch), typeof(EscapePatch), typeof(ControlsPatch), typeof(SkillPatch)
            };
            // Applying each class separately keeps one broken patch from stopping the rest.
            foreach (System.Type patch in patches)
            {
                try { harmony.CreateClassProcessor(patch).Patch(); }
                catch (System.Exception e) { Log.LogError("Patch " + patch.Name + " failed: " + e); }
            }
            Log.LogInfo("Training Dummy " + Version + " loaded.");
        }

        /// <summary>
        /// The ?. skips the call if Awake never created the Harmony instance.
        /// </summary>
        private void OnDestroy() { harmony?.UnpatchSelf(); }

        // after every other Update: put the swing back as soon as the game has taken it away
        private void LateUpdate()
        {
            // Exceptions become warnings, so one bad frame does not stop later frames.
            try { Training.Hold(); }
            catch (System.Exception e) { Log.LogWarning("Training Dummy: " + e); }
        }

        private void Update()
        {
            // Training.Tick runs before TrainingWindow.Tick in each frame.
            try { Training.Tick(); TrainingWindow.Tick(); }
            catch (System.Exception e) { Log.LogWarning("Training Dummy: " + e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class RegisterPatch
    {
        /// <summary>
        /// A postfix, so the scene's own prefabs already exist when Register looks them up.
        /// </summary>
        static void Postfix(ZNetScene __instance)
        {
            try { DummySeals.Register(__instance); }
            catch (System.Exception e) { TrainingDummyPlugin.Log.LogError("Training Dummy registration failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class UnregisterPatch
    {
        /// <summary>
        /// Runs before the scene is torn down and destroys the hidden storage object.
        /// </summary>
        static void Prefix() { DummySeals.Release(); }
    }

    /// <summary>The dummy counts as known to the hammer even while its requirements
    /// are not met.</summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", new System.Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class UnlockPatch
    {
        static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Changes only the IsKnown check, and only for the piece named exactly TD_DummySeals,
            // which is the prefab held in the hammer table. Other modes keep the real result.
            if (__result || mode != Player.RequirementMode.IsKnown || piece == null || piece.gameObject.name != DummySeals.PrefabName) return;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInputPatch
    {
        /// <summary>
        /// Blocks the player's own input for as long as the panel is open.
        /// </summary>
        static void Postfix(ref bool __result) { if (TrainingWindow.IsOpen) __result = false; }
    }

    [HarmonyPatch(typeof(InventoryGui), "IsVisible")]
    internal static class VisiblePatch
    {
        /// <summary>
        /// Makes the inventory report itself as visible while the panel is open.
        /// </summary>
        static void Postfix(ref bool __result) { if (TrainingWindow.IsOpen) __result = true; }
    }

    /// <summary>While the panel is open the camera leaves the cursor free and visible.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MouseCapturePatch
    {
        /// <summary>
        /// Returning false skips the camera's own cursor handling while the panel is open.
        /// </summary>
        static bool Prefix()
        {
            if (!TrainingWindow.IsOpen) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }
}
