/*
 * Drives the training dummy mod through Host, a scripted session rooted in a new BepInEx folder,
 * whose Do method takes text actions such as give, build, use and click and returns a reply.
 * Start, WithDummy and Ready build worlds in layers: an empty session, then one with a placed
 * DummySeals piece, then one where rubies are added through the dummy's panel. They are internal,
 * so other test classes can use them. The tests check that the piece is registered on the hammer,
 * how its recipe falls back, building, hover text, and how Host answers a mistaken action.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace TrainingDummy.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// An empty session whose BepInEx folder lies under its own new folder.
        /// </summary>
        internal static Host Start() { return new Host(Path.Combine(Folders.Fresh(), "BepInEx")); }

        /// <summary>A world with a placed dummy and the materials for it given.</summary>
        internal static Host WithDummy()
        {
            Host host = Start();
            // Exactly the plain recipe: 20 wood, 10 leather scraps and 5 flint, all taken by
            // build.
            host.Do("give Wood 20");
            host.Do("give LeatherScraps 10");
            host.Do("give Flint 5");
            Assert.StartsWith("Placed DummySeals", host.Do("build"));
            return host;
        }

        /// <summary>A placed dummy with Ruby in it and the player holding what it trains with.</summary>
        internal static Host Ready(int rubies, params string[] items)
        {
            Host host = WithDummy();
            // Each item is given and equipped before the rubies go in.
            foreach (string item in items)
            {
                host.Do("give " + item);
                host.Do("equip " + item);
            }
            // use opens the dummy, shift Ruby and click add move the rubies in; the hover test
            // below shows three of them as 12 minutes.
            host.Do("give Ruby " + rubies);
            host.Do("use");
            host.Do("shift Ruby");
            host.Do("click add");
            return host;
        }

        /// <summary>
        /// Counts the DummySeals entries in the hammer's piece table; a count of one after a second
        /// scene shows no duplicate entry.
        /// </summary>
        private static int Listed()
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            return table.m_pieces.Count(p => p != null && p.name == "TD_DummySeals");
        }

        /// <summary>
        /// FindObjectsOfTypeAll also finds inactive objects, so a hidden storage object is still
        /// found.
        /// </summary>
        private static GameObject Storage() { return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "Training Dummy storage"); }

        [Fact]
        public void TheSceneRegistersDummySealsOnceAndReleasesItWhenDestroyed()
        {
            using (Host host = Start())
            {
                Assert.Contains("[Info:Training Dummy] DummySeals registered (hammer, Misc tab); recipe plain: Woodx20 LeatherScrapsx10 Flintx5.", host.Log);
                GameObject registered = ZNetScene.instance.GetPrefab(DummySeals.PrefabName);
                Piece piece = registered.GetComponent<Piece>();
                Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
                Assert.Equal("piece_workbench", piece.m_craftingStation.name);
                // The registered piece has its category, workbench station and a health of
                // 1000000.
                Assert.Equal(1000000f, registered.GetComponent<Character>().m_health);

                // the world is entered again: a second scene wakes with the same prefabs
                GameObject first = Storage();
                // Created inactive so the prefab list is filled before Awake runs when it is set
                // active.
                var again = new GameObject("_ZNetScene");
                again.SetActive(false);
                again.AddComponent<ZNetScene>().m_prefabs.AddRange(ZNetScene.instance.m_prefabs);
                again.SetActive(true);
                Assert.Equal(1, Listed());
                // Unity's == is true against null for a destroyed object, so the first storage
                // object is gone after the second scene registers.
                Assert.True(first == null);

                // Destroying the second scene leaves no storage object behind.
                Object.Destroy(again);
                Assert.Null(Storage());
            }
        }

        [Fact]
        public void AWorldWithoutTheGamesDummyRegistersNothing()
        {
            // Without the game's piece_TrainingDummy a warning is logged and nothing is listed or
            // registered.
            using (var host = new Host(Path.Combine(Folders.Fresh(), "BepInEx"), prefabs => prefabs.RemoveAll(p => p.name == "piece_TrainingDummy")))
            {
                Assert.Contains(host.Log, l => l.StartsWith("[Warning:Training Dummy] The game's piece_TrainingDummy was not found"));
                Assert.Equal(0, Listed());
                Assert.Null(ZNetScene.instance.GetPrefab(DummySeals.PrefabName));
            }
        }

        [Fact]
        public void TheGamesRecipeIsKeptAndAMissingFallbackMaterialIsLeftOut()
        {
            using (var host = new Host(Path.Combine(Folders.Fresh(), "BepInEx"), prefabs =>
            {
                var ruby = prefabs.Single(p => p.name == "Ruby").GetComponent<ItemDrop>();
                // The game's piece asks for two rubies, and that recipe is kept instead of the
                // plain one.
                prefabs.Single(p => p.name == "piece_TrainingDummy").GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ruby, m_amount = 2 } };
            }))
                Assert.Contains(host.Log, l => l.EndsWith("recipe of the game's piece: Rubyx2."));

            // With Flint removed, the plain recipe drops it with a warning and keeps wood and
            // leather scraps.
            using (var host = new Host(Path.Combine(Folders.Fresh(), "BepInEx"), prefabs => prefabs.RemoveAll(p => p.name == "Flint")))
            {
                Assert.Contains("[Warning:Training Dummy] DummySeals: requirement Flint not found, left out.", host.Log);
                Assert.Contains(host.Log, l => l.EndsWith("recipe plain: Woodx20 LeatherScrapsx10."));
            }
        }

        [Fact]
        public void BuildingIsOfferedBeforeTheMaterialsAreSeenAndTakesThem()
        {
            using (Host host = Start())
            {
                Piece piece = ZNetScene.instance.GetPrefab(DummySeals.PrefabName).GetComponent<Piece>();
                // IsKnown is true with no materials held, so the piece is offered before any
                // material is seen.
                Assert.True(host.Player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
                Assert.Equal("centre: Missing: Wood x20, Leather scraps x10, Flint x5", host.Do("build"));
                Assert.Null(host.Dummy);

                // 25 wood with 20 taken leaves the 5 that status shows.
                host.Do("give Wood 25");
                host.Do("give LeatherScraps 10");
                host.Do("give Flint 5");
                Assert.Equal("Placed DummySeals at (0.00, 0.00, 2.00).", host.Do("build"));
                Assert.Contains("inventory: Hammer x1, Wood x5", host.Do("status"));
                Assert.NotNull(host.Dummy.GetComponent<TrainingDummyUse>());
            }
        }

        [Fact]
        public void HoverShowsTheNameTheStoredMinutesTheUseKeyAndAPhrase()
        {
            using (Host host = WithDummy())
            {
                // Hover: the piece name twice, inactive while empty, then the use key E and a
                // phrase.
                Assert.Matches(@"^DummySeals\nDummySeals\ninactive\n\[<color=yellow><b>E</b></color>\] \w", host.Do("hover"));
                host.Do("give Ruby 3");
                host.Do("use");
                host.Do("shift Ruby");
                host.Do("click add");
                Assert.Contains("\n12 min stored\n", host.Do("hover"));
            }
        }

        [Fact]
        public void AMistakenActionSaysSoAndTheHostGoesOn()
        {
            using (Host host = Start())
            {
                // Each mistaken action returns a message instead of throwing, and status still
                // answers afterwards.
                Assert.Equal("No item Nothing.", host.Do("give Nothing"));
                Assert.Equal("No dummy is placed.", host.Do("hover"));
                Assert.Equal("No panel is open.", host.Do("click add"));
                Assert.Equal("Cannot read the action: wait soon", host.Do("wait soon"));
                Assert.Contains("inventory: Hammer x1", host.Do("status"));
            }
        }
    }
}
