/*
 * Checks where card and interface text come from once the mod's databases are in place. Card text
 * comes from the mod's database while card ids come from the game's. Misses are retried in English
 * on the game's database. An older card database leaves the game's text as it was. Dispose hands
 * each provider its own connection and commands, and the language lists and the English deck
 * export are checked as well. Providers come from the fixture's BuildCardDatabase or from a new
 * SqlLocalizationManager on the game client database.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using HarmonyLib;
using Microsoft.Data.Sqlite;
using MtgaMod.Manager;
using TMPro;
using UnityEngine;
using Wizards.Mtga.FrontDoorModels;
using Wotc.Mtga.DuelScene.UI;
using Wotc.Mtga.Loc;
using Wotc.Mtga.Loc.CachingPatterns;
using Wotc.Mtga.Login;
using Xunit;

namespace MtgaMod.Tests
{
    [Collection("Game")]
    public class TextTests
    {
        private readonly Game _game;

        public TextTests(Game game)
        {
            _game = game;
            // xUnit builds a new instance for every test, so each test starts with ja-JP as the
            // current language, the code the language lists map to 简体中文.
            Languages.CurrentLanguage = "ja-JP";
        }

        private SqlLocalizationManager NewClientText()
        {
            // Uses a fresh dictionary cache so no text carries over from another instance.
            return new SqlLocalizationManager(_game.GameClientDbPath, null, new DictionaryCache<string, string>(), null);
        }

        [Fact]
        public void CardText_ComesFromTheModsDatabase_AndCardIdsFromTheGames()
        {
            var db = _game.BuildCardDatabase();

            // Titles, enum text and search read the mod's text, while GetCardIds lists the game's
            // four cards.
            Assert.Equal("余烬闪电", db.Database.CardTitleProvider.GetCardTitle(1001, null, true, null, false));
            Assert.Equal(21u, db.Text.GetEnumLocId("CardType", 1));
            Assert.Equal("生物", db.Text.GetLocalizedText(21, null, false));
            // Both terms must hit, and title 11 contains 余烬 as well as 闪电.
            Assert.Equal(new HashSet<uint> { 11 }, db.Text.GetLocIdsForSearchTerms("余烬", new List<string> { "闪电" }));
            Assert.True(db.Direct.TryGetLocIdFromLocalizedText("ja-JP", "墓地低语", out var locId));
            Assert.Equal(13u, locId);
            Assert.Equal(new uint[] { 1001, 1002, 1003, 1004 }, db.Cards.GetCardIds());
        }

        [Fact]
        public void Misses_AreTriedOnceMoreInEnglishOnTheGamesDatabase()
        {
            var db = _game.BuildCardDatabase();

            // Loc id 12 is missing from the mod's text, so the English text from the game's
            // database is returned.
            Assert.Equal("Tide Caller", db.Text.GetLocalizedText(12, null, true));
            Assert.Equal(22u, db.Text.GetEnumLocId("CardType", 2));
            Assert.Equal(new HashSet<uint> { 12 }, db.Text.GetLocIdsForSearchTerms("tide", null));
            // The English retry does not change the current language.
            Assert.Equal("ja-JP", Languages.CurrentLanguage);
            // The reverse look-up retries its own language on the game's database, and the next
            // look-up reads the mod's again, even after a name found in neither.
            Assert.True(db.Direct.TryGetLocIdFromLocalizedText("ja-JP", "潮呼び", out var locId));
            Assert.Equal(12u, locId);
            Assert.False(db.Direct.TryGetLocIdFromLocalizedText("ja-JP", "无此牌", out _));
            Assert.True(db.Direct.TryGetLocIdFromLocalizedText("ja-JP", "墓地低语", out locId));
            Assert.Equal(13u, locId);
            // A later instance retries on its own connection, the earlier one being disposed.
            db.Direct.Dispose();
            Assert.True(_game.BuildCardDatabase().Direct.TryGetLocIdFromLocalizedText("ja-JP", "潮呼び", out locId));
            Assert.Equal(12u, locId);
            Assert.Equal(14u, db.Cards.GetCardRecordById(1004, null).TitleId);
            // A client text key the mod does not cover also falls back to English.
            Assert.Equal("Settings", NewClientText().GetLocalizedText("MainNav/Settings/Title"));
        }

        [Fact]
        public void AnOlderCardDatabase_LeavesTheGamesTextAsItWas()
        {
            var older = Path.Combine(_game.Folder, "older.mtga");
            // Writes a second card database at older.mtga, which the compatibility check must
            // reject.
            Game.WriteCardDatabase(older, true, true);
            // ValidateCardDatabaseCompatibility is private and static, so it is reached by
            // reflection with a connection argument.
            var validate = Traverse.Create(typeof(LocalizationManager)).Method("ValidateCardDatabaseCompatibility", new[] { typeof(SqliteConnection) });
            // Pooling=False so that closing the connection releases the file rather than parking
            // it in Microsoft.Data.Sqlite's pool.
            using var olderConnection = new SqliteConnection($"Data Source={older};Pooling=False");
            olderConnection.Open();
            Assert.False(validate.GetValue<bool>(olderConnection));
            Assert.True(validate.GetValue<bool>(LocalizationManager.CardsDbConnection));

            // With _enableFlag off, loc id 11 gives the game's own Japanese title. The flag is
            // static on LocalizationManager, so it is restored in finally.
            var enableFlag = Traverse.Create(typeof(LocalizationManager)).Field("_enableFlag");
            enableFlag.SetValue(false);
            try
            {
                Assert.Equal("残り火の稲妻", _game.BuildCardDatabase().Text.GetLocalizedText(11, null, true));
            }
            finally
            {
                enableFlag.SetValue(true);
            }
        }

        [Fact]
        public void Dispose_GivesEachProviderItsOwnConnectionAndCommandsBack()
        {
            var db = _game.BuildCardDatabase();
            var clientText = NewClientText();
            // Every provider and the client text manager are disposed before their fields are
            // read.
            db.Text.Dispose();
            db.Cards.Dispose();
            db.Direct.Dispose();
            clientText.Dispose();

            // After Dispose each provider holds its own connection from db.Connections, indexes 0
            // to 2, rather than a shared one.
            Assert.Same(db.Connections[0], Traverse.Create(db.Text).Field("_dbConnection").GetValue());
            Assert.Same(db.Connections[1], Traverse.Create(db.Cards).Field("_dbConnection").GetValue());
            Assert.Same(db.Connections[2], Traverse.Create(db.Direct).Field("_dbConnection").GetValue());
            Assert.NotSame(LocalizationManager.ClientLocalizationConnection, Traverse.Create(clientText).Field("_dbConnection").GetValue());
            // The commands are likewise the provider's own, not the static ones on
            // LocalizationManager.
            Assert.NotSame(LocalizationManager.DbGetEnumCommand, Traverse.Create(db.Text).Field("_dbGetEnumCommand").GetValue());
            Assert.NotSame(LocalizationManager.DbRecordCommand, Traverse.Create(db.Cards).Field("_dbRecordCommand").GetValue());
            Assert.NotSame(LocalizationManager.DbCommandCardsByTitleId, Traverse.Create(db.Direct).Field("_dbCommandCardsByTitleId").GetValue());
            Assert.NotSame(LocalizationManager.DbCommandCardsByArtId, Traverse.Create(db.Direct).Field("_dbCommandCardsByArtId").GetValue());
            Assert.NotSame(LocalizationManager.DbCommandCardsByExpansionCode, Traverse.Create(db.Direct).Field("_dbCommandCardsByExpansionCode").GetValue());
            // Disposing the providers leaves all four shared connections open.
            Assert.All(new[] { LocalizationManager.GreDbConnection, LocalizationManager.CardsDbConnection, LocalizationManager.DirectDbConnection, LocalizationManager.ClientLocalizationConnection },
                connection => Assert.Equal(ConnectionState.Open, connection.State));
        }

        [Fact]
        public void UiText_ComesFromTheModsClientText()
        {
            var clientText = NewClientText();

            Assert.Equal("套牌", clientText.GetLocalizedText("MainNav/DeckBuilder/Deck_Label"));
            Assert.Equal("Common", clientText.GetLocalizedTextForLanguage("Enum/Rarity/Common", "en-US"));
        }

        [Fact]
        public void LanguageLists_OfferEnglishAndSimplifiedChinese_AndKeepTheSavedLanguageWhileFilled()
        {
            // The saved language is ja-JP and the current one is ko-KR, so the dropdown's
            // selection can be told apart from the current language.
            MDNPlayerPrefs.PLAYERPREFS_ClientLanguage = "ja-JP";
            Languages.CurrentLanguage = "ko-KR";
            var panel = new GameObject("SettingsPanel").AddComponent<SettingsPanelGraphics>();
            panel.ResetLanguageDropdown();
            var dropdown = Traverse.Create(panel).Field("_languageDropDown").GetValue<TMP_Dropdown>();

            // Only two options are offered, index 1 is selected from the saved ja-JP, and filling
            // the list leaves the current language alone.
            Assert.Equal(new[] { "English", "简体中文" }, dropdown.options.Select(option => option.text));
            Assert.Equal(1, dropdown.value);
            Assert.Equal("ko-KR", Languages.CurrentLanguage);
            // Choosing an option sets the current language; index 1 gives ja-JP and also saves it.
            dropdown.value = 0;
            Assert.Equal("en-US", Languages.CurrentLanguage);
            dropdown.value = 1;
            Assert.Equal("ja-JP", Languages.CurrentLanguage);
            Assert.Equal("ja-JP", MDNPlayerPrefs.PLAYERPREFS_ClientLanguage);

            var birthday = Traverse.Create(new GameObject("BirthLanguagePanel").AddComponent<BirthLanguagePanel>());
            // The first-run language panel offers the same two entries, with the same index
            // mapping in both directions.
            Assert.Equal(new[] { "English", "简体中文" }, birthday.Method("SetUpLanguages").GetValue<List<string>>());
            Assert.Equal(new Dictionary<int, string> { { 0, "en-US" }, { 1, "ja-JP" } }, birthday.Field("_indexToLanguage").GetValue<Dictionary<int, string>>());
            Assert.Equal(new Dictionary<string, int> { { "en-US", 0 }, { "ja-JP", 1 } }, birthday.Field("_languageToIndex").GetValue<Dictionary<string, int>>());
        }

        [Fact]
        public void DeckExport_IsInEnglish_WithTheClientInSimplifiedChinese()
        {
            var db = _game.BuildCardDatabase();
            var main = new List<CardInDeck> { new CardInDeck(1001, 2), new CardInDeck(1002, 1) };
            var sideboard = new List<CardInDeck> { new CardInDeck(1003, 1) };

            // The two empty lists precede the main deck and sideboard; names come out in English
            // even though the current language is ja-JP.
            var text = WrapperDeckUtilities.ToExportString(new List<CardInDeck>(), new List<CardInDeck>(), main, sideboard, NewClientText(), db.Database);

            // Each line is count, name, set code in brackets and number, with a blank line between
            // the Deck and Sideboard sections.
            Assert.Equal("Deck\n2 Ember Bolt (TST) 1\n1 Tide Caller (TST) 2\n\nSideboard\n1 Grave Whisper (TST) 3\n", text);
        }
    }
}
