/*
 * Acts as an in-process message hub: each public method raises exactly one matching event with the
 * same arguments, and the null-conditional invoke makes raising an event with no subscribers a
 * no-op. Handlers run synchronously on the caller's thread in subscription order, so an exception
 * in one handler reaches the caller and skips the rest. Only WindowSizeUpdated keeps state, the
 * last window size, besides raising its event.
 */
using PriveRex.Models;
using System;

namespace PriveRex.Managers;

public class EventService
{
    /// <summary>
    /// Last size passed to WindowSizeUpdated; both stay zero until it is first called.
    /// </summary>
    public int WindowHeight { get; set; }
    public int WindowWidth { get; set; }
    
    public event Action? OnAppStateChanged;
    public event Action? OnAppFirstInstall;
    /// <summary>
    /// Raised with the previous and current version strings, in that order.
    /// </summary>
    public event Action<string?, string>? OnApplicationUpdated;
    public event Action? OnSettingsUpdated;
    public event Action<bool>? OnPrimaryAccountLoggedInChanged;
    public event Action<EventShortcut>? OnShortcut;

    public event Action<Guid>? OnQueryOpened;
    public event Action<Guid>? OnQueryRenamed;
    public event Action<Guid>? OnQueryDeleted;
    public event Action<Guid>? OnQueryExecuteStart;
    public event Action<Guid>? OnQueryExecuteComplete;

    public event Action<int, int>? OnWindowSizeUpdated;

    public event Action? OnFailedWindowsAuthWrongAccount;

    public event Action? OnCommandNewQuery;
    public event Action<Guid>? OnCommandOpenQuery;
    public event Action<Guid, string>? OnCommandUpdateQueryText;

    public event Action? OnCommandOpenEntraAccountSidebar;

    public event Action<string>? OnCommandShowHelp;
    public event Action? OnCommandShowSupport;

    public event Action? OnCommandShowShareWithFriend;

    public void AppStateChanged()
    {
        OnAppStateChanged?.Invoke();
    }

    public void AppFirstInstall()
    {
        OnAppFirstInstall?.Invoke();
    }

    public void ApplicationUpdated(string previousVersion, string currentVersion)
    {
        OnApplicationUpdated?.Invoke(previousVersion, currentVersion);
    }

    public void SettingsUpdated()
    {
        OnSettingsUpdated?.Invoke();
    }

    public void PrimaryAccountLoggedIn(bool isLoggedIn)
    {
        OnPrimaryAccountLoggedInChanged?.Invoke(isLoggedIn);
    }

    public void QueryOpened(Guid queryExecutionId)
    {
        OnQueryOpened?.Invoke(queryExecutionId);
    }

    public void QueryRenamed(Guid queryId)
    {
        OnQueryRenamed?.Invoke(queryId);
    }

    public void QueryDeleted(Guid queryId)
    {
        OnQueryDeleted?.Invoke(queryId);
    }

    public void QueryExecuteStart(Guid queryId)
    {
        OnQueryExecuteStart?.Invoke(queryId);
    }

    public void QueryExecuteComplete(Guid queryId)
    {
        OnQueryExecuteComplete?.Invoke(queryId);
    }

    /// <summary>
    /// The size is stored before the event fires, so handlers that read WindowHeight or WindowWidth
    /// instead of the arguments see the new values; the arguments come width first, then height.
    /// </summary>
    public void WindowSizeUpdated(int width, int height)
    {
        WindowHeight = height;
        WindowWidth = width;
        OnWindowSizeUpdated?.Invoke(width, height);
    }

    public void FailedWindowsAuthWrongAccount()
    {
        OnFailedWindowsAuthWrongAccount?.Invoke();
    }

    public void CommandUpdateQueryText(Guid queryExecutionId, string query)
    {
        OnCommandUpdateQueryText?.Invoke(queryExecutionId, query);
    }

    public void CommandNewQuery()
    {
        OnCommandNewQuery?.Invoke();
    }

    public void CommandOpenQuery(Guid queryId)
    {
        OnCommandOpenQuery?.Invoke(queryId);
    }

    public void CommandOpenEntraAccountSidebar()
    {
        OnCommandOpenEntraAccountSidebar?.Invoke();
    }

    public void CommandShowHelp(string helpTopic)
    {
        OnCommandShowHelp?.Invoke(helpTopic);
    }

    public void CommandShowSupport()
    {
        OnCommandShowSupport?.Invoke();
    }

    public void CommandShowShareWithFriend()
    {
        OnCommandShowShareWithFriend?.Invoke();
    }

    public void Shortcut(EventShortcut shortcut)
    {
        OnShortcut?.Invoke(shortcut);
    }

    /// <summary>
    /// The two shortcut keys that Shortcut can report to OnShortcut handlers.
    /// </summary>
    public enum EventShortcut
    {
        CtrlR,
        F5
    }
}
