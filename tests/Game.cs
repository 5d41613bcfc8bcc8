/*
 * Builds the fake game install that every test runs against and starts the plug-in in it once. The
 * constructor writes a temporary folder with BepInEx config, a font bundle, a memo file, and the
 * game's and mod's SQLite card and localization databases. It then starts a local 17lands
 * replacement, points DraftRatingManager at it, adds the plug-in to a game object and runs two
 * stub frames. GameCollection makes xUnit share one Game among all classes marked
 * [Collection("Game")]; Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Microsoft.Data.Sqlite;
using MtgaMod.Manager;
using SeventeenLands;
using UnityEngine;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Loc;
using Wotc.Mtga.Loc.CachingPatterns;
using Xunit;

namespace MtgaMod.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so tests that change static settings do
    /// not race.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<Game>
    {
    }

    /// <summary>
    /// One game folder with every optional file, a 17lands replacement, and one start of the
    /// plug-in, shared by every test.
    /// </summary>
    public class Game : IDisposable
    {
        // Card texts: en-US, the game's ja-JP, and the mod's Chinese in the ja-JP slot (null: missing).
        public static readonly (uint LocId, string En, string Ja, string Zh)[] Texts =
        {
            (11, "Ember Bolt", "残り火の稲妻", "余烬闪电"),
            (12, "Tide Caller", "潮呼び", null),
            (13, "Grave Whisper", "墓の囁き", "墓地低语"),
            (14, "Oak Sentinel", "樫の番兵", "橡木哨兵"),
            (21, "Creature", "クリーチャー", "生物"),
            (22, "Instant", "インスタント", null)
        };

        /// <summary>
        /// Client texts by key, laid out like Texts; the mod's file leaves out rows with no
        /// Chinese, such as the settings title.
        /// </summary>
        public static readonly (string Key, string En, string Ja, string Zh)[] ClientTexts =
        {
            ("MainNav/DeckBuilder/Deck_Label", "Deck", "デッキ", "套牌"),
            ("MainNav/DeckBuilder/Sideboard_Label", "Sideboard", "サイドボード", "备牌"),
            ("Enum/Rarity/Common", "Common", "コモン", "普通"),
            ("MainNav/Settings/Title", "Settings", "設定", null)
        };

        public Game()
        {
            Folder = Directory.CreateTempSubdirectory("MtgaMod").FullName;
            var extras = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "extras")).FullName;
            Directory.CreateDirectory(Path.Combine(extras, "fonts"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            // The stub asset bundle is a text file of asset names, so this bundle holds one font,
            // testfont SDF.
            File.WriteAllText(Path.Combine(extras, "fonts", "testfont"), "testfont SDF\n");
            // One memo, for Ember Bolt, which the hover and memo tests read back.
            File.WriteAllText(Path.Combine(extras, "memo.json"), "[{\"name\": \"Ember Bolt\", \"memo\": \"先手必抓\"}]");
            // DataAmountThreshold = 10 is the game count below which the draft tests expect ???
            // instead of a rating.
            File.WriteAllLines(Path.Combine(Folder, "BepInEx", "config", "MtgaMod.cfg"), new[]
            {
                "[config]", "FontName = testfont", "DefaultFormat = Historic", "DataAmountThreshold = 10",
                "DisplayCardMemo = true", "CollectionUseFour = true", "ShowBoOneTimer = true",
                "AutoCheckModUpdate = true", "QuickActionMode = true"
            });
            GameCardDbPath = Path.Combine(Folder, "Raw_CardDatabase_game.mtga");
            GameClientDbPath = Path.Combine(Folder, "Raw_ClientLocalization_game.mtga");
            WriteCardDatabase(GameCardDbPath, false);
            WriteCardDatabase(Path.Combine(extras, "Raw_CardDatabase_mod.mtga"), true);
            WriteClientDatabase(GameClientDbPath, false);
            WriteClientDatabase(Path.Combine(extras, "Raw_ClientLocalization_mod.mtga"), true);

            // The server answers from the 17lands game and pick records, and _apiUri is set by
            // reflection so the mod queries it.
            Server = new CardDataServer(SeventeenLandsRecords.Games(), SeventeenLandsRecords.Picks());
            Traverse.Create(typeof(DraftRatingManager)).Field("_apiUri").SetValue(Server.ApiUri);
            // Relative paths now resolve inside the temporary folder.
            Directory.SetCurrentDirectory(Folder);
            Languages.CurrentLanguage = "ja-JP";

            PluginObject = new GameObject("BepInEx_Manager");
            // AddComponent runs the plug-in's Awake, and the frame after it runs its Update and
            // LateUpdate.
            Plugin = PluginObject.AddComponent<MtgaMod>();
            PlayerLoop.RunFrame();
            // Records whether the plug-in object is still active after a frame with no
            // SystemMessageManager; the second frame runs with one present.
            ActiveBeforeGameUi = PluginObject.activeSelf;
            Messages = new GameObject("SystemMessageManager").AddComponent<SystemMessageManager>();
            PlayerLoop.RunFrame();
        }

        public string Folder { get; }
        public string GameCardDbPath { get; }
        public string GameClientDbPath { get; }
        public CardDataServer Server { get; }
        public GameObject PluginObject { get; }
        public MtgaMod Plugin { get; }
        public bool ActiveBeforeGameUi { get; }
        public SystemMessageManager Messages { get; }

        public static void WriteCardDatabase(string path, bool mod, bool older = false)
        {
            // Ids 1001 to 1004, with 1004 left out of the mod file. For example, 1001 gives grpId
            // 1001, title 11, art 501, set TST and collector number "1".
            var cards = new uint[] { 1001, 1002, 1003, 1004 }.Where(id => !mod || id != 1004)
                .Select(id => new object[] { id, id - 990, id - 500, "TST", (id - 1000).ToString() });
            // older drops the ArtId column and its value. The mod file keeps only the first
            // CardType enum and leaves out texts with no Chinese.
            WriteDatabase(path,
                ("Cards", older ? "GrpId, TitleId, ExpansionCode, CollectorNumber" : "GrpId, TitleId, ArtId, ExpansionCode, CollectorNumber",
                    cards.Select(c => older ? new object[] { c[0], c[1], c[3], c[4] } : c)),
                ("Enums", "Type, Value, LocId", new[] { new object[] { "CardType", 1, 21 }, new object[] { "CardType", 2, 22 } }.Take(mod ? 1 : 2)),
                ("Localizations_enUS", "LocId, Formatted, Loc", Texts.Select(t => new object[] { t.LocId, t.En, t.En })),
                ("Localizations_jaJP", "LocId, Formatted, Loc", Texts.Where(t => !mod || t.Zh != null).Select(t => new object[] { t.LocId, mod ? t.Zh : t.Ja, mod ? t.Zh : t.Ja })));
        }

        private static void WriteClientDatabase(string path, bool mod)
        {
            WriteDatabase(path, ("Localizations", "Key, Language, Text",
                ClientTexts.Select(t => new object[] { t.Key, "enUS", t.En })
                    .Concat(ClientTexts.Where(t => !mod || t.Zh != null).Select(t => new object[] { t.Key, "jaJP", mod ? t.Zh : t.Ja }))));
        }

        private static void WriteDatabase(string path, params (string Table, string Columns, IEnumerable<object[]> Rows)[] tables)
        {
            // Pooling=False closes the file with the connection, so it can later be opened
            // read-only and the folder deleted in Dispose.
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            foreach (var (table, columns, rows) in tables)
            {
                // Table and column names are pasted into the SQL untyped, and CREATE TABLE fails
                // on an existing table, so each path must be new.
                new SqliteCommand($"CREATE TABLE {table} ({columns})", connection).ExecuteNonQuery();
                foreach (var row in rows)
                {
                    // Values are bound as @p0, @p1, and so on, with one INSERT per row.
                    var insert = new SqliteCommand($"INSERT INTO {table} VALUES ({string.Join(", ", row.Select((_, i) => "@p" + i))})", connection);
                    for (var i = 0; i < row.Length; i++)
                    {
                        insert.Parameters.AddWithValue("@p" + i, row[i]);
                    }
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The game's card database as the game builds it, on its own connection to the game's file.
        /// </summary>
        public (SqlGreLocalizationProvider Text, SqlCardDataProvider Cards, SqlDirectDatabaseUtilities Direct, CardDatabase Database, SqliteConnection[] Connections) BuildCardDatabase()
        {
            // Builds three read-only connections, one per provider, all on the game's file and
            // never the mod's.
            var connections = Enumerable.Range(0, 3).Select(_ => new SqliteConnection($"Data Source={GameCardDbPath};Mode=ReadOnly;Pooling=False")).ToArray();
            foreach (var connection in connections)
            {
                connection.Open();
            }
            var text = new SqlGreLocalizationProvider(connections[0], null, new DictionaryCache<(uint, bool), string>(), new DictionaryCache<(string, int), uint>(), null);
            var cards = new SqlCardDataProvider(connections[1], null, null, new DictionaryCache<uint, CardPrintingRecord>(), new DictionaryCache<uint, GreClient.CardData.CardPrintingData>());
            var direct = new SqlDirectDatabaseUtilities(connections[2], null, cards, null, new DictionaryCache<uint, CardPrintingRecord>(), new DictionaryCache<uint, GreClient.CardData.CardPrintingData>(), new DictionaryCache<(uint, bool), string>());
            // The connections are returned so a caller can close them; CardDatabase joins the card
            // and text providers.
            return (text, cards, direct, new CardDatabase(cards, text), connections);
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Checks up to 200 times, 50 ms apart, about 10 seconds in all.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            // A final check decides the result, so a condition met at the last moment still
            // passes.
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The server is stopped before the folder holding the databases is deleted.
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
