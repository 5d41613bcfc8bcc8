// Stand-in for the game client's draft screen: the pack and its card views, the drafted deck, the
// player's collection, the draft event, and the card hover panel (ability hangers).
using System;
using System.Collections.Generic;
using System.Linq;
using GreClient.CardData;
using TMPro;
using UnityEngine;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.Events;
using Wotc.Mtga.Loc;

public class InventoryManager
{
    // Owned copies by card id.
    public Dictionary<uint, int> Cards { get; } = new Dictionary<uint, int>();
}

namespace Wotc.Mtga.Events
{
    public class LimitedPlayerEvent
    {
        public DraftPod DraftPod { get; set; }
    }

    public class DraftPod
    {
        private string _eventId;

        public DraftPod(string eventId, string internalEventName)
        {
            _eventId = eventId;
            InternalEventName = internalEventName;
        }

        public string InternalEventName { get; }
    }
}

namespace Wotc.Mtga.Wrapper.Draft
{
    public class DraftContentController : MonoBehaviour
    {
        private DraftPackHolder _draftPackHolder;
        private bool _showCollectionInfo;
        private InventoryManager _inventoryManager;
        private DraftDeckManager _draftDeckManager;
        private LimitedPlayerEvent _limitedEvent;
        private CardDatabase _cardDatabase;

        public void Init(DraftPackHolder draftPackHolder, InventoryManager inventoryManager, DraftDeckManager draftDeckManager, LimitedPlayerEvent limitedEvent, CardDatabase cardDatabase)
        {
            _draftPackHolder = draftPackHolder;
            _inventoryManager = inventoryManager;
            _draftDeckManager = draftDeckManager;
            _limitedEvent = limitedEvent;
            _cardDatabase = cardDatabase;
        }

        // The pack is laid out: its cards can be picked.
        public void SettingCards_OnComplete()
        {
            _draftPackHolder.IsAnimating = false;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            UpdateCardCollectionInfo(_showCollectionInfo);
        }

        // The alternate view's button: the pack's cards show the copies owned.
        public void OnOpenAltView()
        {
            UpdateCardCollectionInfo(true);
        }

        public void OnCloseAltView()
        {
            UpdateCardCollectionInfo(false);
        }

        public void UpdateCardCollectionInfo(bool show)
        {
            _showCollectionInfo = show;
            foreach (var view in _draftPackHolder.GetAllCardViews())
            {
                _inventoryManager.Cards.TryGetValue(view.Card.GrpId, out var owned);
                view.CardView.ShowCollectionInfo(show, owned, view.Card.Printing.MaxCollected);
            }
        }
    }

    public class DraftPackHolder : MonoBehaviour
    {
        private readonly List<DraftPackCardView> _cardViews = new List<DraftPackCardView>();

        public bool IsAnimating { get; set; }

        public List<DraftPackCardView> GetAllCardViews()
        {
            return _cardViews;
        }

        // Lays out a pack, a view a card, and tells the draft screen when it is done.
        public void SetCards(IEnumerable<CardData> cards, DraftContentController controller)
        {
            IsAnimating = true;
            _cardViews.Clear();
            foreach (var card in cards)
            {
                var view = new GameObject("DraftPackCard").AddComponent<DraftPackCardView>();
                view.Card = card;
                _cardViews.Add(view);
            }
            controller.SettingCards_OnComplete();
        }
    }

    public class DraftPackCardView : MonoBehaviour
    {
        public CardData Card { get; set; }
        public MetaCardView CardView { get; private set; }

        private void Awake()
        {
            CardView = new GameObject("MetaCardView").AddComponent<MetaCardView>();
        }
    }

    // A card's view, with the label of copies owned below it: a text on a background on an anchor.
    public class MetaCardView : MonoBehaviour
    {
        private GameObject _collectionAnchor;
        private GameObject _collectionCheckMark;
        private TMP_Text _collectionText;

        private void Awake()
        {
            _collectionAnchor = new GameObject("CollectionAnchor");
            _collectionCheckMark = new GameObject("CollectionCheckMark");
            var background = new GameObject("CollectionBackground");
            background.transform.SetParent(_collectionAnchor.transform, false);
            background.transform.localPosition = new Vector3(0, -0.6f, 0);
            _collectionText = new GameObject("CollectionText").AddComponent<TextMeshPro>();
            _collectionText.transform.SetParent(background.transform, false);
            _collectionAnchor.SetActive(false);
        }

        public void ShowCollectionInfo(bool show, int owned, int max)
        {
            _collectionAnchor.SetActive(show);
            _collectionCheckMark.SetActive(owned >= max);
            _collectionText.SetText($"{owned}/{max}");
        }
    }

    public class DraftDeckManager
    {
        private readonly DraftDeck _deck = new DraftDeck();

        public DraftDeck GetDeck()
        {
            return _deck;
        }
    }

    public class DraftDeck
    {
        public List<uint> MainDeckIds { get; } = new List<uint>();
        public List<uint> SideboardIds { get; } = new List<uint>();
    }

    public class Deck
    {
        public List<DeckCard> Main { get; } = new List<DeckCard>();
    }

    public class DeckCard
    {
        public DeckCard(CardData card, int quantity)
        {
            Card = card;
            Quantity = quantity;
        }

        public CardData Card { get; }
        public int Quantity { get; }
    }

    public class DraftDeckView : MonoBehaviour
    {
        public int CardCount { get; private set; }

        public void UpdateDeckVisual(Deck deck)
        {
            CardCount = deck.Main.Sum(card => card.Quantity);
        }
    }
}

namespace Wotc.Mtga.DuelScene
{
    public class AbilityHangerBase : MonoBehaviour
    {
        private IClientLocProvider _locManager;
        private ICardDatabaseAdapter _cardDatabase;
        private AbilityHangerView _view;

        public void Init(IClientLocProvider locManager, ICardDatabaseAdapter cardDatabase, AbilityHangerView view)
        {
            _locManager = locManager;
            _cardDatabase = cardDatabase;
            _view = view;
        }

        // The hangers of the card under the pointer: its name.
        public void AddHangersInternal(BASE_CDC cardView)
        {
            _view.CreateHangerItem(_cardDatabase.CardTitleProvider.GetCardTitle(cardView.Model.GrpId, null, true, null, false), false, "", false, "", false, null);
        }
    }

    public class AbilityHangerView : MonoBehaviour
    {
        public List<(string Header, string Details)> Hangers { get; } = new List<(string, string)>();

        public void CleanupAllHangers()
        {
            Hangers.Clear();
        }

        public void CreateHangerItem(string header, bool headerIsLocKey, string details, bool detailsIsLocKey, string iconPath, bool isAbility, UnityEngine.Object icon)
        {
            Hangers.Add((header, details));
            Console.WriteLine(header + "\n" + details);
        }
    }
}
