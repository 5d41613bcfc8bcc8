// Stand-in for the game client's menus: the set rotation warning, the booster blackboard, rank
// display, the loading scene's version text, ability text, deck creation, set collection progress.
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Core.Shared.Code;
using Core.Code.Decks;
using Core.Meta.MainNavigation.Profile;
using TMPro;
using UnityEngine;
using Wizards.MDN;
using Wizards.Mtga.Decks;
using Wizards.Mtga.Format;
using Wizards.Mtga.FrontDoorModels;
using Wotc.Mtga.Extensions;
using Wotc.Mtga.Loc;

public class DeckManagerController : MonoBehaviour
{
    private int _selectedBucket;
    private FormatManager _formatManager;
    private DecksManager _decksManager;
    // The format of each of the deck manager's buckets (tabs).
    private List<string> _bucketFormats;

    public void Init(FormatManager formatManager, DecksManager decksManager, List<string> bucketFormats)
    {
        _formatManager = formatManager;
        _decksManager = decksManager;
        _bucketFormats = bucketFormats;
    }

    // A new deck in the selected bucket's format.
    public void OnCreateDeck()
    {
        var format = _bucketFormats[_selectedBucket];
        New_GoToDeckBuilder(DeckFormatUtils.NewDeck(_formatManager.GetSafeFormat(format), _decksManager), format.IsAmbiguous());
    }

    private void New_GoToDeckBuilder(Client_Deck deck, bool isAmbiguousFormat)
    {
        SceneLoader.GetSceneLoader().GoToDeckBuilder(new DeckBuilderContext(DeckServiceWrapperHelpers.ToAzureModel(deck), isAmbiguousFormat), false);
    }
}

public class WrapperDeckBuilder : MonoBehaviour
{
    private DecksManager _decksManager;
    private FormatManager _formatManager;

    public void Init(DecksManager decksManager, FormatManager formatManager)
    {
        _decksManager = decksManager;
        _formatManager = formatManager;
    }

    // The builder's New Deck button: a deck in the default format.
    public void OnNewDeck()
    {
        if (!_decksManager.ShowDeckLimitError())
        {
            var deck = DeckFormatUtils.NewDeck(_formatManager.GetSafeFormat(null), _decksManager);
            SceneLoader.GetSceneLoader().GoToDeckBuilder(new DeckBuilderContext(DeckServiceWrapperHelpers.ToAzureModel(deck)), true);
            AudioManager.PlayAudio(WwiseEvents.sfx_ui_generic_click, gameObject);
        }
    }
}

public static class SetCollectionControllerLogic
{
    // Complete when every card of the set is owned: a copy each, or four with CountMode.Playsets.
    public static bool IsCollectionComplete(string setCode, SetCollectionMetrics metrics, CountMode countMode, bool includeRebalanced)
    {
        return (countMode == CountMode.Playsets ? metrics.OwnedPlaysets : metrics.OwnedSingles) >= metrics.TotalCards;
    }
}

namespace Core.Meta.MainNavigation.Profile
{
    public class SetCollectionMetrics
    {
        public int TotalCards { get; set; }
        public int OwnedSingles { get; set; }
        public int OwnedPlaysets { get; set; }
    }

    public enum CountMode
    {
        Singles,
        Playsets
    }
}

namespace Assets.Core.Shared.Code
{
    public static class ServerGameTime
    {
        public static DateTime GameTime => DateTime.UtcNow;
    }
}

namespace AssetLookupTree.Blackboard
{
    public class Blackboard
    {
        public Wotc.Mtga.Wrapper.CollationMapping BoosterCollationMapping { get; set; }
        public string Language { get; set; }
    }
}

namespace Wotc.Mtga.Wrapper
{
    public enum CollationMapping
    {
        None,
        Play,
        Draft
    }
}

namespace Wotc.Mtga.Cards.Text
{
    public static class Utilities
    {
        // Bolds the ability word in the ability's text.
        public static string GetBoldedAbilityText(string localizedText, string abilityWord)
        {
            return string.IsNullOrEmpty(abilityWord) ? localizedText : localizedText.Replace(abilityWord, "<b>" + abilityWord + "</b>");
        }
    }
}

namespace Wizards.Mtga.FrontDoorModels
{
    public class RankInfo
    {
        public int mythicLeaderboardPlace;
        public float mythicPercentile;
    }
}

namespace Core.Meta.UI
{
    public class SetRotationWarning : MonoBehaviour
    {
        private DateTime _expirationTime;
        private bool _showLabel;
        private Localize _detailLabel;
        private TimeSpan _lastTimeLeft;

        private void Awake()
        {
            _detailLabel = new GameObject("DetailLabel").AddComponent<Localize>();
            _detailLabel.gameObject.SetActive(false);
        }

        public void Init(DateTime expirationTime)
        {
            _expirationTime = expirationTime;
        }

        // Shows the days left until the set rotation.
        public void Update()
        {
            var timeLeft = _expirationTime - ServerGameTime.GameTime;
            var show = _expirationTime != default && timeLeft > TimeSpan.Zero;
            if (_showLabel != show)
            {
                _showLabel = show;
                _detailLabel.gameObject.UpdateActive(show);
            }
            if (show && _lastTimeLeft.Days != timeLeft.Days)
            {
                _lastTimeLeft = timeLeft;
                _detailLabel.SetText("MainNav/BattlePass/SetRotation_Days", new Dictionary<string, string> { { "days", timeLeft.Days.ToString() } });
            }
        }
    }

    public class RankDisplay : MonoBehaviour
    {
        private TextMeshProUGUI _mythicPlacementText;

        private void Awake()
        {
            _mythicPlacementText = new GameObject("MythicPlacementText").AddComponent<TextMeshProUGUI>();
        }

        // A mythic rank shows its leaderboard place, else its percentile, rounded up.
        public void CalculateRankMythicUpdate(RankInfo playerRankInfo)
        {
            _mythicPlacementText.text = playerRankInfo.mythicLeaderboardPlace > 0
                ? "#" + playerRankInfo.mythicLeaderboardPlace
                : Math.Ceiling(playerRankInfo.mythicPercentile) + "%";
        }
    }

    public class AssetPrepScreen : MonoBehaviour
    {
        public TextMeshProUGUI BuildVersionText { get; private set; }

        private void Awake()
        {
            BuildVersionText = new GameObject("BuildVersionText").AddComponent<TextMeshProUGUI>();
        }
    }

    // The loading scene, whose screen shows the client's build version.
    public class AssetPrepScene : MonoBehaviour
    {
        private AssetPrepScreen _assetPrepScreen;

        public void Init(string buildVersion)
        {
            _assetPrepScreen = new GameObject("AssetPrepScreen").AddComponent<AssetPrepScreen>();
            _assetPrepScreen.BuildVersionText.text = buildVersion;
            Console.WriteLine("AssetPrepScene");
        }
    }
}

namespace Wizards.Mtga.Format
{
    public class DeckFormat
    {
        public DeckFormat(string formatName)
        {
            FormatName = formatName;
        }

        public string FormatName { get; }
    }

    public class FormatManager
    {
        private readonly List<DeckFormat> _formats;

        // The formats that the game offers, the default first.
        public FormatManager(params string[] formatNames)
        {
            _formats = formatNames.Select(name => new DeckFormat(name)).ToList();
        }

        // The named format, or the default where the name is none of them.
        public DeckFormat GetSafeFormat(string formatName)
        {
            return _formats.Find(format => format.FormatName == formatName) ?? _formats[0];
        }
    }

    public static class FormatNameExtensions
    {
        // A bucket without a format of its own names none.
        public static bool IsAmbiguous(this string formatName)
        {
            return string.IsNullOrWhiteSpace(formatName);
        }
    }
}

namespace Core.Code.Decks
{
    public class Client_Deck
    {
        public string Name { get; set; }
        public string Format { get; set; }
    }

    public static class DeckFormatUtils
    {
        public static Client_Deck NewDeck(DeckFormat format, DecksManager decksManager)
        {
            return new Client_Deck { Name = "New Deck " + (decksManager.Decks.Count + 1), Format = format.FormatName };
        }
    }
}

namespace Wizards.Mtga.Decks
{
    public class DecksManager
    {
        public List<Client_Deck> Decks { get; } = new List<Client_Deck>();
        public int DeckLimit { get; set; } = 100;

        // At the limit: the error shows, and the answer is true.
        public bool ShowDeckLimitError()
        {
            if (Decks.Count < DeckLimit)
            {
                return false;
            }
            SystemMessageManager.Instance?.ShowOk("Deck Limit", "You have reached the maximum number of decks.");
            return true;
        }
    }

    // The deck as the deck service takes it.
    public class DeckInfo
    {
        public string Name { get; set; }
        public string Format { get; set; }
    }

    public static class DeckServiceWrapperHelpers
    {
        public static DeckInfo ToAzureModel(Client_Deck deck)
        {
            return new DeckInfo { Name = deck.Name, Format = deck.Format };
        }
    }

    public class DeckBuilderContext
    {
        public DeckBuilderContext(DeckInfo deck, bool isAmbiguousFormat = false)
        {
            Deck = deck;
            IsAmbiguousFormat = isAmbiguousFormat;
        }

        public DeckInfo Deck { get; }
        public bool IsAmbiguousFormat { get; }
    }
}

namespace Wizards.MDN
{
    public class SceneLoader
    {
        private static readonly SceneLoader _sceneLoader = new SceneLoader();

        public static SceneLoader GetSceneLoader()
        {
            return _sceneLoader;
        }

        public string CurrentScene { get; private set; }
        public DeckBuilderContext DeckBuilderContext { get; private set; }

        public void GoToDeckBuilder(DeckBuilderContext context, bool isNewDeck)
        {
            CurrentScene = "DeckBuilder";
            DeckBuilderContext = context;
            Console.WriteLine($"DeckBuilder: {context.Deck.Name} ({context.Deck.Format})");
        }
    }

    public enum WwiseEvents
    {
        sfx_ui_generic_click
    }

    public static class AudioManager
    {
        // The sounds played, oldest first.
        public static List<WwiseEvents> Played { get; } = new List<WwiseEvents>();

        public static void PlayAudio(WwiseEvents audioEvent, GameObject gameObject)
        {
            Played.Add(audioEvent);
        }
    }
}
