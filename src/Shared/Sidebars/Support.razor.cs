/*
 * Runs a feedback sidebar that is opened and closed through the two-way bound Show. Reopening
 * after a close resets the form fields. Submit validates the MudForm and, only when it is valid,
 * sends the type, email and text as one telemetry event and marks the form submitted.
 */
using PriveRex.Managers;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.ComponentModel.DataAnnotations;

namespace PriveRex.Shared.Sidebars;

public partial class Support : ComponentBase
{
    [Inject] private TelemetryClient TelemetryClient { get; set; } = null!;
    [Parameter] public bool Show { get; set; }
    [Parameter] public EventCallback<bool> ShowChanged { get; set; }
    [Inject] private AppService AppService { get; set; } = null!;
    private bool _submitted = false;
    private string _feedbackType = "bug";                   // "bug" or "suggestion"
    private string _feedback = string.Empty;
    private string _feedbackEmail = string.Empty;
    private bool _loaded = false;
    private bool _wasOpen = false;

    protected override void OnParametersSet()
    {
        if (Show)
        {
            _loaded = true;
            // Reset only on a change from closed to open, so a re-render while open keeps what the
            // user has typed.
            if (!_wasOpen)
            {
                Reset();
            }
        }
        _wasOpen = Show;
    }

    private async Task HandleOpenChanged(bool isOpen)
    {
        Show = isOpen;
        // Only closing clears the loaded flag here; OnParametersSet sets it again when Show
        // arrives as true.
        if (isOpen == false)
        {
            _loaded = false;
        }
        await ShowChanged.InvokeAsync(isOpen);
    }

    MudForm _form;

    private async Task Submit()
    {
        if (_form == null)
        {
            return;
        }

        await _form.Validate();

        if (!_form.IsValid)
        {
            return;
        }

        var data = new Dictionary<string, string>() { 
            { "FeedbackType", _feedbackType }, 
            { "FeedbackEmail", _feedbackEmail },
            { "Feedback", _feedback }, 
        };

        // The event name carries the type, e.g. "Feedback suggestion", and all three fields go
        // along as properties.
        TelemetryClient.TrackEvent($"Feedback {_feedbackType}", data);        
        _submitted = true;
    }

    private static string ValidateEmail(string email)
    {
        // An empty string means valid, so a blank email passes and the field stays optional.
        if (string.IsNullOrWhiteSpace(email))
        {
            return string.Empty;
        }

        var validateEmail = new EmailAddressAttribute();
        if (!validateEmail.IsValid(email))
        {
            return "Invalid email address";
        }

        return string.Empty;
    }

    private void Reset()
    {
        _submitted = false;
        _feedbackType = "bug";
        _feedback = string.Empty;
        _feedbackEmail = string.Empty;
    }
}
