using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrainingDummy
{
    /// <summary>The training dummy called DummySeals, built with the hammer: a copy of
    /// the game's training dummy that never dies or staggers, with its own use
    /// component.</summary>
    internal static class DummySeals
    {
        internal const string PrefabName = "TD_DummySeals";
        internal const string Vanilla = "piece_TrainingDummy";
        internal const string DisplayName = "DummySeals";

        private static GameObject storage;

        internal static void Release()
        {
            if (storage != null) UnityEngine.Object.Destroy(storage);
            storage = null;
        }

        internal static void Register(ZNetScene scene)
        {
            // Drops any copy from an earlier scene first, so re-entering a world does not build a
            // second one.
            Release();

            GameObject vanilla = scene.GetPrefab(Vanilla);
            if (vanilla == null)
            {
                TrainingDummyPlugin.Log.LogWarning("The game's " + Vanilla + " was not found in this game version, no DummySeals.");
                return;
            }

            storage = new GameObject("Training Dummy storage");
            // The holder is inactive, so the copy parented under it never runs its own Awake or
            // appears in the world.
            storage.SetActive(false);
            storage.transform.SetParent(scene.transform, false);

            // the hammer's build table
            GameObject hammerPrefab = scene.GetPrefab("Hammer");
            PieceTable hammer = hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            // Null entries and an earlier copy of this piece are removed so the table never lists
            // it twice.
            if (hammer != null) hammer.m_pieces.RemoveAll(p => p == null || p.name == PrefabName); // an old one must not stay

            // Instantiating with worldPositionStays false keeps the vanilla local transform under
            // the inactive holder.
            GameObject go = UnityEngine.Object.Instantiate(vanilla, storage.transform, false);
            go.name = PrefabName;

            Character ch = go.GetComponent<Character>();
            if (ch != null)
            {
                // The huge health and a full heal every 5 seconds keep it from being destroyed by
                // training hits.
                ch.m_health = 1000000f;   // a lot, and keeps healing
                ch.m_regenAllHPTime = 5f;
                ch.m_name = DisplayName;
                // it never staggers
                ch.m_staggerWhenBlocked = false;
                ch.m_staggerDamageFactor = 0f;
            }

            // the piece part of its own, so the hammer builds it with the game's own
            // mechanics; the recipe of the game's training dummy is kept if it has one
            Piece p = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            // Read before any change so the vanilla recipe decides whether the fallback is used.
            int ownResources = p.m_resources != null ? p.m_resources.Length : 0;
            p.m_name = DisplayName;
            p.m_description = "A training dummy that trains your skill while you stand in front of it. Press E to add fuel and start.";
            p.m_category = Piece.PieceCategory.Misc;
            GameObject bench = scene.GetPrefab("piece_workbench");
            p.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
            if (p.m_craftingStation == null) TrainingDummyPlugin.Log.LogWarning("DummySeals: the workbench was not found, so no workbench is needed to build it.");
            p.m_enabled = true;
            p.m_canBeRemoved = true;
            // The fallback leaves out any material the scene lacks, so the recipe can end up
            // shorter or empty.
            if (ownResources == 0)
            {
                // the game's piece had no recipe: a plain one instead
                List<Piece.Requirement> req = new List<Piece.Requirement>();
                foreach (Tuple<string, int> cost in FallbackCost)
                {
                    GameObject cp = scene.GetPrefab(cost.Item1);
                    ItemDrop id = cp != null ? cp.GetComponent<ItemDrop>() : null;
                    if (id == null) { TrainingDummyPlugin.Log.LogWarning("DummySeals: requirement " + cost.Item1 + " not found, left out."); continue; }
                    req.Add(new Piece.Requirement { m_resItem = id, m_amount = cost.Item2, m_recover = true });
                }
                p.m_resources = req.ToArray();
            }
            System.Text.StringBuilder written = new System.Text.StringBuilder();
            foreach (Piece.Requirement r in p.m_resources) if (r != null && r.m_resItem != null) written.Append(r.m_resItem.name).Append('x').Append(r.m_amount).Append(' ');

            go.AddComponent<TrainingDummyUse>();

            // registered in the scene under the stable hash of its name
            var named = typeof(ZNetScene).GetField("m_namedPrefabs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var map = (Dictionary<int, GameObject>)named.GetValue(scene);
            // The scene looks prefabs up by the stable hash of the name, which matches on every
            // client; the private map is written through reflection.
            int hash = PrefabName.GetStableHashCode();
            map[hash] = go;
            // The prefab list is checked first so a repeated registration does not add it twice.
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);

            // Added only after the use component and registration, so the hammer offers a fully
            // built piece.
            if (hammer != null) hammer.m_pieces.Add(go);
            TrainingDummyPlugin.Log.LogInfo("DummySeals registered" + (hammer != null ? " (hammer, Misc tab)" : " (no hammer table found)") + "; recipe " + (ownResources > 0 ? "of the game's piece" : "plain") + ": " + written.ToString().Trim() + ".");
        }

        // the recipe used when the game's piece has none
        private static readonly Tuple<string, int>[] FallbackCost = new[]
        {
            new Tuple<string, int>("Wood", 20),
            new Tuple<string, int>("LeatherScraps", 10),
            new Tuple<string, int>("Flint", 5)
        };
    }
}
