// Stand-in for the game client's card model and card views: a card's data, its printing, the card
// view that the pointer hovers, and the card part that shows the card's text.
using System.Collections.Generic;
using GreClient.CardData;
using TMPro;
using UnityEngine;
using Wotc.Mtga.Cards.Database;
using Wotc.Mtga.DuelScene.Interactions;
using Wotc.Mtgo.Gre.External.Messaging;

public class BASE_CDC : MonoBehaviour, IEntityView
{
    public ICardDataAdapter Model { get; set; }
    public uint InstanceId { get; set; }
}

namespace Wotc.Mtgo.Gre.External.Messaging
{
    public enum CardColor
    {
        White,
        Blue,
        Black,
        Red,
        Green
    }

    public enum CardRarity
    {
        Other,
        Land,
        Common,
        Uncommon,
        Rare,
        MythicRare
    }

    public enum GameObjectType
    {
        None
    }
}

namespace Wotc.Mtga.Cards.Database
{
    public enum MetaDataTag
    {
        None
    }
}

namespace GreClient.CardData
{
    public interface ICardDataAdapter
    {
        uint GrpId { get; }
        IReadOnlyList<MetaDataTag> Tags { get; }
        GameObjectType ObjectType { get; }
        IReadOnlyList<CardColor> Colors { get; }
        string ExpansionCode { get; }
        CardRarity Rarity { get; }
    }

    public class CardData : ICardDataAdapter
    {
        public uint GrpId { get; set; }
        public IReadOnlyList<MetaDataTag> Tags { get; set; } = new List<MetaDataTag>();
        public GameObjectType ObjectType { get; set; }
        public IReadOnlyList<CardColor> Colors { get; set; } = new List<CardColor>();
        public string ExpansionCode { get; set; }
        public CardRarity Rarity { get; set; }
        public CardPrintingData Printing { get; set; } = new CardPrintingData();
    }

    public class CardPrintingData
    {
        public uint TitleId { get; set; }
        public string ExpansionCode { get; set; }
        public string CollectorNumber { get; set; }
        public int MaxCollected { get; set; } = 4;
    }
}

namespace Wotc.Mtga.Cards.Parts.Textbox
{
    public class CDCPart_Textbox_SuperBase : MonoBehaviour
    {
        private ICardDataAdapter _cachedModel;

        // Shows the card's text in the label.
        public void SetModel(ICardDataAdapter model, TMP_Text label)
        {
            _cachedModel = model;
            UpdateLabelMaterial(label);
        }

        // The label takes its font's material.
        public void UpdateLabelMaterial(TMP_Text label)
        {
            label.fontMaterial = label.font.material;
        }
    }
}
