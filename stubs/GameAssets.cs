// Stand-in for the game's prefab assets: the training dummy, the hammer and its build table, the
// workbench, the materials, a sword, a shield, a bow with arrows, a crossbow with bolts, the
// effects, and the words that name them. Icons are blank sprites.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Load builds each prefab as a child of one holder that is deactivated before any prefab is made,
/// so adding their components sends no Awake. A copy made later with Instantiate and no parent is
/// active, so it wakes then. Each item's icon is a single blank sprite named after its prefab.
/// Words keys are the tokens without their leading $.
/// </summary>
public static class GameAssets
{
    /// <summary>Builds every prefab under an inactive holder, so none of them wakes.</summary>
    public static List<GameObject> Load()
    {
        var holder = new GameObject("_prefabs");
        holder.SetActive(false);
        var prefabs = new List<GameObject>();
        GameObject Make(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            prefabs.Add(go);
            return go;
        }

        GameObject dummy = Make("piece_TrainingDummy");
        dummy.AddComponent<Character>().m_name = "$piece_trainingdummy";
        dummy.AddComponent<BaseAI>();
        dummy.AddComponent<Piece>().m_name = "$piece_trainingdummy";
        dummy.AddComponent<ZNetView>();
        BoxCollider box = dummy.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.6f, 2f, 0.6f);

        GameObject bench = Make("piece_workbench");
        bench.AddComponent<CraftingStation>();
        bench.AddComponent<Piece>().m_name = "$piece_workbench";

        GameObject hammer = Item(Make("Hammer"), "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();

        foreach (string material in new[] { "SurtlingCore", "Ectoplasm", "Guck", "Ruby", "AmberPearl", "FlametalNew", "SilverNecklace", "Eitr", "BlackCore", "MoltenCore", "Wood", "LeatherScraps", "Flint" })
            Item(Make(material), "$item_" + material.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material, 50);

        Weapon(Make("SwordIron"), "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "");
        Weapon(Make("ShieldWood"), "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, "");
        Weapon(Make("Bow"), "$item_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, "arrow").m_attack.m_bowDraw = true;
        Weapon(Make("Crossbow"), "$item_crossbow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, "bolt").m_attack.m_requiresReload = true;
        Item(Make("ArrowWood"), "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100).GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "arrow";
        Item(Make("BoltBone"), "$item_bolt_bone", ItemDrop.ItemData.ItemType.Ammo, 100).GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "bolt";

        foreach (string effect in new[] { "vfx_HitSparks", "vfx_ForgeAddFuel" })
        {
            GameObject vfx = Make(effect);
            Particles(vfx, "sparks", "spark", 0.1f, 0.4f);
            Particles(vfx, "smoke", "smoke_soft", 1.5f, 4f);
        }
        Make("sfx_trainingdummy_idle");
        Make("sfx_gui_button");
        return prefabs;
    }

    /// <summary>The game's words for the tokens of these prefabs.</summary>
    public static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "piece_trainingdummy", "Training dummy" }, { "piece_workbench", "Workbench" },
        { "item_hammer", "Hammer" }, { "item_surtlingcore", "Surtling core" }, { "item_ectoplasm", "Ectoplasm" },
        { "item_guck", "Guck" }, { "item_ruby", "Ruby" }, { "item_amberpearl", "Amber pearl" },
        { "item_flametalnew", "Flametal" }, { "item_silvernecklace", "Silver necklace" }, { "item_eitr", "Eitr" },
        { "item_blackcore", "Black core" }, { "item_moltencore", "Molten core" }, { "item_wood", "Wood" },
        { "item_leatherscraps", "Leather scraps" }, { "item_flint", "Flint" }, { "item_sword_iron", "Iron sword" },
        { "item_shield_wood", "Wood shield" }, { "item_bow", "Bow" }, { "item_crossbow", "Crossbow" },
        { "item_arrow_wood", "Wood arrow" }, { "item_bolt_bone", "Bone bolt" }, { "skill_swords", "Swords" },
        { "skill_blocking", "Blocking" }, { "skill_bows", "Bows" }, { "skill_crossbows", "Crossbows" },
    };

    private static GameObject Item(GameObject go, string token, ItemDrop.ItemData.ItemType type, int stack)
    {
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_icons = new[] { new Sprite { name = go.name } };
        return go;
    }

    private static ItemDrop.ItemData.SharedData Weapon(GameObject go, string token, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string ammo)
    {
        ItemDrop.ItemData.SharedData shared = Item(go, token, type, 1).GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_skillType = skill;
        shared.m_useDurability = true;
        shared.m_ammoType = ammo;
        return shared;
    }

    private static void Particles(GameObject effect, string name, string material, float size, float life)
    {
        var part = new GameObject(name);
        part.transform.SetParent(effect.transform, false);
        ParticleSystem ps = part.AddComponent<ParticleSystem>();
        ps.startSize = size;
        ps.startLifetime = life;
        part.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material { name = material };
    }
}
