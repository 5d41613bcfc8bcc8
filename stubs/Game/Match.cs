// Stand-in for the game client's match (duel scene): players and their timers, the match timer,
// the actions available on a click, the deck submission between games, and the service registry
// (Pantry) that holds the scene's UI parents.
using System;
using System.Collections.Generic;
using System.Linq;
using Core.MTGA.DuelScene;
using GreClient.Rules;
using UnityEngine;
using Wizards.Mtga;
using Wotc.Mtga.DuelScene;
using Wotc.Mtga.DuelScene.Interactions;
using Wotc.Mtgo.Gre.External.Messaging;

public class SceneUITransforms : MonoBehaviour
{
    private Transform _contentParent;
    private Transform _popupsParent;
    private Transform _overlayParent;

    public Transform PopupsParent => _popupsParent;

    private void Awake()
    {
        Pantry.Register(this);
    }
}

namespace Wizards.Mtga
{
    public static class Pantry
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void Register<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public static T Get<T>()
        {
            if (!_services.TryGetValue(typeof(T), out var service))
            {
                throw new ArgumentOutOfRangeException(typeof(T).Name, "nothing is registered");
            }
            return (T)service;
        }
    }
}

namespace Wotc.Mtgo.Gre.External.Messaging
{
    public enum TimerType
    {
        Inactivity,
        ActivePlayer,
        MatchClock
    }
}

namespace GreClient.Rules
{
    public class MtgTimer
    {
        public TimerType TimerType { get; set; }
        public uint TimerId { get; set; }
        public float RemainingTime { get; set; }
        public bool Running { get; set; }
        public bool IsPaused { get; set; }
    }

    public class MtgPlayer
    {
        public uint InstanceId { get; set; }
        public List<MtgTimer> Timers { get; } = new List<MtgTimer>();

        public MtgTimer GetMatchClockTimer()
        {
            return Timers.Find(timer => timer.TimerType == TimerType.MatchClock);
        }

        public MtgTimer GetActiveTimer()
        {
            return Timers.Find(timer => timer.TimerType == TimerType.ActivePlayer);
        }

        public MtgTimer GetInactiveTimer()
        {
            return Timers.Find(timer => timer.TimerType == TimerType.Inactivity);
        }
    }

    public class TimerUpdate
    {
        public MtgPlayer UpdatedPlayer { get; set; }
    }
}

namespace Wotc.Mtga.DuelScene
{
    public interface IPlayerTimer
    {
        MatchTimer MatchTimer { get; }
    }

    public class PlayerTimer : IPlayerTimer
    {
        public PlayerTimer(MatchTimer matchTimer)
        {
            MatchTimer = matchTimer;
        }

        public MatchTimer MatchTimer { get; }
    }
}

namespace Core.MTGA.DuelScene
{
    public interface IPlayerTimerProvider
    {
        IPlayerTimer GetPlayerTimer(uint playerId);
    }

    public class PlayerTimerManager : IPlayerTimerProvider
    {
        private readonly Dictionary<uint, IPlayerTimer> _playerTimers = new Dictionary<uint, IPlayerTimer>();

        public IPlayerTimer CreatePlayerTimer(MtgPlayer player)
        {
            _playerTimers[player.InstanceId] = new PlayerTimer(new GameObject("MatchTimer").AddComponent<MatchTimer>());
            UpdateTimers(player);
            return _playerTimers[player.InstanceId];
        }

        // The match timer follows the player's match clock, and is hidden without one.
        public void UpdateTimers(MtgPlayer player)
        {
            var matchTimer = GetPlayerTimer(player.InstanceId).MatchTimer;
            matchTimer.SetMatchTimer(player.GetMatchClockTimer());
            matchTimer.SetVisibility(player.GetMatchClockTimer() != null);
        }

        public IPlayerTimer GetPlayerTimer(uint playerId)
        {
            return _playerTimers.TryGetValue(playerId, out var playerTimer) ? playerTimer : null;
        }
    }

    public class TimerUpdateHandler
    {
        private readonly IPlayerTimerProvider _playerTimerProvider;

        public TimerUpdateHandler(IPlayerTimerProvider playerTimerProvider)
        {
            _playerTimerProvider = playerTimerProvider;
        }

        public void Handle(TimerUpdate timerUpdate)
        {
            var player = timerUpdate.UpdatedPlayer;
            _playerTimerProvider.GetPlayerTimer(player.InstanceId)?.MatchTimer.SetMatchTimer(player.GetMatchClockTimer());
        }
    }

    public class MatchTimer : MonoBehaviour
    {
        private MtgTimer _matchTimer;
        private bool _hovering;

        public bool Visible { get; private set; }
        // What the timer shows: the time left, while the pointer is over it.
        public string Text { get; private set; } = "";

        public void SetMatchTimer(MtgTimer matchTimer)
        {
            _matchTimer = matchTimer;
        }

        public void SetVisibility(bool visible)
        {
            Visible = visible;
        }

        private void LateUpdate()
        {
            Text = _hovering && _matchTimer != null ? TimeSpan.FromSeconds(_matchTimer.RemainingTime).ToString(@"m\:ss") : "";
        }
    }
}

namespace Wotc.Mtga.DuelScene.Interactions
{
    public interface IEntityView
    {
        uint InstanceId { get; }
    }

    public enum SimpleInteractionType
    {
        Primary,
        Secondary
    }

    public class GreInteraction
    {
        public bool IsActive { get; set; }
    }

    public interface IClickableWorkflow
    {
        void OnClick(IEntityView entity, SimpleInteractionType clickType);
    }

    public class SubmitDeckWorkflow
    {
        // The sideboarding screen that submitting opens, among the scene's popups.
        public GameObject Screen { get; private set; }

        public void ApplyInteractionInternal()
        {
            Screen = new GameObject("SideboardScreen");
            Screen.transform.SetParent(Pantry.Get<SceneUITransforms>().PopupsParent, false);
            Console.WriteLine("SideboardScreen");
        }
    }
}

namespace Wotc.Mtga.DuelScene.Interactions.ActionsAvailable
{
    public class ActionsAvailableWorkflow
    {
        private Dictionary<uint, List<GreInteraction>> _actionsByInstanceId;
        private IClickableWorkflow _currentVariant;

        public ActionsAvailableWorkflow(Dictionary<uint, List<GreInteraction>> actionsByInstanceId)
        {
            _actionsByInstanceId = actionsByInstanceId;
        }

        // The actions sent to the server.
        public List<GreInteraction> Submitted { get; } = new List<GreInteraction>();

        // A click while a choice is open goes to the choice; a click on a card with actions opens
        // the choice of its actions.
        public void OnClick(IEntityView entity, SimpleInteractionType clickType)
        {
            if (_currentVariant != null)
            {
                _currentVariant.OnClick(entity, clickType);
            }
            else if (_actionsByInstanceId.TryGetValue(entity.InstanceId, out var actions) && actions.Any(action => action.IsActive))
            {
                _currentVariant = new ActionSelectionVariant(this, actions.Where(action => action.IsActive).ToList());
            }
        }

        private void SubmitAction(GreInteraction interaction)
        {
            Submitted.Add(interaction);
        }

        internal void CloseVariant()
        {
            _currentVariant = null;
        }
    }

    // The choice of a card's actions; a click anywhere else closes it.
    public class ActionSelectionVariant : IClickableWorkflow
    {
        private readonly ActionsAvailableWorkflow _workflow;

        public ActionSelectionVariant(ActionsAvailableWorkflow workflow, List<GreInteraction> actions)
        {
            _workflow = workflow;
            Actions = actions;
        }

        public List<GreInteraction> Actions { get; }

        public void OnClick(IEntityView entity, SimpleInteractionType clickType)
        {
            _workflow.CloseVariant();
        }
    }
}
