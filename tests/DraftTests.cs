/*
 * Exercises the mod's draft features through game classes: rating labels on pack cards, the switch
 * to owned-copy counts, the 17lands queries behind them, colour counting of the drafted deck, the
 * hover panel and the card memo. Each test builds its objects on the shared Game fixture. That
 * fixture's folder, databases and fake 17lands server supply cards 1001 to 1004 and their figures.
 * Settings and draft state are static, so the constructor resets them, and the shared collection
 * keeps these tests from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GreClient.CardData;
using GreClient.Network;
using HarmonyLib;
using MtgaMod.Config;
using MtgaMod.Manager;
using MtgaMod.Model;
using MtgaMod.Patch;
using TMPro;
using UnityEngine;
using Wotc.Mtga.DuelScene;
using Wotc.Mtga.Events;
using Wotc.Mtga.Loc;
using Wotc.Mtga.Loc.CachingPatterns;
using Wotc.Mtga.Wrapper.Draft;
using Wotc.Mtgo.Gre.External.Messaging;
using Xunit;

namespace MtgaMod.Tests
{
    [Collection("Game")]
    public class DraftTests
    {
        private readonly Game _game;

        /// <summary>
        /// xUnit builds a new instance for every test, so the constructor first restores the static
        /// settings and the skill level. It also resets the patch's nowShowCollectionInfoState,
        /// whatever an earlier test left there, and then sends MatchManager a room-state change
        /// from None to Connected.
        /// </summary>
        public DraftTests(Game game)
        {
            _game = game;
            Languages.CurrentLanguage = "ja-JP";
            Configuration.DisplayDraftRating.Value = true;
            Configuration.AdvancedDraftRating.Value = false;
            Configuration.AlwaysPremier.Value = true;
            DraftRatingManager.SetUserSkillLevel(UserSkillLevelEnum.all);
            Traverse.Create(typeof(DraftRatingPatch)).Field("nowShowCollectionInfoState").SetValue(false);
            new MatchManager().OnCurrentRoomStateChanged(MatchDoorConnectionState.None, MatchDoorConnectionState.Connected);
        }

        /// <summary>
        /// Builds a common card of set TST, colourless unless colours are given. In Game's
        /// databases grpId 1001 has title 11, Ember Bolt, and so on up to 1004, Oak Sentinel.
        /// </summary>
        private static CardData Card(uint grpId, params CardColor[] colors)
        {
            return new CardData { GrpId = grpId, ExpansionCode = "TST", Rarity = CardRarity.Common, Colors = colors };
        }

        /// <summary>
        /// Sets up a draft screen with a pack holder and a controller, each on its own game object
        /// so AddComponent runs their Awake. The controller gets a fresh inventory, a fresh deck,
        /// an event named eventName and a new card database from Game.
        /// </summary>
        private (DraftContentController Controller, DraftPackHolder Holder, InventoryManager Inventory, DraftDeckManager Deck) NewDraft(string eventName)
        {
            var holder = new GameObject("DraftPackHolder").AddComponent<DraftPackHolder>();
            var controller = new GameObject("DraftContentController").AddComponent<DraftContentController>();
            var inventory = new InventoryManager();
            var deck = new DraftDeckManager();
            controller.Init(holder, inventory, deck, new LimitedPlayerEvent { DraftPod = new DraftPod(null, eventName) }, _game.BuildCardDatabase().Database);
            return (controller, holder, inventory, deck);
        }

        /// <summary>
        /// Reads the card view's private _collectionText by reflection. This is the label that
        /// shows the rating or the owned count, and the tests wait for its text to leave null.
        /// </summary>
        private static TMP_Text Label(DraftPackCardView view)
        {
            return Traverse.Create(view.CardView).Field("_collectionText").GetValue<TMP_Text>();
        }

        /// <summary>
        /// Builds a hover panel bound to a view that collects the panels shown. Client texts come
        /// from the game's localization file and cards from a fresh database.
        /// </summary>
        private (AbilityHangerBase Hanger, AbilityHangerView View) NewHanger()
        {
            var view = new GameObject("AbilityHangerView").AddComponent<AbilityHangerView>();
            var hanger = new GameObject("AbilityHanger").AddComponent<AbilityHangerBase>();
            hanger.Init(new SqlLocalizationManager(_game.GameClientDbPath, null, new DictionaryCache<string, string>(), null), _game.BuildCardDatabase().Database, view);
            return (hanger, view);
        }

        /// <summary>
        /// Hovers a card as the game does, through AddHangersInternal on a new card view, and
        /// returns the first panel's header and details joined by a newline.
        /// </summary>
        private static string Hover(AbilityHangerBase hanger, AbilityHangerView view, CardData card)
        {
            var cardView = new GameObject("Card").AddComponent<BASE_CDC>();
            cardView.Model = card;
            hanger.AddHangersInternal(cardView);
            return view.Hangers[0].Header + "\n" + view.Hangers[0].Details;
        }

        [Fact]
        public void PackCards_ShowTheirImprovement_GreenAtOrAboveTheSetsAverage_RedBelow_AndQuestionMarksWithout()
        {
            var draft = NewDraft("PremierDraft_TST_20260101");
            draft.Holder.SetCards(new[] { Card(1001), Card(1002), Card(1003), Card(1004) }, draft.Controller);
            var views = draft.Holder.GetAllCardViews();
            // Labels fill in once the ratings arrive from the fake server, so the test polls until
            // the last label has text.
            Game.WaitUntil(() => Label(views[3]).text != null);

            // Ember Bolt at or above the set's average is green; Tide Caller below it is red, each
            // shown with one decimal.
            Assert.Equal("<color=\"green\"><size=90%>40.0</size></color>", Label(views[0]).text);
            Assert.Equal("<color=\"red\"><size=90%>-20.0</size></color>", Label(views[1]).text);
            // Grave Whisper has 5 games, under the threshold of 10; Oak Sentinel has none.
            Assert.Equal("???", Label(views[2]).text);
            Assert.Equal("???", Label(views[3]).text);
            // In this mode the label's parent is moved down to y -0.6.
            Assert.Equal(-0.6f, Label(views[0]).transform.parent.localPosition.y);
            // The query carries the set, the draft type and the all-time period.
            Assert.Contains("expansion=TST&event_type=PremierDraft&time_period=ALL_TIME", _game.Server.Requests);
        }

        [Fact]
        public void PackCards_ShowIihGihwrAndAta_WithAdvancedDraftRating()
        {
            // Advanced mode is switched on before the draft is built; the next test's constructor
            // turns it off again.
            Configuration.AdvancedDraftRating.Value = true;
            var draft = NewDraft("PremierDraft_TST_20260101");
            draft.Holder.SetCards(new[] { Card(1001) }, draft.Controller);
            var label = Label(draft.Holder.GetAllCardViews()[0]);
            Game.WaitUntil(() => label.text != null);

            // Three lines, IIH, GIHWR and ATA, each coloured against the set's average.
            Assert.Equal("IIH:<color=\"green\"><size=90%>40.0</size></color>\nGIHWR:<color=\"green\"><size=90%>80.0</size></color>\nATA:<color=\"green\"><size=90%>1.5</size></color>", label.text);
            Assert.Equal(HorizontalAlignmentOptions.Right, label.horizontalAlignment);
            // In advanced mode the label is right-aligned and its grandparent is scaled to 3 in x.
            Assert.Equal(3f, label.transform.parent.parent.localScale.x);
        }

        [Fact]
        public void AltViewButton_SwitchesBetweenRatingsAndOwnedCopies_AndTheNextPackKeepsTheMode()
        {
            var draft = NewDraft("PremierDraft_TST_20260101");
            draft.Inventory.Cards[1001] = 2;
            draft.Deck.GetDeck().MainDeckIds.AddRange(new uint[] { 1001, 1001 });
            draft.Deck.GetDeck().SideboardIds.Add(1001);
            draft.Holder.SetCards(new[] { Card(1001), Card(1002) }, draft.Controller);
            var views = draft.Holder.GetAllCardViews();
            Game.WaitUntil(() => Label(views[1]).text != null);

            draft.Controller.OnOpenAltView();
            // Card 1001, with 2 owned copies and 3 drafted ones (2 main, 1 sideboard), reads 4/4;
            // 1002, with none, reads 0/4. Game's config sets CollectionUseFour = true.
            Assert.Equal(new[] { "4/4", "0/4" }, views.Select(view => Label(view).text));
            // A new pack keeps showing owned copies without another press.
            draft.Holder.SetCards(new[] { Card(1001) }, draft.Controller);
            Assert.Equal("4/4", Label(draft.Holder.GetAllCardViews()[0]).text);
            // While the holder animates, the button press is ignored and the mode stays on owned
            // copies.
            draft.Holder.IsAnimating = true;
            draft.Controller.OnOpenAltView();
            draft.Holder.IsAnimating = false;
            Assert.True(Traverse.Create(draft.Controller).Field("_showCollectionInfo").GetValue<bool>());

            // The next press returns to ratings, and the test waits until Ember Bolt's 40.0 is
            // back.
            draft.Controller.OnOpenAltView();
            Game.WaitUntil(() => Label(draft.Holder.GetAllCardViews()[0]).text.Contains("40.0"));
            Assert.False(Traverse.Create(draft.Controller).Field("_showCollectionInfo").GetValue<bool>());
        }

        [Fact]
        public async Task Requests_FollowAlwaysPremier_TheSkillLevel_TheColourGroup_AndDisplayDraftRating()
        {
            // Finds the newest logged request for a set; each step uses a new set code so its
            // request can be told apart.
            string RequestFor(string set) => _game.Server.Requests.Last(request => request.Contains("expansion=" + set + "&"));
            // Clears DraftRatingManager's state, then asks for the rating map of one draft type,
            // set and colour group.
            async Task Fetch(string draftType, string set, DraftDeckColorEnum colors = DraftDeckColorEnum.NONE)
            {
                DraftRatingManager.Clear();
                await DraftRatingManager.GetCardRatingMapAsync(draftType, set, colors);
            }

            // With AlwaysPremier on, a bot draft is queried as PremierDraft and a traditional
            // draft keeps its type, but set OM1 turns the bot draft into PickTwoDraft.
            await Fetch("BotDraft", "RQA");
            Assert.Contains("event_type=PremierDraft&", RequestFor("RQA"));
            await Fetch("TradDraft", "RQB");
            Assert.Contains("event_type=TradDraft&", RequestFor("RQB"));
            await Fetch("BotDraft", "OM1");
            Assert.Contains("event_type=PickTwoDraft&", RequestFor("OM1"));
            // With AlwaysPremier off, the draft type is sent as given.
            Configuration.AlwaysPremier.Value = false;
            await Fetch("MWM", "RQC");
            Assert.Contains("event_type=MWM&", RequestFor("RQC"));

            // The top skill level appends user_group=top; the level is set back to all before the
            // next steps.
            DraftRatingManager.SetUserSkillLevel(UserSkillLevelEnum.top);
            await Fetch("PremierDraft", "RQD");
            Assert.EndsWith("time_period=ALL_TIME&user_group=top", RequestFor("RQD"));
            DraftRatingManager.SetUserSkillLevel(UserSkillLevelEnum.all);

            // A colour group counts only in advanced mode. Without that mode no request for RQE is
            // made at all; with it, the query ends in colors=WU.
            await Fetch("PremierDraft", "RQE", DraftDeckColorEnum.WU);
            Assert.DoesNotContain(_game.Server.Requests, request => request.Contains("RQE"));
            Configuration.AdvancedDraftRating.Value = true;
            await Fetch("PremierDraft", "RQE", DraftDeckColorEnum.WU);
            Assert.EndsWith("time_period=ALL_TIME&colors=WU", RequestFor("RQE"));

            // With ratings hidden nothing is fetched, yet RQF still becomes the ongoing set code.
            Configuration.DisplayDraftRating.Value = false;
            await Fetch("PremierDraft", "RQF");
            Assert.DoesNotContain(_game.Server.Requests, request => request.Contains("RQF"));
            Assert.Equal("RQF", DraftRatingManager.OnGoingSetCode);
        }

        [Fact]
        public void DraftedDeck_ColoursAreCounted_AndItsMainColoursInferred_WithAdvancedDraftRating()
        {
            var deck = new Deck();
            deck.Main.Add(new DeckCard(Card(1, CardColor.White), 3));
            deck.Main.Add(new DeckCard(Card(2, CardColor.White, CardColor.Blue), 2));
            deck.Main.Add(new DeckCard(Card(3, CardColor.Blue, CardColor.Red), 1));
            var deckView = new GameObject("DraftDeckView").AddComponent<DraftDeckView>();

            // This first update runs without advanced mode and leaves the counter at zero.
            deckView.UpdateDeckVisual(deck);
            Assert.Equal("W:0 B:0 U:0 R:0 G:0", DraftRatingManager.DraftColorCounter.ToString());
            Configuration.AdvancedDraftRating.Value = true;
            deckView.UpdateDeckVisual(deck);

            // Each card's colours are counted once per copy: white 3 + 2 = 5, blue 2 + 1 = 3, red
            // 1.
            Assert.Equal("W:5 B:0 U:3 R:1 G:0", DraftRatingManager.DraftColorCounter.ToString());
            // Only white reaches four, so every colour with cards forms the group, WUR. Counting
            // one extra blue card lifts blue to 4, which gives WU.
            Assert.Equal(DraftDeckColorEnum.WUR, DraftRatingManager.DraftColorCounter.GetColorEnum());
            Assert.Equal(DraftDeckColorEnum.WU, DraftRatingManager.DraftColorCounter.GetColorEnum(new[] { CardColor.Blue }));
            // CardCount is the sum of copies, 3 + 2 + 1 = 6.
            Assert.Equal(6, deckView.CardCount);
        }

        [Fact]
        public void ColourRule_TwoOrMoreColoursWithFourCardsAreTheGroup_ElseEveryColourWithCards()
        {
            // White 5 and blue 4 both reach four, so red 1 is left out.
            Assert.Equal(DraftDeckColorEnum.WU, new ColorCounter { White = 5, Blue = 4, Red = 1 }.GetColorEnum());
            // Only white reaches four, so red joins it as a colour with cards.
            Assert.Equal(DraftDeckColorEnum.WR, new ColorCounter { White = 5, Red = 1 }.GetColorEnum());
            // All four colours reach four, giving UBRG.
            Assert.Equal(DraftDeckColorEnum.UBRG, new ColorCounter { Blue = 4, Black = 4, Red = 4, Green = 4 }.GetColorEnum());
            // No cards give NONE.
            Assert.Equal(DraftDeckColorEnum.NONE, new ColorCounter().GetColorEnum());
        }

        [Fact]
        public async Task HoverPanel_DuringADraft_ShowsAWaitingNote_ThenTheFiguresAgainstTheAverages()
        {
            Configuration.AdvancedDraftRating.Value = true;
            var (hanger, view) = NewHanger();
            // These lines stand for a draft in progress: set HOV, premier type, and a deck of
            // white 4 and blue 3. Only white reaches four, so both colours with cards give WU.
            DraftRatingManager.OnGoingSetCode = "HOV";
            DraftRatingManager.OnGoingDraftType = "PremierDraft";
            DraftRatingManager.DraftColorCounter = new ColorCounter { White = 4, Blue = 3 };
            var card = Card(1001, CardColor.Blue);

            // A slow network: the fetches wait in a relay to the 17lands replacement until it opens.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, read back below from LocalEndpoint.
            relay.Start();
            var open = new TaskCompletionSource();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await relay.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        // Each accepted connection waits for open, then connects to the real
                        // server and copies bytes both ways until either direction ends.
                        await open.Task;
                        var server = new TcpClient();
                        await server.ConnectAsync(IPAddress.Loopback, new Uri(_game.Server.BaseUri).Port);
                        await Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(client.GetStream()));
                    });
                }
            });
            var apiUri = Traverse.Create(typeof(DraftRatingManager)).Field("_apiUri");
            // The manager's private _apiUri is pointed at the relay, keeping the path of the
            // server's API address.
            apiUri.SetValue(_game.Server.ApiUri.Replace(_game.Server.BaseUri, $"http://127.0.0.1:{((IPEndPoint)relay.LocalEndpoint).Port}/"));
            try
            {
                // Before the relay opens, the panel shows its header and a waiting note.
                Assert.Equal("Mod轮抓信息<size=50%>(数据提供:17lands)</size>\n<size=100%>轮抓数据获取中，稍后再看看...</size>\n", Hover(hanger, view, card));
                // Opening the relay lets the held fetches through, and the panel updates once the
                // inferred group WU appears.
                open.SetResult();
                Game.WaitUntil(() => Hover(hanger, view, card).Contains("主牌推断色组：WU"));
            }
            finally
            {
                // The address is restored and the relay stopped even when an assert fails, so
                // later tests reach the server directly.
                apiUri.SetValue(_game.Server.ApiUri);
                relay.Stop();
            }

            var details = Hover(hanger, view, card);
            Assert.Contains("HOV PremierDraft 数据", details);
            // Each figure is followed by the set's average in brackets and an arrow.
            Assert.Contains("<size=90%>在手提升胜率%：40.0(10.0)↗</size>\n<size=90%>上手胜率%：80.0(55.0)↗</size>\n<size=90%>平均抓位：1.5(3.8)↗</size>", details);
            Assert.Contains(_game.Server.Requests, request => request.StartsWith("expansion=HOV&") && request.EndsWith("&colors=WU"));
        }

        [Fact]
        public void HoverPanel_OutsideADraft_ShowsTheSetCode_Rarity_IdAndMemo()
        {
            var (hanger, view) = NewHanger();

            // Outside a draft the panel lists the set code, the rarity from the mod's client
            // texts, the grpId and the memo from memo.json.
            Assert.Equal("Mod卡牌信息\n系列代码：TST\n稀有度：普通\n内部编号：1001\n备注：先手必抓", Hover(hanger, view, Card(1001)));
            // The second panel carries the name from the mod's Chinese text for title 11, Ember
            // Bolt.
            Assert.Equal("余烬闪电", view.Hangers[1].Header);
        }

        [Fact]
        public void CardMemo_IsEmpty_WhereTheMemoFileIsMissingOrMalformed()
        {
            var memoPath = Path.Combine(_game.Folder, "BepInEx", "extras", "memo.json");
            var memos = File.ReadAllText(memoPath);
            // The memo map is cached in a static field; setting it to null makes the next lookup
            // read the file again.
            var map = Traverse.Create(typeof(CardMemoManager)).Field("_cardMemoMap");
            try
            {
                // A cut-off JSON text cannot be parsed, and the lookup then gives an empty string.
                File.WriteAllText(memoPath, "[{\"name\": ");
                map.SetValue(null);
                Assert.Equal("", CardMemoManager.GetCardMemo("Ember Bolt"));
                // With no file at all the lookup is empty too.
                File.Delete(memoPath);
                map.SetValue(null);
                Assert.Equal("", CardMemoManager.GetCardMemo("Ember Bolt"));
            }
            finally
            {
                // The file and cache are restored even on failure, so other tests still find the
                // memo.
                File.WriteAllText(memoPath, memos);
                map.SetValue(null);
            }
            // A found memo comes back with a leading newline and its label.
            Assert.Equal("\n备注：先手必抓", CardMemoManager.GetCardMemo("Ember Bolt"));
        }

        [Fact]
        public void ARoomStateChange_EndsTheDraft()
        {
            DraftRatingManager.OnGoingSetCode = "TST";
            DraftRatingManager.OnGoingDraftType = "PremierDraft";
            DraftRatingManager.DraftColorCounter = new ColorCounter { White = 4 };
            // Both info maps get an entry so the test can see them emptied.
            AbilityHangerPatch._draftInfoMap["Ember Bolt"] = "";
            AbilityHangerPatch._inferredDraftInfoMap["Ember Bolt"] = "";

            new MatchManager().OnCurrentRoomStateChanged(MatchDoorConnectionState.Connected, MatchDoorConnectionState.Connecting);

            Assert.Null(DraftRatingManager.OnGoingSetCode);
            Assert.Null(DraftRatingManager.OnGoingDraftType);
            Assert.Equal("W:0 B:0 U:0 R:0 G:0", DraftRatingManager.DraftColorCounter.ToString());
            Assert.Empty(AbilityHangerPatch._draftInfoMap);
            Assert.Empty(AbilityHangerPatch._inferredDraftInfoMap);
        }
    }
}
