/*
 * Exercises the mod's changes to the game outside a real match: the timer choice, the
 * disconnection alert, quick actions, the rotation warning, booster language, player names,
 * ability text, mythic rank, the version text, deck submission and creation, collection
 * completion, the domain name and the update check. Each test builds the objects or managers it
 * needs directly, drives them through public members, and reads private fields back through
 * Traverse. The one test that changes Configuration resets it in a finally block, because that
 * value is static and shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using AssetLookupTree.Blackboard;
using Assets.Core.Shared.Code;
using Core.Meta.MainNavigation.Profile;
using Core.Meta.UI;
using Core.MTGA.DuelScene;
using GreClient.Network;
using GreClient.Rules;
using HarmonyLib;
using MtgaMod.Config;
using MtgaMod.Manager;
using UnityEngine;
using Wizards.MDN;
using Wizards.Mtga;
using Wizards.Mtga.Decks;
using Wizards.Mtga.Format;
using Wizards.Mtga.FrontDoorModels;
using Wotc.Mtga.DuelScene.Interactions;
using Wotc.Mtga.DuelScene.Interactions.ActionsAvailable;
using Wotc.Mtga.Loc;
using Wotc.Mtga.Wrapper;
using Wotc.Mtgo.Gre.External.Messaging;
using Xunit;

namespace MtgaMod.Tests
{
    /// <summary>
    /// xUnit hands each class in the "Game" collection one shared Game instance and runs these
    /// classes one after another, so static state changed here is seen by StartTests and TextTests.
    /// </summary>
    [Collection("Game")]
    public class MatchAndMenuTests
    {
        private readonly Game _game;

        public MatchAndMenuTests(Game game)
        {
            _game = game;
        }

        /// <summary>
        /// Keeps the timers in the order given, so a test can put an inactivity timer ahead of a
        /// turn timer and show that position does not decide which timer is shown.
        /// </summary>
        private static MtgPlayer Player(params MtgTimer[] timers)
        {
            var player = new MtgPlayer { InstanceId = 1 };
            player.Timers.AddRange(timers);
            return player;
        }

        /// <summary>
        /// Reads the timer a MatchTimer displays from its private _matchTimer field, since
        /// otherwise the choice shows only through Text and Visible.
        /// </summary>
        private static MtgTimer Shown(MatchTimer matchTimer)
        {
            return Traverse.Create(matchTimer).Field("_matchTimer").GetValue<MtgTimer>();
        }

        [Fact]
        public void BoOneTimer_ShowsTheTurnTimer_KeptAcrossUpdates_WithTheTimeShown()
        {
            // 65 seconds left is displayed as 1:05, minutes and then two-digit seconds.
            var turn = new MtgTimer { TimerType = TimerType.ActivePlayer, TimerId = 7, RemainingTime = 65, Running = true };
            var player = Player(new MtgTimer { TimerType = TimerType.Inactivity, TimerId = 8, RemainingTime = 30 }, turn);
            var manager = new PlayerTimerManager();

            // The view is taken before the update calls, so the test shows that the same object
            // keeps the turn timer through UpdateTimers, a TimerUpdate message and one frame.
            var matchTimer = manager.CreatePlayerTimer(player).MatchTimer;
            manager.UpdateTimers(player);
            new TimerUpdateHandler(manager).Handle(new TimerUpdate { UpdatedPlayer = player });
            PlayerLoop.RunFrame();

            Assert.True(matchTimer.Visible);
            Assert.Same(turn, Shown(matchTimer));
            Assert.Equal("1:05", matchTimer.Text);
        }

        [Fact]
        public void BoOneTimer_TakesTheTurnTimerWithTimeLeft_ElseTheActive_ElseTheInactive_AndLeavesAMatchClockAlone()
        {
            // Candidates: a running turn timer at 0, a paused turn timer with 9 seconds, an
            // inactivity timer, and a match clock.
            var spent = new MtgTimer { TimerType = TimerType.ActivePlayer, TimerId = 1, RemainingTime = 0, Running = true };
            var paused = new MtgTimer { TimerType = TimerType.ActivePlayer, TimerId = 2, RemainingTime = 9, IsPaused = true };
            var inactive = new MtgTimer { TimerType = TimerType.Inactivity, TimerId = 3, RemainingTime = 9 };
            var clock = new MtgTimer { TimerType = TimerType.MatchClock, TimerId = 4, RemainingTime = 900, Running = true };

            // A turn timer with time left beats one at 0, even when it is paused and listed
            // second.
            Assert.Same(paused, Shown(new PlayerTimerManager().CreatePlayerTimer(Player(spent, paused, inactive)).MatchTimer));
            // With no turn timer holding time, the spent turn timer still beats the inactivity
            // timer listed before it.
            Assert.Same(spent, Shown(new PlayerTimerManager().CreatePlayerTimer(Player(inactive, spent)).MatchTimer));
            var matchTimer = new PlayerTimerManager().CreatePlayerTimer(Player(inactive)).MatchTimer;
            Assert.Same(inactive, Shown(matchTimer));
            // Passing null does not clear a chosen inactivity timer.
            matchTimer.SetMatchTimer(null);
            Assert.Same(inactive, Shown(matchTimer));

            // A match clock is chosen over a turn timer with time left, and unlike the others it
            // is cleared by SetMatchTimer(null).
            var withClock = new PlayerTimerManager().CreatePlayerTimer(Player(clock, paused)).MatchTimer;
            Assert.Same(clock, Shown(withClock));
            withClock.SetMatchTimer(null);
            Assert.Null(Shown(withClock));
        }

        [Fact]
        public void Disconnection_FromConnectedToDisconnected_ShowsTheAlert_AndNoOtherChangeDoes()
        {
            // Counts dialogs carrying the disconnection title and compares before and after, since
            // earlier tests in the collection may already have added some.
            int Alerts() => _game.Messages.Dialogs.Count(dialog => dialog.Title == "掉线提示");
            var alerts = Alerts();
            var match = new MatchManager();

            // Neither entering Connected nor going from Connecting to Disconnected raises the
            // alert; only leaving Connected for Disconnected adds exactly one.
            match.OnCurrentRoomStateChanged(MatchDoorConnectionState.Connecting, MatchDoorConnectionState.Connected);
            match.OnCurrentRoomStateChanged(MatchDoorConnectionState.Connecting, MatchDoorConnectionState.Disconnected);
            Assert.Equal(alerts, Alerts());
            match.OnCurrentRoomStateChanged(MatchDoorConnectionState.Connected, MatchDoorConnectionState.Disconnected);
            Assert.Equal(alerts + 1, Alerts());
        }

        [Fact]
        public void QuickActions_SubmitACardsOneActiveAction_LeaveNoneOrSeveralToTheGame_AndAnOpenChoiceTakesEveryClick()
        {
            // Card 1 holds one active and one inactive interaction, card 2 holds two active ones,
            // and card 3 holds only an inactive one.
            var single = new GreInteraction { IsActive = true };
            var workflow = new ActionsAvailableWorkflow(new Dictionary<uint, List<GreInteraction>>
            {
                { 1, new List<GreInteraction> { single, new GreInteraction() } },
                { 2, new List<GreInteraction> { new GreInteraction { IsActive = true }, new GreInteraction { IsActive = true } } },
                { 3, new List<GreInteraction> { new GreInteraction() } }
            });
            // _currentVariant is the open choice between several actions; null means no choice is
            // open.
            var variant = Traverse.Create(workflow).Field("_currentVariant");
            void Click(uint id)
            {
                // Each click builds a fresh card view carrying only the instance id, which is the
                // key the workflow's dictionary is looked up by.
                var card = new GameObject("Card").AddComponent<BASE_CDC>();
                card.InstanceId = id;
                workflow.OnClick(card, SimpleInteractionType.Primary);
            }

            Click(1);
            Assert.Equal(new[] { single }, workflow.Submitted);
            // With no active interaction nothing is submitted and no choice opens, so the click is
            // left to the game.
            Click(3);
            Assert.Null(variant.GetValue());
            // Two active interactions open a choice listing both, instead of submitting either.
            Click(2);
            Assert.Equal(2, variant.GetValue<ActionSelectionVariant>().Actions.Count);
            // While that choice is open, the click on card 1 only closes it; Submitted still holds
            // just the first action.
            Click(1);
            Assert.Null(variant.GetValue());
            Assert.Single(workflow.Submitted);
        }

        [Fact]
        public void RotationWarning_ShowsTheTimeLeft_ZeroOncePast_AndHidesWithoutAnExpiry()
        {
            // Creates a warning for the given expiry, runs one Update so the label is filled, and
            // returns the private detail label.
            Localize Label(DateTime expiry)
            {
                var warning = new GameObject("SetRotationWarning").AddComponent<SetRotationWarning>();
                warning.Init(expiry);
                warning.Update();
                return Traverse.Create(warning).Field("_detailLabel").GetValue<Localize>();
            }

            // 2 days, 3 h, 4 min and 5.5 s ahead is shown as 2天03:04:05: days, then two-digit
            // hours, minutes and seconds, with the fraction dropped.
            var label = Label(ServerGameTime.GameTime + new TimeSpan(2, 3, 4, 5, 500));
            Assert.True(label.gameObject.activeSelf);
            Assert.Equal("MainNav/BattlePass/SetRotation_FullTime", label.Key);
            Assert.Equal("2天03:04:05", label.Parameters["time"]);
            // An expiry 1:30:05.5 in the past shows 0:00:00 rather than a negative time.
            Assert.Equal("0:00:00", Label(ServerGameTime.GameTime - new TimeSpan(0, 1, 30, 5, 500)).Parameters["time"]);
            // default(DateTime) counts as no expiry and hides the label.
            Assert.False(Label(default).gameObject.activeSelf);
        }

        [Fact]
        public void BoosterLanguage_IsZhCN_ForACollationMappingOtherThanNone()
        {
            // Language starts as en-US so that any switch made by the setter is visible.
            var blackboard = new Blackboard { Language = "en-US" };

            // Only a mapping other than None forces zh-CN; None leaves the language as it was set.
            blackboard.BoosterCollationMapping = CollationMapping.None;
            Assert.Equal("en-US", blackboard.Language);
            blackboard.BoosterCollationMapping = CollationMapping.Play;
            Assert.Equal("zh-CN", blackboard.Language);
        }

        [Fact]
        public void PlayerNames_FollowTheFirstMatchingPair_SkipMalformedPairs_AndLeaveBotsAlone()
        {
            // The replacement is applied through ScreenName, so each call shows what the current
            // configuration does to one name.
            string Shown(string name) => new MatchManager.PlayerInfo { ScreenName = name }.ScreenName;
            try
            {
                // Pairs are separated by ';'. The malformed a=b=c and bad are skipped, and the
                // first pattern matching the name decides: Player#12345 takes the first
                // replacement and Someone#99999 falls through to .*.
                Configuration.PlayerNameReplacement.Value = "a=b=c;bad;^(Player#12345)$=萌新;.*=旗鼓相当的对手";
                Assert.Equal("萌新", Shown("Player#12345"));
                Assert.Equal("旗鼓相当的对手", Shown("Someone#99999"));
                // Sparky stays as it is even though .* matches any name.
                Assert.Equal("Sparky", Shown("Sparky"));
                // An empty value turns the replacement off.
                Configuration.PlayerNameReplacement.Value = "";
                Assert.Equal("Player#12345", Shown("Player#12345"));
            }
            finally
            {
                // Reset even when an assertion fails, because the value is shared by every test in
                // the collection.
                Configuration.PlayerNameReplacement.Value = "";
            }
        }

        [Fact]
        public void AbilityText_IsNotBolded()
        {
            // The ability named Flying comes back unchanged instead of being marked bold.
            Assert.Equal("Flying, vigilance", Wotc.Mtga.Cards.Text.Utilities.GetBoldedAbilityText("Flying, vigilance", "Flying"));
        }

        [Fact]
        public void MythicRank_ShowsThePercentileWithTwoDecimals_WithoutALeaderboardPlace()
        {
            var display = new GameObject("RankDisplay").AddComponent<RankDisplay>();
            var text = Traverse.Create(display).Field("_mythicPlacementText").GetValue<TMPro.TextMeshProUGUI>();

            // 3.14159 is shown with two decimals as 3.14%.
            display.CalculateRankMythicUpdate(new RankInfo { mythicPercentile = 3.14159f });
            Assert.Equal("3.14%", text.text);
            // When a leaderboard place is present, the place is shown instead of the percentile.
            display.CalculateRankMythicUpdate(new RankInfo { mythicLeaderboardPlace = 42, mythicPercentile = 1.5f });
            Assert.Equal("#42", text.text);
        }

        [Fact]
        public void LoadingScreen_VersionTextBeginsWithTheModsVersion()
        {
            var scene = new GameObject("AssetPrepScene").AddComponent<AssetPrepScene>();
            scene.Init("Version 1.2.3");

            // The mod's name and version line comes first, then a newline and the game's version
            // text unchanged.
            Assert.Equal("velrator 汉化版 v2.9\nVersion 1.2.3", Traverse.Create(scene).Field("_assetPrepScreen").GetValue<AssetPrepScreen>().BuildVersionText.text);
        }

        [Fact]
        public void SubmittingADeck_WithoutSceneUITransforms_CreatesThemWithTheirParents_AndSubmits()
        {
            var workflow = new SubmitDeckWorkflow();
            // Applied with no SceneUITransforms registered in Pantry, so the workflow has to
            // create them.
            workflow.ApplyInteractionInternal();

            // Pantry now holds the created instance; each parent field names a new object, and the
            // deck screen sits under the popups parent.
            var transforms = Traverse.Create(Pantry.Get<SceneUITransforms>());
            Assert.Equal(new[] { "ContentParent", "PopupsParent", "OverlayParent" },
                new[] { "_contentParent", "_popupsParent", "_overlayParent" }.Select(field => transforms.Field(field).GetValue<Transform>().gameObject.name));
            Assert.Same(transforms.Field("_popupsParent").GetValue(), workflow.Screen.transform.parent);
        }

        [Fact]
        public void NewDecks_FromTheFirstBucketAndTheBuilder_TakeTheConfiguredFormat_OtherBucketsTheirOwn()
        {
            // Three known formats; Historic is the configured default that new decks are expected
            // to take.
            var formats = new FormatManager("Standard", "Historic", "Explorer");
            var decks = new DecksManager();
            var loader = SceneLoader.GetSceneLoader();
            var manager = new GameObject("DeckManager").AddComponent<DeckManagerController>();
            // Bucket 0 has an empty name and bucket 1 is Explorer.
            manager.Init(formats, decks, new List<string> { "", "Explorer" });
            var builder = new GameObject("DeckBuilder").AddComponent<WrapperDeckBuilder>();
            builder.Init(decks, formats);
            var clicks = AudioManager.Played.Count;

            manager.OnCreateDeck();
            // The first bucket gives Historic and leaves the format unambiguous.
            Assert.Equal(("Historic", false), (loader.DeckBuilderContext.Deck.Format, loader.DeckBuilderContext.IsAmbiguousFormat));
            // Setting the private index selects bucket 1, so the next deck takes that bucket's
            // format.
            Traverse.Create(manager).Field("_selectedBucket").SetValue(1);
            manager.OnCreateDeck();
            Assert.Equal("Explorer", loader.DeckBuilderContext.Deck.Format);
            builder.OnNewDeck();
            Assert.Equal("Historic", loader.DeckBuilderContext.Deck.Format);
            // Across the three creations exactly one sound is played.
            Assert.Equal(clicks + 1, AudioManager.Played.Count);

            // At a deck limit of 0 the builder starts no deck: the context stays the same object
            // and no sound plays.
            decks.DeckLimit = 0;
            var context = loader.DeckBuilderContext;
            builder.OnNewDeck();
            Assert.Same(context, loader.DeckBuilderContext);
            Assert.Equal(clicks + 1, AudioManager.Played.Count);
        }

        [Fact]
        public void SetCollections_CountAsComplete()
        {
            // Owning 3 of 10 cards is still reported as complete.
            Assert.True(SetCollectionControllerLogic.IsCollectionComplete("TST", new SetCollectionMetrics { TotalCards = 10, OwnedSingles = 3 }, CountMode.Playsets, false));
        }

        [Fact]
        public void DomainName_ReadsDesktop()
        {
            Assert.Equal("DESKTOP", IPGlobalProperties.GetIPGlobalProperties().DomainName);
        }

        [Fact]
        public void UpdateCheck_DoesNotRun_WithoutTheUpdatersHashFile()
        {
            // Activating the home page leaves IgnoreModUpdate false, because without the updater's
            // hash file the check does not run.
            new GameObject("HomePage").AddComponent<HomePageContentController>().Activate(true);

            Assert.False(ModManager.IgnoreModUpdate);
        }
    }
}
