using System;

namespace PriveRex.Models;

/// <summary>
/// This holds an Entra account
/// </summary>
public class AppSettingEntraAccount
{
    /// <summary>
    /// id
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Display name
    /// </summary>
    public string Name { get; set; } = null;
    /// <summary>
    /// Unique id of the Entra user
    /// </summary>
    public string EntraUserUniqueId { get; set; } = null;
    /// <summary>
    /// True if the primary account is selected
    /// </summary>
    public bool IsPrimary { get; set; } = false;
}
