/*
 * Application Insights telemetry processor that sits in a processor chain. Metric items are
 * dropped. Every other item has its machine-identifying cloud fields cleared, gets app-wide
 * properties, and is passed to the next processor. Database dependency details are replaced by
 * SHA-256 hashes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using PriveRex.Managers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Maui.ApplicationModel;

namespace PriveRex.Utilities;

[ExcludeFromCodeCoverage]
public class LoggerTelemetryProcessor : ITelemetryProcessor
{
    private ITelemetryProcessor Next { get; set; }

    public LoggerTelemetryProcessor(ITelemetryProcessor next)
    {
        this.Next = next;
    }

    public void Process(ITelemetry item)
    {
        if (this.ItemIsFilteredOut(item))
        {
            return;
        }

        // Must stay before AddDefaultProperties, which writes RoleInstance again; swapping the two
        // calls would clear the system id.
        RemoveConfidentialDataFromTelemetry(item);
        AddDefaultProperties(item);

        // With no next processor the item is still scrubbed and enriched but goes nowhere.
        this.Next?.Process(item);
    }

    private static void RemoveConfidentialDataFromTelemetry(ITelemetry item)
    {
        item.Context.Cloud.RoleInstance = null;
        item.Context.Cloud.RoleName = null;
        item.Context.GetInternalContext().NodeName = null;

        if (item is DependencyTelemetry telemetry)
        {
            // Lower-casing makes the match case-insensitive, so any dependency type containing
            // documentdb has its query text, command and target hashed.
            if (telemetry.Type.ToLower().Contains("documentdb"))
            {
                // Each value becomes "Hashed:" plus 64 hex digits; a null or blank value is left
                // as is by Hash.
                telemetry.Data = telemetry.Data.Hash("Hashed:");
                telemetry.CommandName = telemetry.CommandName.Hash("Hashed:");
                telemetry.Target = telemetry.Target.Hash("Hashed:");
            }
        }
    }

    private static void AddDefaultProperties(ITelemetry item)
    {
        var appNameKey = "ApplicationName";

        if (item is ISupportProperties telemetry)
        {
            // An ApplicationName already set on the item is kept.
            if (!telemetry.Properties.Any(x => x.Key == appNameKey))
            {
                telemetry.Properties.Add(appNameKey, "PriveRex.App");
            }
        }

        item.Context.Component.Version = AppInfo.Current.VersionString;
        item.Context.Cloud.RoleInstance = $"{AppSettingsManager.SystemId}";
        // The user id is a hash of the OS account name (the Windows identity on Windows), never the name itself.
        item.Context.User.Id = $"{(OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent()?.Name : Environment.UserName)?.Hash()}";
        item.Context.Session.Id = $"{AppSettingsManager.SessionId}";
    }

    public bool ItemIsFilteredOut(ITelemetry item)
    {
        try
        {
            // Only metric items are dropped; every other type passes.
            if (item is MetricTelemetry)
            {
                return true;
            }
        }
        catch { /* do nothing */ }

        return false;
    }

    public static bool ItemIsVerboseSeverity(ITelemetry item)
    {
        SeverityLevel? severityLevel = null;

        try
        {
            // Only exception and trace items carry a severity; any other item leaves it null and
            // yields false.
            if (item is ExceptionTelemetry exceptionTelemetry)
            {
                severityLevel = exceptionTelemetry.SeverityLevel;
            }

            if (item is TraceTelemetry traceTelemetry)
            {
                severityLevel = traceTelemetry.SeverityLevel;
            }

            return severityLevel == SeverityLevel.Verbose;
        }
        catch { /* do nothing */ }

        return false;
    }
}
