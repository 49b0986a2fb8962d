/*
 * Keeps the materials table and the component that sits on each dummy. TrainingItems parses the
 * "prefab=minutes" config text into a list sorted by minutes, and it re-parses only when that text
 * changes. Capacity is three segments long. TrainingDummyUse keeps the stored minutes, the current
 * user and a heartbeat time in the dummy's ZDO, so every client reads the same state. Its Update
 * plays sparks, creaks and banter only for a local player within 28 m. Interact either resumes a
 * paused session through Training or opens TrainingWindow. Every ZDO write claims ownership first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TrainingDummy
{
    /// <summary>The materials the dummy takes, with the minutes each one of them gives,
    /// sorted from the fewest minutes to the most.</summary>
    internal static class TrainingItems
    {
        /// <summary>
        /// The config text the list was last built from. It starts as null, and the value read
        /// below is never null, so the first read always parses.
        /// </summary>
        private static string raw;
        private static List<KeyValuePair<string, float>> list = new List<KeyValuePair<string, float>>();

        internal static List<KeyValuePair<string, float>> All
        {
            get
            {
                // A null setting is treated as empty. Splitting an empty string gives one part
                // with no '=', so the list ends up empty.
                string now = TrainingDummyPlugin.ItemMinutes.Value ?? "";
                if (now != raw)
                {
                    raw = now;
                    list = new List<KeyValuePair<string, float>>();
                    foreach (string part in now.Split(','))
                    {
                        string[] p = part.Split('=');
                        float m;
                        // A part needs exactly one '=' and a positive number, parsed with the
                        // invariant culture so "2.5" works in every locale. Anything else is
                        // dropped. "Ruby=4" becomes ("Ruby", 4). Duplicate names are all kept.
                        if (p.Length == 2 && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m) && m > 0f)
                            list.Add(new KeyValuePair<string, float>(p[0].Trim(), m));
                    }
                    // Sorts ascending by minutes. List.Sort is not stable, so items with equal
                    // minutes can come out in any order.
                    list.Sort((a, b) => a.Value.CompareTo(b.Value));
                }
                // Returns the same list instance until the config text changes.
                return list;
            }
        }

        /// <summary>
        /// Three segments. With the default 10 minutes this is 30, which is also the upper bound
        /// SetStored clamps to.
        /// </summary>
        internal static float Capacity { get { return TrainingDummyPlugin.SegmentMinutes.Value * 3f; } }

        internal static ItemDrop Item(string prefab)
        {
            // Returns null when ObjectDB does not exist yet or the prefab is unknown or has no
            // ItemDrop.
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return p != null ? p.GetComponent<ItemDrop>() : null;
        }
    }

    /// <summary>Attached to the dummy: who is training on it now (synced by the ZDO, so
    /// the banter and the creak happen for everybody near it), the hover text and the
    /// dialogue.</summary>
    public sealed class TrainingDummyUse : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// The same string as DummySeals.PrefabName.
        /// </summary>
        public const string PieceName = "TD_DummySeals";
        /// <summary>
        /// The ZDO keys for stored minutes, the current user's player id, and the network time of
        /// that user's last stamp.
        /// </summary>
        private const string KeyMinutes = "td_min";
        private const string KeyUser = "td_user";
        private const string KeyBeat = "td_beat";

        private ZNetView nview;
        private BaseAI[] brains;
        /// <summary>
        /// Deadlines in Time.time. They start at 0, so each effect can fire on the first frame it
        /// is eligible.
        /// </summary>
        private float nextWord;
        private float nextCreak;
        private float nextSpark;

        private static readonly string[] HoverWords = new string[]
        {
            "Crossfit WOD", "Burpees, no excuses", "Leg day", "Warm up, then swing",
            "Pump some iron", "Cardio with a spear", "Hit the gym", "Reps, reps, reps",
            "Sweat it out", "Beast mode", "Murph, but with swords",
            "Drop and give me twenty", "Tabata, viking style", "No pain, no gain",
            "Deadlift your enemies", "Hell week, light edition"
        };

        private void Awake()
        {
            // Searches the parents as well as this object, so a ZNetView above the component is
            // found too.
            nview = GetComponentInParent<ZNetView>();
            brains = GetComponents<BaseAI>();
        }

        private void Update()
        {
            // Evaluated before the local-player and distance checks.
            bool training = Training.Swinging(this);
            Player local = Player.m_localPlayer;
            if (local == null) return;
            float dist = (local.transform.position - transform.position).magnitude;
            if (dist > 28f) return;

            float stored = Stored;
            // Sparks appear between 0.1 and 3 stored minutes and grow denser below 1. With 2.0
            // minutes, one burst comes every 2.2–4 s. With 0.5 minutes, four bursts come every
            // 0.8–1.6 s.
            bool sparking = stored >= 0.1f && stored < 3f;
            bool guttering = stored < 1f;

            if (sparking && Time.time >= nextSpark)
            {
                nextSpark = Time.time + (guttering ? UnityEngine.Random.Range(0.8f, 1.6f) : UnityEngine.Random.Range(2.2f, 4f));
                Sparks(guttering ? 4 : 1);
            }

            // Creaks only while training and with between 0.02 and 3 stored minutes.
            if (training && stored > 0.02f && stored < 3f && Time.time >= nextCreak)
            {
                // the closer it is to empty, the more often it creaks
                nextCreak = Time.time + (guttering ? UnityEngine.Random.Range(4f, 8f) : UnityEngine.Random.Range(22f, 36f));
                Effect("sfx_trainingdummy_idle", Center());
            }

            // Speaks only during training. Its deadline can also be pushed back by the distance
            // check or by a failure.
            if (!training || Chat.instance == null || Time.time < nextWord) return;
            if (dist > 16f) { nextWord = Time.time + 3f; return; }  // next time near by, not now
            nextWord = Time.time + UnityEngine.Random.Range(8f, 13f);
            // A failure is logged and silences the dummy for 60 s, so the warning does not repeat
            // every few seconds.
            try { Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.4f, 0f), 24f, 6.5f, "", Banter.Next(true), false); }
            catch (Exception e) { TrainingDummyPlugin.Log.LogWarning("The dummy could not speak: " + e.Message); nextWord = Time.time + 60f; }
        }

        /// <summary>
        /// Shouts a random scold. It does nothing without a Chat instance and only logs failures.
        /// </summary>
        internal void Scold()
        {
            try { if (Chat.instance != null) Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.4f, 0f), 30f, 6f, "", Banter.Scolding(), true); }
            catch (Exception e) { TrainingDummyPlugin.Log.LogWarning("The dummy could not shout: " + e.Message); }
        }

        // the steam and smoke of the particle effects we crash into: out; the sparks stay
        private static readonly string[] SmokyWords = new string[] { "smoke", "steam", "dust", "fume", "haze", "cloud", "puff", "ash", "vapor", "mist", "fog" };
        /// <summary>
        /// Prefab names whose particle parts have already been logged. It is static, so each prefab
        /// is described once for all dummies.
        /// </summary>
        private static readonly HashSet<string> described = new HashSet<string>();

        /// <summary>
        /// Plain substring match. The words are lower case and callers pass lower-cased names.
        /// </summary>
        private static bool Smoky(string text)
        {
            foreach (string word in SmokyWords) if (text.Contains(word)) return true;
            return false;
        }

        /// <summary>
        /// Spawns the prefab at the point without rotation and silently skips missing prefabs. With
        /// noSmoke, it then strips the particle systems judged smoky from the new instance.
        /// </summary>
        private static void Effect(string prefabName, Vector3 at, bool noSmoke = false)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            if (!noSmoke) return;
            // HashSet.Add is true only the first time a name is added, which turns on the one-time
            // log.
            bool first = described.Add(prefabName);
            System.Text.StringBuilder log = first ? new System.Text.StringBuilder() : null;
            foreach (ParticleSystem ps in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer render = ps.GetComponent<ParticleSystemRenderer>();
                Material mat = render != null ? render.sharedMaterial : null;
                string objName = ps.gameObject.name.ToLowerInvariant();
                string matName = mat != null ? mat.name.ToLowerInvariant() : "";
                string texName = mat != null && mat.mainTexture != null ? mat.mainTexture.name.ToLowerInvariant() : "";
                ParticleSystem.MainModule main = ps.main;
                // For a constant curve, constantMax is the value itself.
                float size = main.startSize.constantMax;
                float life = main.startLifetime.constantMax;
                // A system counts as smoke by its name, material or texture, or by being large and
                // long-lived. Size 0.6 with life 2 is removed. Size 0.6 with life 1 is kept unless
                // its name matches.
                bool puff = Smoky(objName) || Smoky(matName) || Smoky(texName)
                    || (size >= 0.5f && life >= 1.5f);
                if (first) log.Append(ps.gameObject.name).Append(" [").Append(matName).Append(" / ").Append(texName)
                    .Append(" / size ").Append(size.ToString("0.##")).Append(" / life ").Append(life.ToString("0.##"))
                    .Append(puff ? " / OUT" : " / kept").Append("]  ");
                // Destroys the whole GameObject, including its children.
                if (puff) UnityEngine.Object.Destroy(ps.gameObject);
            }
            if (first) TrainingDummyPlugin.Log.LogInfo("Training Dummy: the parts of " + prefabName + ": " + log.ToString().Trim());
        }

        internal void Sparks(int bursts)
        {
            Vector3 at = Center();
            for (int i = 0; i < bursts; i++)
            {
                // Scatters each burst ±0.4 m sideways and from 0.3 m below to 0.6 m above the
                // centre.
                Vector3 p = at + new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.3f, 0.6f), UnityEngine.Random.Range(-0.4f, 0.4f));
                Effect("vfx_ForgeAddFuel", p, true);
                Effect("vfx_HitSparks", p, true);
            }
        }

        /// <summary>
        /// Null when there is no view or the view is not valid. Every ZDO read and write below goes
        /// through this.
        /// </summary>
        private ZDO Zdo { get { return nview != null && nview.IsValid() ? nview.GetZDO() : null; } }

        /// <summary>
        /// Reads as 0 when there is no ZDO.
        /// </summary>
        internal float Stored { get { ZDO z = Zdo; return z != null ? z.GetFloat(KeyMinutes, 0f) : 0f; } }

        internal void SetStored(float minutes)
        {
            ZDO z = Zdo;
            if (z == null) return;
            nview.ClaimOwnership();
            // Clamped to the range 0 to Capacity. With a capacity of 30, SetStored(34) stores 30.
            z.Set(KeyMinutes, Mathf.Clamp(minutes, 0f, TrainingItems.Capacity));
        }

        /// <summary>Whether another player has used the dummy within the last eight
        /// seconds.</summary>
        internal bool BusyWithOther
        {
            get
            {
                ZDO z = Zdo;
                if (z == null) return false;
                long user = z.GetLong(KeyUser, 0L);
                // No user, or the local player as the user, never counts as busy.
                if (user == 0L || (Player.m_localPlayer != null && user == Player.m_localPlayer.GetPlayerID())) return false;
                // Busy only while the last stamp is under 8 seconds old, measured in network time.
                // The stamp is stored as a float.
                return ZNet.instance != null && ZNet.instance.GetTimeSeconds() - z.GetFloat(KeyBeat, 0f) < 8.0;
            }
        }

        /// <summary>
        /// Stamp(true) records the local player and the current time. Stamp(false) clears the user
        /// but still refreshes the time.
        /// </summary>
        internal void Stamp(bool on)
        {
            ZDO z = Zdo;
            if (z == null || Player.m_localPlayer == null) return;
            nview.ClaimOwnership();
            z.Set(KeyUser, on ? Player.m_localPlayer.GetPlayerID() : 0L);
            z.Set(KeyBeat, ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0f);
        }

        /// <summary>
        /// ZDOID.None when there is no ZDO.
        /// </summary>
        internal ZDOID Id { get { ZDO z = Zdo; return z != null ? z.m_uid : ZDOID.None; } }
        /// <summary>How many are training on it now.</summary>
        internal int Trainers { get { ZDO z = Zdo; return z != null ? z.GetInt("td_n", 0) : 0; } }

        internal Vector3 Center()
        {
            bool any = false;
            // Falls back to 1 m above the pivot when there are no solid colliders.
            Bounds b = new Bounds(transform.position + Vector3.up, Vector3.zero);
            foreach (Collider col in GetComponentsInChildren<Collider>())
            {
                // Trigger colliders are skipped, so only solid shapes set the centre.
                if (col == null || col.isTrigger) continue;
                if (!any) { b = col.bounds; any = true; }
                else b.Encapsulate(col.bounds);
            }
            return b.center;
        }

        /// <summary>What this dummy's colliders are made of (mesh ones too).</summary>
        internal string ColliderKinds()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c == null) continue;
                sb.Append(c.GetType().Name).Append(c.isTrigger ? "(trigger) " : " ");
            }
            return sb.ToString().Trim();
        }

        /// <summary>The closest point of any of its colliders; non-convex mesh colliders
        /// are measured by their bounds.</summary>
        internal Vector3 Closest(Vector3 from)
        {
            Vector3 best = transform.position;
            float bestDist = float.MaxValue;
            foreach (Collider col in GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger) continue;
                // Unity's Collider.ClosestPoint works only with convex mesh colliders, so a
                // non-convex mesh uses its bounding box instead.
                Vector3 p = col is MeshCollider && !((MeshCollider)col).convex ? col.bounds.ClosestPoint(from) : col.ClosestPoint(from);
                // Squared distance keeps the same order as real distance without a square root.
                float d = (p - from).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        public string GetHoverName() { return DummySeals.DisplayName; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            float stored = Stored;
            // Shows "(paused)" only when the paused session belongs to this dummy. The object
            // casts make this a reference comparison, bypassing Unity's overloaded ==.
            string header = DummySeals.DisplayName + (Training.Active && (object)Training.Dummy == (object)this && Training.Paused ? " (paused)" : "");
            // Rounds up, so 0.3 stored minutes shows as "1 min stored".
            if (stored > 0.05f) header += "\n" + Mathf.CeilToInt(stored) + " min stored";
            else header += "\ninactive";
            // The phrase changes every 12 s. The instance id offsets it, so dummies side by side
            // usually show different phrases.
            int i = Mathf.Abs((int)(Time.time / 12f) + GetInstanceID()) % HoverWords.Length;
            // Falls back to "E" before localization exists.
            string use = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "E";
            return header + "\n[<color=yellow><b>" + use + "</b></color>] " + HoverWords[i];
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and any user other than the local player are refused.
            if (hold || user != (Humanoid)Player.m_localPlayer) return false;
            // On the dummy of a paused session the tap resumes it instead.
            if (Training.Paused && Training.Dummy == this) { Training.Resume(); return true; }
            TrainingWindow.Open(this);
            return true;
        }

        /// <summary>
        /// Items cannot be used on the dummy directly.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
