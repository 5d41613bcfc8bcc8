// Stand-in for the game client (MTGA.exe): its message dialogs, the match manager with its room
// state and player names, and the home page.
using System;
using System.Collections.Generic;
using GreClient.Network;
using UnityEngine;

public class SystemMessageManager : MonoBehaviour
{
    public static SystemMessageManager Instance { get; private set; }

    // The dialogs shown, oldest first.
    public List<Dialog> Dialogs { get; } = new List<Dialog>();

    private void Awake()
    {
        Instance = this;
    }

    public void ShowOk(string title, string text, Action onOk = null, string details = null)
    {
        Show(new Dialog(title, text, details, onOk, null));
    }

    public void ShowOkCancel(string title, string text, Action onOk, Action onCancel, string details = null)
    {
        Show(new Dialog(title, text, details, onOk, onCancel));
    }

    private void Show(Dialog dialog)
    {
        Dialogs.Add(dialog);
        Console.WriteLine($"[{dialog.Title}] {dialog.Text}" + (dialog.Details == null ? "" : "\n" + dialog.Details));
    }

    public class Dialog
    {
        private readonly Action _onOk;
        private readonly Action _onCancel;

        public Dialog(string title, string text, string details, Action onOk, Action onCancel)
        {
            Title = title;
            Text = text;
            Details = details;
            _onOk = onOk;
            _onCancel = onCancel;
        }

        public string Title { get; }
        public string Text { get; }
        public string Details { get; }

        public void PressOk()
        {
            _onOk?.Invoke();
        }

        public void PressCancel()
        {
            _onCancel?.Invoke();
        }
    }
}

public class MatchManager
{
    public MatchDoorConnectionState RoomState { get; private set; }

    public void OnCurrentRoomStateChanged(MatchDoorConnectionState oldState, MatchDoorConnectionState newState)
    {
        RoomState = newState;
    }

    public class PlayerInfo
    {
        private string _screenName;

        public string ScreenName
        {
            get => _screenName;
            set => _screenName = value;
        }
    }
}

public class HomePageContentController : MonoBehaviour
{
    public void Activate(bool active)
    {
        gameObject.SetActive(active);
    }
}

namespace GreClient.Network
{
    public enum MatchDoorConnectionState
    {
        None,
        Connecting,
        Connected,
        Disconnected
    }
}
