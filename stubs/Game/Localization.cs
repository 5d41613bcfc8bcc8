// Stand-in for the game client's card database and text: its SQLite providers for card records,
// card text, enums, searches and reverse look-ups, its client (UI) text, the languages, the
// language lists of the settings and birthday pages, and the deck export.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GreClient.CardData;
using GreClient.CardData.ImportExport;
using Microsoft.Data.Sqlite;
using TMPro;
using UnityEngine;
using Wizards.Mtga;
using Wizards.Mtga.FrontDoorModels;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Cards.Database.Adapter;
using Wotc.Mtga.Extensions;
using Wotc.Mtga.Loc;
using Wotc.Mtga.Loc.CachingPatterns;

public static class MDNPlayerPrefs
{
    public static string PLAYERPREFS_ClientLanguage { get; set; } = "en-US";
}

public static class WrapperDeckUtilities
{
    public static string GetCommanderLabel(IClientLocProvider localizationManager)
    {
        return localizationManager.GetLocalizedText("MainNav/DeckBuilder/Commander");
    }

    public static string GetCompanionLabel(IClientLocProvider localizationManager)
    {
        return localizationManager.GetLocalizedText("MainNav/DeckBuilder/Companion");
    }

    public static string GetMainLabel(IClientLocProvider localizationManager)
    {
        return localizationManager.GetLocalizedText("MainNav/DeckBuilder/Deck_Label");
    }

    public static string GetSideboardLabel(IClientLocProvider localizationManager)
    {
        return localizationManager.GetLocalizedText("MainNav/DeckBuilder/Sideboard_Label");
    }

    public static void ToExportString_BySection(StringBuilder builder, List<CardInDeck> cardCollection, ICardDatabaseAdapter db)
    {
        foreach (var card in cardCollection)
        {
            var printing = db.CardDataProvider.GetCardPrintingById(card.Id);
            builder.AppendLine($"{card.Quantity} {db.GreLocProvider.GetLocalizedText(printing.TitleId, null, false)} ({printing.ExpansionCode}) {printing.CollectorNumber}");
        }
    }

    // The text that the deck's Export button copies: each section that has cards, under its label.
    public static string ToExportString(List<CardInDeck> commander, List<CardInDeck> companion, List<CardInDeck> main, List<CardInDeck> sideboard, IClientLocProvider localizationManager, ICardDatabaseAdapter db)
    {
        var builder = new StringBuilder();
        var sections = new[]
        {
            (GetCommanderLabel(localizationManager), commander),
            (GetCompanionLabel(localizationManager), companion),
            (GetMainLabel(localizationManager), main),
            (GetSideboardLabel(localizationManager), sideboard)
        };
        foreach (var (label, cards) in sections.Where(s => s.Item2.Count > 0))
        {
            if (builder.Length > 0)
            {
                builder.AppendLine();
            }
            builder.AppendLine(label);
            ToExportString_BySection(builder, cards, db);
        }
        return builder.ToString();
    }
}

namespace CachingPatterns
{
    public interface ICachingPattern<TKey, TValue>
    {
        bool TryGetCached(TKey key, out TValue value);
        void SetCached(TKey key, TValue value);
    }
}

namespace Wotc.Mtga.Loc.CachingPatterns
{
    public interface ICachingPattern<TKey, TValue> : global::CachingPatterns.ICachingPattern<TKey, TValue>
    {
    }

    public class DictionaryCache<TKey, TValue> : ICachingPattern<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _cache = new Dictionary<TKey, TValue>();

        public bool TryGetCached(TKey key, out TValue value)
        {
            return _cache.TryGetValue(key, out value);
        }

        public void SetCached(TKey key, TValue value)
        {
            _cache[key] = value;
        }
    }
}

namespace Wizards.Mtga
{
    public interface IBILogger
    {
    }
}

namespace Wizards.Mtga.FrontDoorModels
{
    public class CardInDeck
    {
        public CardInDeck(uint id, int quantity)
        {
            Id = id;
            Quantity = quantity;
        }

        public uint Id { get; }
        public int Quantity { get; }
    }
}

namespace Wotc.Mtga.Extensions
{
    public interface ISqlHelper
    {
    }

    public static class GameObjectExtensions
    {
        public static void UpdateActive(this GameObject gameObject, bool active)
        {
            if (gameObject.activeSelf != active)
            {
                gameObject.SetActive(active);
            }
        }
    }
}

namespace Wotc.Mtga.Loc
{
    public static class Languages
    {
        public static Dictionary<string, string> ShortLangCodes { get; } = new Dictionary<string, string>
        {
            { "en-US", "enUS" },
            { "fr-FR", "frFR" },
            { "it-IT", "itIT" },
            { "de-DE", "deDE" },
            { "es-ES", "esES" },
            { "ja-JP", "jaJP" },
            { "pt-BR", "ptBR" },
            { "ko-KR", "koKR" }
        };

        public static string CurrentLanguage { get; set; } = "en-US";
    }

    public interface IAccountClient
    {
    }

    public interface IClientLocProvider
    {
        string GetLocalizedText(string key);
        string GetLocalizedTextForLanguage(string key, string language);
    }

    // Client text: table Localizations (Key, Language, Text), Language being a short code.
    public class SqlLocalizationManager : IClientLocProvider, IDisposable
    {
        private SqliteConnection _dbConnection;

        public SqlLocalizationManager(string dbPath, IBILogger logger, global::CachingPatterns.ICachingPattern<string, string> cache, ISqlHelper sqlHelper)
        {
            _dbConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
            _dbConnection.Open();
        }

        // A key without text shows as itself.
        public string GetLocalizedText(string key)
        {
            return GetLocalizedTextForLanguage(key, null);
        }

        public string GetLocalizedTextForLanguage(string key, string language)
        {
            return TryGetLocalizedTextForLanguage(key, language, null, out var loc) ? loc : key;
        }

        public bool TryGetLocalizedTextForLanguage(string key, string overrideLangCode, (string, string)[] locParams, out string loc)
        {
            using (var command = new SqliteCommand("SELECT Text FROM Localizations WHERE Key = @key AND Language = @language", _dbConnection))
            {
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@language", Languages.ShortLangCodes[overrideLangCode ?? Languages.CurrentLanguage]);
                loc = command.ExecuteScalar() as string;
            }
            if (loc == null)
            {
                return false;
            }
            foreach (var (name, value) in locParams ?? Array.Empty<(string, string)>())
            {
                loc = loc.Replace("{" + name + "}", value);
            }
            return true;
        }

        public void Dispose()
        {
            _dbConnection.Dispose();
        }
    }

    // A label that shows a client text key with its parameters.
    public class Localize : MonoBehaviour
    {
        public string Key { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }

        public void SetText(string key, Dictionary<string, string> parameters = null)
        {
            Key = key;
            Parameters = parameters;
            Console.WriteLine(key + (parameters == null ? "" : " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value))));
        }
    }
}

namespace GreClient.CardData.ImportExport
{
    public static class CardPrintingRecordSqlHelper
    {
        public const string ID_PARAMETER = "@GrpId";
        public const string SELECT_FORMAT_ROOT = "SELECT GrpId, TitleId, ArtId, ExpansionCode, CollectorNumber FROM Cards";
        public const string SELECT_FORMAT = SELECT_FORMAT_ROOT + " WHERE GrpId = " + ID_PARAMETER;
    }
}

namespace Wotc.Mtga.Cards.Database
{
    public interface IAbilityDataProvider
    {
    }

    public interface ICardDataProvider
    {
        CardPrintingRecord GetCardRecordById(uint id, string skinCode = null);
        CardPrintingData GetCardPrintingById(uint id);
    }

    public interface ICardDatabaseAdapter
    {
        CardTitleProvider CardTitleProvider { get; }
        ICardDataProvider CardDataProvider { get; }
        SqlGreLocalizationProvider GreLocProvider { get; }
    }

    public class CardDatabase : ICardDatabaseAdapter
    {
        public CardDatabase(ICardDataProvider cardDataProvider, SqlGreLocalizationProvider greLocProvider)
        {
            CardDataProvider = cardDataProvider;
            GreLocProvider = greLocProvider;
            CardTitleProvider = new CardTitleProvider(cardDataProvider, greLocProvider);
        }

        public CardTitleProvider CardTitleProvider { get; }
        public ICardDataProvider CardDataProvider { get; }
        public SqlGreLocalizationProvider GreLocProvider { get; }
    }

    // A row of table Cards; an id that the table lacks gives an empty record, TitleId 0.
    public class CardPrintingRecord
    {
        public uint GrpId { get; set; }
        public uint TitleId { get; set; }
        public uint ArtId { get; set; }
        public string ExpansionCode { get; set; }
        public string CollectorNumber { get; set; }
    }

    // Card text: a table Localizations_<short code> (LocId, Formatted, Loc) a language, the text
    // with and without its formatting; enum names through table Enums (Type, Value, LocId).
    public class SqlGreLocalizationProvider : IDisposable
    {
        private SqliteConnection _dbConnection;
        private SqliteCommand _dbGetEnumCommand;
        private Dictionary<string, SqliteCommand> _selectCommandsByLangCode = new Dictionary<string, SqliteCommand>();

        public SqlGreLocalizationProvider(SqliteConnection dbConnection, IBILogger logger, ICachingPattern<(uint, bool), string> textCache, ICachingPattern<(string, int), uint> enumCache, IAccountClient accountClient)
        {
            _dbConnection = dbConnection;
            _dbGetEnumCommand = new SqliteCommand("SELECT LocId FROM Enums WHERE Type = @type AND Value = @value", _dbConnection);
            _dbGetEnumCommand.Parameters.Add("@type", SqliteType.Text);
            _dbGetEnumCommand.Parameters.Add("@value", SqliteType.Integer);
        }

        public string GetLocalizedText(uint locId, string overrideLangCode = null, bool formatted = true)
        {
            var langCode = Languages.ShortLangCodes[overrideLangCode ?? Languages.CurrentLanguage];
            if (!_selectCommandsByLangCode.TryGetValue(langCode, out var command))
            {
                command = new SqliteCommand($"SELECT Formatted, Loc FROM Localizations_{langCode} WHERE LocId = @locId", _dbConnection);
                command.Parameters.Add("@locId", SqliteType.Integer);
                _selectCommandsByLangCode[langCode] = command;
            }
            command.Parameters["@locId"].Value = locId;
            using (var reader = command.ExecuteReader())
            {
                return reader.Read() && !reader.IsDBNull(formatted ? 0 : 1) ? reader.GetString(formatted ? 0 : 1) : null;
            }
        }

        // The locIds whose text in the client's language holds every term.
        public HashSet<uint> GetLocIdsForSearchTerms(string substring, IList<string> additionalSubstrings)
        {
            var terms = new List<string> { substring }.Concat(additionalSubstrings ?? new List<string>()).ToList();
            var locIds = new HashSet<uint>();
            using (var command = _dbConnection.CreateCommand())
            {
                command.CommandText = $"SELECT LocId FROM Localizations_{Languages.ShortLangCodes[Languages.CurrentLanguage]} WHERE "
                    + string.Join(" AND ", terms.Select((term, i) => "Loc LIKE @term" + i));
                for (var i = 0; i < terms.Count; i++)
                {
                    command.Parameters.AddWithValue("@term" + i, "%" + terms[i] + "%");
                }
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        locIds.Add((uint)reader.GetInt64(0));
                    }
                }
            }
            return locIds;
        }

        public uint GetEnumLocId(string enumName, int enumVal)
        {
            _dbGetEnumCommand.Parameters["@type"].Value = enumName;
            _dbGetEnumCommand.Parameters["@value"].Value = enumVal;
            var locId = _dbGetEnumCommand.ExecuteScalar();
            return locId == null ? 0 : Convert.ToUInt32(locId);
        }

        public void Dispose()
        {
            _dbGetEnumCommand.Dispose();
            _dbConnection.Dispose();
        }
    }

    public class SqlDirectDatabaseUtilities : IDisposable
    {
        private SqliteConnection _dbConnection;
        private SqliteCommand _dbCommandCardsByTitleId;
        private SqliteCommand _dbCommandCardsByArtId;
        private SqliteCommand _dbCommandCardsByExpansionCode;
        private Dictionary<string, SqliteCommand> _dbCommandGetLocIdFromEqualText = new Dictionary<string, SqliteCommand>();
        private Dictionary<string, SqliteCommand> _dbCommandGetLocIdFromLikeText = new Dictionary<string, SqliteCommand>();

        public SqlDirectDatabaseUtilities(SqliteConnection dbConnection, IBILogger logger, ICardDataProvider cardDataProvider, IAbilityDataProvider abilityDataProvider, ICachingPattern<uint, CardPrintingRecord> recordsCache, ICachingPattern<uint, CardPrintingData> printingsCache, ICachingPattern<(uint, bool), string> textCache)
        {
            _dbConnection = dbConnection;
            _dbCommandCardsByTitleId = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT_ROOT + " WHERE TitleId = @TitleId", _dbConnection);
            _dbCommandCardsByTitleId.Parameters.Add("@TitleId", SqliteType.Integer);
            _dbCommandCardsByArtId = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT_ROOT + " WHERE ArtId = @ArtId", _dbConnection);
            _dbCommandCardsByArtId.Parameters.Add("@ArtId", SqliteType.Integer);
            _dbCommandCardsByExpansionCode = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT_ROOT + " WHERE ExpansionCode = @ExpansionCode", _dbConnection);
            _dbCommandCardsByExpansionCode.Parameters.Add("@ExpansionCode", SqliteType.Text);
        }

        // The text equal to the given one first, then the text like it (case aside).
        public bool TryGetLocIdFromLocalizedText(string language, string localizedText, out uint locId)
        {
            var langCode = Languages.ShortLangCodes[language];
            foreach (var (commands, comparison) in new[] { (_dbCommandGetLocIdFromEqualText, "="), (_dbCommandGetLocIdFromLikeText, "LIKE") })
            {
                if (!commands.TryGetValue(langCode, out var command))
                {
                    command = new SqliteCommand($"SELECT LocId FROM Localizations_{langCode} WHERE Loc {comparison} @text", _dbConnection);
                    command.Parameters.Add("@text", SqliteType.Text);
                    commands[langCode] = command;
                }
                command.Parameters["@text"].Value = localizedText;
                var found = command.ExecuteScalar();
                if (found != null)
                {
                    locId = Convert.ToUInt32(found);
                    return true;
                }
            }
            locId = 0;
            return false;
        }

        public void Dispose()
        {
            _dbCommandCardsByTitleId.Dispose();
            _dbCommandCardsByArtId.Dispose();
            _dbCommandCardsByExpansionCode.Dispose();
            _dbConnection.Dispose();
        }
    }

    public class SqlCardDataProvider : ICardDataProvider, IDisposable
    {
        private SqliteConnection _dbConnection;
        private SqliteCommand _dbRecordCommand;
        private ICachingPattern<uint, CardPrintingRecord> _recordsCache;

        public SqlCardDataProvider(SqliteConnection dbConnection, IBILogger logger, IAbilityDataProvider abilityDataProvider, ICachingPattern<uint, CardPrintingRecord> recordsCache, ICachingPattern<uint, CardPrintingData> printingsCache)
        {
            _dbConnection = dbConnection;
            _recordsCache = recordsCache;
            _dbRecordCommand = new SqliteCommand(CardPrintingRecordSqlHelper.SELECT_FORMAT, _dbConnection);
            _dbRecordCommand.Parameters.Add(CardPrintingRecordSqlHelper.ID_PARAMETER, SqliteType.Integer);
        }

        public CardPrintingRecord GetCardRecordById(uint id, string skinCode = null)
        {
            if (_recordsCache.TryGetCached(id, out var record))
            {
                return record;
            }
            _dbRecordCommand.Parameters[CardPrintingRecordSqlHelper.ID_PARAMETER].Value = id;
            using (var reader = _dbRecordCommand.ExecuteReader())
            {
                record = !reader.Read() ? new CardPrintingRecord() : new CardPrintingRecord
                {
                    GrpId = (uint)reader.GetInt64(0),
                    TitleId = (uint)reader.GetInt64(1),
                    ArtId = (uint)reader.GetInt64(2),
                    ExpansionCode = reader.GetString(3),
                    CollectorNumber = reader.GetString(4)
                };
            }
            _recordsCache.SetCached(id, record);
            return record;
        }

        public CardPrintingData GetCardPrintingById(uint id)
        {
            var record = GetCardRecordById(id);
            return new CardPrintingData { TitleId = record.TitleId, ExpansionCode = record.ExpansionCode, CollectorNumber = record.CollectorNumber };
        }

        public List<uint> GetCardIds()
        {
            var ids = new List<uint>();
            using (var command = new SqliteCommand("SELECT GrpId FROM Cards ORDER BY GrpId", _dbConnection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    ids.Add((uint)reader.GetInt64(0));
                }
            }
            return ids;
        }

        public void Dispose()
        {
            _dbRecordCommand.Dispose();
            _dbConnection.Dispose();
        }
    }
}

namespace Wotc.Mtga.Cards.Database.Adapter
{
    public class CardTitleProvider
    {
        private readonly ICardDataProvider _cardDataProvider;
        private readonly SqlGreLocalizationProvider _greLocProvider;

        public CardTitleProvider(ICardDataProvider cardDataProvider, SqlGreLocalizationProvider greLocProvider)
        {
            _cardDataProvider = cardDataProvider;
            _greLocProvider = greLocProvider;
        }

        // The card's name, the text of its TitleId.
        public string GetCardTitle(uint grpId, string skinCode, bool formatted, string overrideLangCode, bool faceDown)
        {
            return _greLocProvider.GetLocalizedText(_cardDataProvider.GetCardRecordById(grpId, skinCode).TitleId, overrideLangCode, formatted);
        }
    }
}

namespace Wotc.Mtga.DuelScene.UI
{
    public class SettingsPanelGraphics : MonoBehaviour
    {
        private TMP_Dropdown _languageDropDown;
        // Display name to language code, in the dropdown's order.
        private Dictionary<string, string> Languages = new Dictionary<string, string>();

        private void Awake()
        {
            _languageDropDown = new GameObject("LanguageDropdown").AddComponent<TMP_Dropdown>();
            ResetLanguageDropdown();
        }

        public void ResetLanguageDropdown()
        {
            _languageDropDown.onValueChanged.RemoveListener(OnLanguageDropdown);
            Languages.Clear();
            foreach (var language in Wotc.Mtga.Loc.Languages.ShortLangCodes.Keys)
            {
                Languages.Add(GetNativeLanguageValue(language), language);
            }
            _languageDropDown.options = Languages.Keys.Select(name => new TMP_Dropdown.OptionData(name)).ToList();
            _languageDropDown.value = Math.Max(0, GetDropDownIndexOfLanguage(MDNPlayerPrefs.PLAYERPREFS_ClientLanguage));
            _languageDropDown.onValueChanged.AddListener(OnLanguageDropdown);
        }

        public static string GetNativeLanguageValue(string language)
        {
            switch (language)
            {
                case "en-US": return "English";
                case "fr-FR": return "Français";
                case "it-IT": return "Italiano";
                case "de-DE": return "Deutsch";
                case "es-ES": return "Español";
                case "ja-JP": return "日本語";
                case "pt-BR": return "Português (Brasil)";
                case "ko-KR": return "한국어";
                default: return language;
            }
        }

        // The chosen language becomes the client's.
        private void OnLanguageDropdown(int index)
        {
            var language = Languages[_languageDropDown.options[index].text];
            MDNPlayerPrefs.PLAYERPREFS_ClientLanguage = language;
            Wotc.Mtga.Loc.Languages.CurrentLanguage = language;
        }

        public int GetDropDownIndexOfLanguage(string language)
        {
            return _languageDropDown.options.FindIndex(option => Languages.TryGetValue(option.text, out var code) && code == language);
        }
    }
}

namespace Wotc.Mtga.Login
{
    public class BirthLanguagePanel : MonoBehaviour
    {
        private Dictionary<int, string> _indexToLanguage = new Dictionary<int, string>();
        private Dictionary<string, int> _languageToIndex = new Dictionary<string, int>();

        // The languages that the page lists, by their native names.
        private List<string> SetUpLanguages()
        {
            var languages = new List<string>();
            foreach (var language in Languages.ShortLangCodes.Keys)
            {
                _indexToLanguage[languages.Count] = language;
                _languageToIndex[language] = languages.Count;
                languages.Add(Wotc.Mtga.DuelScene.UI.SettingsPanelGraphics.GetNativeLanguageValue(language));
            }
            return languages;
        }
    }
}
