/*
 * Runs one training session of the local player against one dummy, with all state held in static
 * fields. Start checks the dummy's stored minutes and the player's gear. It then either walks the
 * player toward the dummy (Approaching) or settles them at an anchor with horizontal movement
 * frozen. Each frame Tick turns the player to the dummy, restores durability and ammunition,
 * tracks stamina for resting, and spends and saves the stored minutes. Controls, called from the
 * SetControls patch, presses attack or block, and Hold pins the player. Pause, Resume and Stop
 * move between states, and Stop writes the remaining time back and releases the freeze.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrainingDummy;

internal static class Training
{
    internal static bool Active;
    internal static bool Paused;
    internal static bool BlockMode;
    internal static bool Resting;
    internal static bool Approaching;
    private static float approachUntil;
    internal static TrainingDummyUse Dummy;
    internal static string Note = "";
    internal static int Swings;
    internal static int Gains;
    /// <summary>
    /// Minutes left in the session. Tick lowers it by real time, and Save copies it into the dummy.
    /// </summary>
    private static float remaining;
    private static float nextAttack;
    private static float nextSave;
    /// <summary>
    /// Horizontal position Hold snaps the player back to; Settle sets it.
    /// </summary>
    private static Vector3 anchor;
    private static Rigidbody frozenBody;
    /// <summary>
    /// The body's constraints from before Freeze, kept so Unfreeze restores exactly what was there.
    /// </summary>
    private static RigidbodyConstraints savedConstraints;
    /// <summary>
    /// Whether the block press was already sent, so block fires on one frame and blockHold carries
    /// it after that.
    /// </summary>
    private static bool blocking;

    private static readonly HashSet<Skills.SkillType> Melee = new HashSet<Skills.SkillType>
    {
        Skills.SkillType.Swords,
        Skills.SkillType.Knives,
        Skills.SkillType.Clubs,
        Skills.SkillType.Polearms,
        Skills.SkillType.Spears,
        Skills.SkillType.Axes,
        Skills.SkillType.Pickaxes,
        Skills.SkillType.Unarmed
    };

    private static readonly HashSet<Skills.SkillType> Ranged = new HashSet<Skills.SkillType>
    {
        Skills.SkillType.Bows,
        Skills.SkillType.Crossbows
    };

    /// <summary>
    /// Durability of each guarded item as last seen; Guard raises any item that falls below its
    /// entry.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> durability = new Dictionary<ItemDrop.ItemData, float>();
    /// <summary>
    /// Ammo counts by prefab name from the previous Guard tick, compared against the current counts
    /// to refill what was shot.
    /// </summary>
    private static readonly Dictionary<string, int> ammoSeen = new Dictionary<string, int>();
    private static bool drawing;

    internal const string NothingToTrain = "You stupid? What do you want to train with it?";
    internal const string NeedShield = "You need a shield in your hand to train blocking.";
    private const float StandDistance = 1f;
    /// <summary>
    /// Set once and never reset here, so the gap is logged only the first time Far measures it.
    /// </summary>
    private static bool loggedGap;

    private static void Freeze(Player player)
    {
        // Unfreezing first keeps a second Freeze from saving already-frozen constraints as the
        // originals, which would make the freeze stick after Unfreeze.
        Unfreeze();
        Rigidbody body = player != null ? player.GetComponent<Rigidbody>() : null;
        if (body == null) return;
        frozenBody = body;
        savedConstraints = body.constraints;
        // The existing constraints are kept by OR-ing in the new ones. Only X and Z are frozen, so
        // the player can still fall or rise.
        body.constraints = savedConstraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
    }

    private static void Unfreeze()
    {
        if (frozenBody != null) frozenBody.constraints = savedConstraints;
        frozenBody = null;
    }

    internal static void Capabilities(Player player, out bool canAttack, out bool canBlock, out string weapon)
    {
        canAttack = canBlock = false;
        weapon = "nothing";
        if (player == null) return;
        ItemDrop.ItemData current = player.GetCurrentWeapon();
        ItemDrop.ItemData left = player.LeftItem;
        if (current != null)
        {
            // Only weapons whose skill is in Melee or Ranged can be trained. Another weapon still
            // gives its name, but canAttack stays false.
            canAttack = Melee.Contains(current.m_shared.m_skillType) || Ranged.Contains(current.m_shared.m_skillType);
            weapon = Localization.instance != null ? Localization.instance.Localize(current.m_shared.m_name) : current.m_shared.m_name;
        }
        // Blocking needs a shield in the left hand, whatever the right hand holds.
        canBlock = left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    internal static Sprite TrainingIcon(Player player, bool block)
    {
        if (player == null) return null;
        ItemDrop.ItemData item = block ? player.LeftItem : player.GetCurrentWeapon();
        try
        {
            return item != null ? item.GetIcon() : null;
        }
        catch
        {
            return null;
        }
    }

    internal static ItemDrop.ItemData TrainedItem(Player player, bool block)
    {
        if (player == null) return null;
        return block ? player.LeftItem : player.GetCurrentWeapon();
    }

    internal static Skills.SkillType TrainedSkill(Player player, bool block)
    {
        if (player == null) return Skills.SkillType.None;
        if (block) return Skills.SkillType.Blocking;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null) return Skills.SkillType.None;
        return weapon.m_shared.m_skillType;
    }

    internal static string SkillName(Skills.SkillType skill)
    {
        // The key comes from the lower-cased enum name, for example Swords gives "$skill_swords".
        // Without Localization the raw enum name is returned.
        string key = "$skill_" + skill.ToString().ToLowerInvariant();
        if (Localization.instance == null) return skill.ToString();
        return Localization.instance.Localize(key);
    }

    internal static bool SetMode(bool block)
    {
        Player player = Player.m_localPlayer;
        Capabilities(player, out bool canAttack, out bool canBlock, out string weapon);
        if (block ? !canBlock : !canAttack)
        {
            Say(block ? NeedShield : NothingToTrain, true);
            return false;
        }
        BlockMode = block;
        // Switching mode mid-session resets block, draw and ammo tracking, so the next Guard pass
        // starts from the current inventory.
        blocking = false;
        drawing = false;
        ammoSeen.Clear();
        // IsRanged reads BlockMode, so this check runs only after BlockMode is set. Without
        // matching ammo, the session is left in block mode.
        if (!block && IsRanged(player) && AmmoOf(player).Count == 0)
        {
            Say("Put some ammunition in your inventory first (it is not used up).", true);
            BlockMode = true;
            return false;
        }
        Say(block ? "Training the block." : "Training: " + weapon + ".", true);
        return true;
    }

    internal static bool Swinging(TrainingDummyUse dummy)
    {
        // True only for this session's dummy while it is active, unpaused and no longer
        // approaching; EnemyPatch relies on this.
        return Active && !Paused && !Approaching && Dummy == dummy;
    }

    internal static bool Start(TrainingDummyUse dummy, bool blockMode)
    {
        Player player = Player.m_localPlayer;
        if (player == null || dummy == null) return false;
        if (dummy.BusyWithOther)
        {
            Say("Somebody else is training on this dummy.", true);
            return false;
        }
        // Stored is in minutes, so below 0.05 (three seconds) the dummy counts as empty.
        if (dummy.Stored < 0.05f)
        {
            Say("Put materials into the dummy first.", true);
            return false;
        }
        Capabilities(player, out bool canAttack, out bool canBlock, out string weapon);
        if (blockMode ? !canBlock : !canAttack)
        {
            Say(blockMode ? NeedShield : NothingToTrain, true);
            return false;
        }
        // BlockMode is set here, before the IsRanged check that depends on it.
        BlockMode = blockMode;
        if (!blockMode && IsRanged(player) && AmmoOf(player).Count == 0)
        {
            Say("Put some ammunition in your inventory first (it is not used up).", true);
            return false;
        }
        // Durability and ammo baselines are cleared so Guard records fresh ones from the gear in
        // use now.
        durability.Clear();
        ammoSeen.Clear();
        drawing = false;
        Dummy = dummy;
        BlockMode = blockMode;
        remaining = dummy.Stored;
        Active = true;
        Paused = false;
        Resting = false;
        Swings = 0;
        Gains = 0;
        // The first attack comes 0.6 s after start, and the first save and stamp after 1 s.
        nextAttack = Time.time + 0.6f;
        nextSave = Time.time + 1f;
        blocking = false;
        // Stamp(true) is renewed about once a second during the session, and Stop calls
        // Stamp(false).
        dummy.Stamp(true);
        Approaching = false;
        // The starting threshold applies: a melee player more than 1.4 away approaches, with 8 s
        // to arrive; otherwise they are pinned where they stand.
        if (Far(player, false))
        {
            Approaching = true;
            approachUntil = Time.time + 8f;
        }
        else
        {
            Settle(player);
        }
        Say(blockMode ? "Training the block." : "Training: " + weapon + ".", false);
        return true;
    }

    private static void Settle(Player player)
    {
        Approaching = false;
        anchor = player.transform.position;
        Freeze(player);
    }

    internal static void Resume()
    {
        if (!Active || Dummy == null) return;
        Player player = Player.m_localPlayer;
        // Resuming uses the training threshold, MaxDistance for melee, which is looser than the
        // start's 1.4.
        if (player != null && Far(player, true))
        {
            Say("Step up to the dummy to continue.", true);
            return;
        }
        // The anchor is taken again, so Hold does not pull the player back to where training
        // paused, and the player is held there again.
        if (player != null) Settle(player);
        Paused = false;
        Resting = false;
        nextAttack = Time.time + 0.6f;
        Say("Training continues.", false);
    }

    internal static void Pause(string why)
    {
        // A pause keeps the session and its time, lets the player move, and scolds; E on the
        // dummy resumes it.
        if (!Active) return;
        Paused = true;
        Unfreeze();
        if (why != "") Say(why, false);
        if (Dummy != null) Dummy.Scold();
    }

    internal static void Stop(string why, bool quit = false)
    {
        // The dummy and the active flag are captured before being cleared, for the closing Scold.
        // Save runs while Dummy and Active are still set, because Save writes only then.
        TrainingDummyUse dummy = Dummy;
        bool wasActive = Active;
        if (Dummy != null)
        {
            Save();
            Dummy.Stamp(false);
        }
        Unfreeze();
        Active = false;
        Paused = false;
        Resting = false;
        Approaching = false;
        blocking = false;
        Dummy = null;
        if (why != "") Say(why, false);
        // Only a quit from an active session scolds; a normal finish or a lost player does not.
        if (quit && wasActive && dummy != null) dummy.Scold();
    }

    private static void Save()
    {
        if (Dummy != null && Active) Dummy.SetStored(remaining);
    }

    internal static void Add(float minutes)
    {
        // Stored time is capped at TrainingItems.Capacity, for example capacity 60, remaining 55,
        // add 10 gives 60, and it is saved at once.
        remaining = Mathf.Min(TrainingItems.Capacity, remaining + minutes);
        Save();
    }

    private static void Say(string text, bool warning = true)
    {
        // Note is always replaced, so an empty text clears it without showing a message.
        Note = text;
        if (Player.m_localPlayer != null && text != "")
        {
            // Warnings appear in the centre of the screen; other notes go to the top-left.
            Player.m_localPlayer.Message(warning ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }
    }

    internal static bool IsRanged(Player player)
    {
        ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
        // Block mode never counts as ranged, whatever weapon is held.
        return !BlockMode && weapon != null && Ranged.Contains(weapon.m_shared.m_skillType);
    }

    private static float Gap(Player player)
    {
        // Distance is measured to the dummy's closest point with height dropped. For example, an
        // offset of (3, 5, 4) gives 5.
        Vector3 offset = Dummy.Closest(player.transform.position) - player.transform.position;
        offset.y = 0f;
        return offset.magnitude;
    }

    private static bool Far(Player player, bool training)
    {
        // Without a dummy the player always counts as far.
        if (Dummy == null) return true;
        // Ranged weapons allow a gap up to 30. Melee allows MaxDistance during training, and
        // StandDistance plus a margin, 1.4, when starting.
        if (IsRanged(player)) return Gap(player) > 30f;
        float gap = Gap(player);
        if (!loggedGap)
        {
            loggedGap = true;
            TrainingDummyPlugin.Log.LogInfo("Training Dummy: gap to the dummy " + gap.ToString("0.00") + " m, colliders: " + Dummy.ColliderKinds());
        }
        // Melee starting threshold: a gap of 1.5 exceeds 1.4, so Start approaches. During training
        // the configured MaxDistance is used instead.
        return gap > (training ? TrainingDummyPlugin.MaxDistance.Value : StandDistance + 0.4f);
    }

    private static Dictionary<string, int> AmmoOf(Player player)
    {
        Dictionary<string, int> ammo = new Dictionary<string, int>();
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null) return ammo;
        string ammoType = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(ammoType)) return ammo;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            // Only Ammo items with the weapon's ammo type and a drop prefab count. Stacks of one
            // prefab add up, so 50 and 30 give 80.
            if (item.m_shared.m_ammoType == ammoType && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_dropPrefab != null)
            {
                ammo.TryGetValue(item.m_dropPrefab.name, out int count);
                ammo[item.m_dropPrefab.name] = count + item.m_stack;
            }
        }
        return ammo;
    }

    private static void Guard(Player player)
    {
        foreach (ItemDrop.ItemData item in new ItemDrop.ItemData[] { player.GetCurrentWeapon(), player.LeftItem })
        {
            // The first sighting records the item's durability. A lower value is put back, for
            // example recorded 100 and now 98 restores 100. An equal or higher value becomes the
            // new baseline.
            if (item == null || !item.m_shared.m_useDurability) continue;
            if (!durability.TryGetValue(item, out float saved))
            {
                durability[item] = item.m_durability;
            }
            else if (item.m_durability < saved)
            {
                item.m_durability = saved;
            }
            else
            {
                durability[item] = item.m_durability;
            }
        }
        if (!IsRanged(player)) return;
        Dictionary<string, int> ammo = AmmoOf(player);
        // Any drop in a prefab's count since the last tick is re-added from ObjectDB by name, for
        // example 80 seen and 79 now adds 1.
        foreach (KeyValuePair<string, int> seen in ammoSeen)
        {
            ammo.TryGetValue(seen.Key, out int now);
            if (now < seen.Value)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(seen.Key) : null;
                if (prefab != null) player.GetInventory().AddItem(prefab, seen.Value - now);
            }
        }
        // The snapshot is retaken after refilling, so refilled ammo becomes the new baseline.
        ammoSeen.Clear();
        foreach (KeyValuePair<string, int> entry in AmmoOf(player))
        {
            ammoSeen[entry.Key] = entry.Value;
        }
    }

    internal static void Tick()
    {
        if (!Active) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || Dummy == null)
        {
            Stop("", false);
            return;
        }
        if (Approaching)
        {
            Vector3 toDummy = Dummy.Closest(player.transform.position) - player.transform.position;
            toDummy.y = 0f;
            if (toDummy.sqrMagnitude > 0.0001f) player.SetLookDir(toDummy.normalized, 0f);
            // The approach ends at 1.0, inside the 1.4 start threshold. The first attack follows
            // 0.6 s after settling.
            if (Gap(player) <= StandDistance)
            {
                Settle(player);
                nextAttack = Time.time + 0.6f;
                return;
            }
            if (Time.time >= approachUntil)
            {
                Stop("You cannot reach the dummy.", false);
                return;
            }
            if (Time.time >= nextSave)
            {
                nextSave = Time.time + 1f;
                Dummy.Stamp(true);
            }
            return;
        }
        if (!Paused)
        {
            // Straying beyond the training threshold pauses rather than stops, keeping the
            // remaining time.
            if (Far(player, true))
            {
                Pause("");
                return;
            }
            if (IsRanged(player))
            {
                // Ranged aim goes from the eye to the dummy's centre, including height; melee
                // faces the closest point on the flat.
                player.SetLookDir((Dummy.Center() - player.GetEyePoint()).normalized, 0f);
            }
            else
            {
                Vector3 toDummy = Dummy.Closest(player.transform.position) - player.transform.position;
                toDummy.y = 0f;
                if (toDummy.sqrMagnitude > 0.0001f) player.SetLookDir(toDummy.normalized, 0f);
            }
            Guard(player);
            float stamina = player.GetStaminaPercentage();
            // Resting starts below LowStamina and ends only at ResumeStamina or above. The gap
            // between them keeps the state from flipping every frame.
            if (!Resting && stamina < TrainingDummyPlugin.LowStamina.Value)
            {
                Resting = true;
                Note = "Resting: waiting for stamina.";
            }
            else if (Resting && stamina >= TrainingDummyPlugin.ResumeStamina.Value)
            {
                Resting = false;
                Note = "Training.";
            }
            // Remaining is in minutes, so one second of frames spends 1/60 of a minute.
            remaining -= Time.deltaTime / 60f;
            if (Time.time >= nextSave)
            {
                nextSave = Time.time + 1f;
                Save();
                Dummy.Stamp(true);
            }
            if (remaining <= 0f)
            {
                remaining = 0f;
                Save();
                Stop("The training is over.", false);
            }
        }
        else if (Time.time >= nextSave)
        {
            nextSave = Time.time + 2f;
            Dummy.Stamp(true);
        }
    }

    internal static void Hold()
    {
        if (!Active || Paused || Approaching) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 position = player.transform.position;
        Vector3 drift = new Vector3(position.x - anchor.x, 0f, position.z - anchor.z);
        // Drift under 0.02 m (0.0004 is its square) is ignored. Otherwise X and Z snap back to the
        // anchor, and horizontal velocity is zeroed with vertical velocity kept.
        if (drift.sqrMagnitude < 0.0004f) return;
        position.x = anchor.x;
        position.z = anchor.z;
        player.transform.position = position;
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.position = position;
            Vector3 velocity = body.velocity;
            body.velocity = new Vector3(0f, velocity.y, 0f);
        }
    }

    internal static float Remaining
    {
        get
        {
            // While active this is the live countdown. Otherwise it is the dummy's stored minutes,
            // or 0 without a dummy.
            if (Active) return remaining;
            return Dummy != null ? Dummy.Stored : 0f;
        }
    }

    internal static void Controls(ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
    {
        // A paused session leaves input untouched so the player moves freely.
        if (Paused) return;
        Player player = Player.m_localPlayer;
        if (Approaching)
        {
            // A movement input above 0.1 in length, or a jump, cancels the approach when
            // PauseOnMove is set. Otherwise the player walks forward toward the dummy, which Tick
            // keeps them facing, with every action off.
            if (TrainingDummyPlugin.PauseOnMove.Value && (movedir.sqrMagnitude > 0.01f || jump))
            {
                Stop("", false);
                return;
            }
            movedir = new Vector3(0f, 0f, 1f);
            run = false;
            jump = false;
            crouch = false;
            autoRun = false;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
            return;
        }
        // Once settled, the same input pauses rather than stops.
        if (TrainingDummyPlugin.PauseOnMove.Value && (movedir.sqrMagnitude > 0.01f || jump))
        {
            Pause("");
            return;
        }
        movedir = Vector3.zero;
        run = false;
        jump = false;
        crouch = false;
        autoRun = false;
        secondaryAttack = false;
        secondaryAttackHold = false;
        if (BlockMode)
        {
            attack = false;
            attackHold = false;
            // Block is pressed only on the first frame, then held. Resting drops both and resets
            // blocking, so the next block starts with a fresh press.
            blockHold = !Resting;
            block = !Resting && !blocking;
            blocking = !Resting;
            return;
        }
        block = false;
        blockHold = false;
        if (player != null && IsRanged(player))
        {
            RangedControls(player, ref attack, ref attackHold);
            return;
        }
        // A melee attack is pressed when the player is not resting or mid-attack and nextAttack
        // has passed, then waits another 0.3 s. Swings counts attack commands, not hits.
        if (!Resting && player != null && !player.InAttack() && Time.time >= nextAttack)
        {
            attack = true;
            attackHold = false;
            nextAttack = Time.time + 0.3f;
            Swings++;
            return;
        }
        attack = false;
        attackHold = false;
    }

    private static void RangedControls(Player player, ref bool attack, ref bool attackHold)
    {
        attack = false;
        attackHold = false;
        if (Resting)
        {
            drawing = false;
            return;
        }
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        Attack weaponAttack = weapon != null ? weapon.m_shared.m_attack : null;
        if (weaponAttack == null) return;
        // A weapon that needs reloading and is not loaded gets attack held, with a new press only
        // when no attack is running.
        if (weaponAttack.m_requiresReload && !player.IsWeaponLoaded())
        {
            attack = !player.InAttack();
            attackHold = true;
            return;
        }
        // A bow draw starts with a press and hold, then is released once the draw reaches 98%. The
        // swing counts at release, and the next draw waits 0.5 s.
        if (weaponAttack.m_bowDraw)
        {
            if (!drawing && !player.InAttack() && Time.time >= nextAttack)
            {
                attack = true;
                attackHold = true;
                drawing = true;
                return;
            }
            if (drawing)
            {
                if (player.GetAttackDrawPercentage() >= 0.98f)
                {
                    drawing = false;
                    attackHold = false;
                    nextAttack = Time.time + 0.5f;
                    Swings++;
                    return;
                }
                attackHold = true;
            }
            return;
        }
        // Other ranged weapons fire with a single press at most every 0.5 s.
        if (!player.InAttack() && Time.time >= nextAttack)
        {
            attack = true;
            nextAttack = Time.time + 0.5f;
            Swings++;
        }
    }
}
