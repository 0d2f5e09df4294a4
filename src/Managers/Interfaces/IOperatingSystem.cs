namespace PriveRex.Managers.Interfaces;

/// <summary>
/// What the program asks of the window and the system it runs on.
/// </summary>
public interface IOperatingSystem
{
    /// <summary>
    /// True when the program was installed from the Microsoft Store.
    /// </summary>
    bool IsDeployedFromMicrosoftStore { get; }

    /// <summary>
    /// Brings the program's window to the front, for example after a sign-in in the browser.
    /// </summary>
    void BringToForeground();
}
