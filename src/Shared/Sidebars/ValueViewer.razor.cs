/*
 * Shows a text value in a sidebar code editor and picks JSON, XML or plain-text highlighting from
 * the content. Visibility is two-way bound through IsOpen: opening clears any earlier error and,
 * once the editor exists, detects the language again. Base64Decode replaces the content with its
 * UTF-8 decoding, pushes it into the editor and reports failures through the error message.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Shared.Controls;
using System;
using PriveRex.Utilities;
using System.Text;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace PriveRex.Shared.Sidebars;

public partial class ValueViewer : ComponentBase
{
    [Inject] ILogger<ValueViewer> Logger { get; set; } = null!;
    [Inject] private TelemetryClient TelemetryClient { get; set; } = null!;
    [Inject] private EventService EventService { get; set; } = null!;
    [Inject] private AppService AppService { get; set; } = null!;

    [Parameter] public string? ContentTitle { get; set; }
    [Parameter] public string? Content { get; set; }
    [Parameter] public QueryResultDataPoint? DataPoint { get; set; }

    private string? _errorMessage = null;
    private bool _isOpen = false;
    /// <summary>
    /// The setter clears the error only on a change from false to true, so passing true again while
    /// open keeps a shown message.
    /// </summary>
    [Parameter] public bool IsOpen
    {
        get => _isOpen;
        set
        {
            if (_isOpen != value)
            {
                if (value)
                {
                    _errorMessage = null;
                }
                _isOpen = value;
            }
        }
    }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    private bool _wasOpen = false;
    private string _language = "plaintext";
    private CodeEditor? _codeEditor;
    
    protected override async Task OnParametersSetAsync()
    {
        // _wasOpen makes this run only on the update where IsOpen turns true, not on every
        // parameter update.
        if (!_wasOpen && IsOpen)
        {
            // initial open
            if (_codeEditor != null)
            {
                UpdateLanguage();
            }
        }
        _wasOpen = IsOpen;
        await base.OnParametersSetAsync();
    }

    private void UpdateLanguage()
    {
        // JSON is tested first, so content that is valid as both formats is shown as json.
        if (Content?.IsValidJson() == true)
        {
            _language = "json";
        }
        else if (Content?.IsValidXml() == true)
        {
            _language = "xml";
        }
        else
        {
            _language = "plaintext";
        }
    }

    private async Task Close()
    {
        // This only asks the parent to close; _isOpen changes when the parent passes IsOpen back
        // as false.
        await IsOpenChanged.InvokeAsync(false);
    }

    private async Task Base64Decode()
    {
        _errorMessage = null;

        try
        {
            if (string.IsNullOrEmpty(Content))
            {
                _errorMessage = "No content to decode.";
                return;
            }

            // Input that is not Base64, such as "not base64!", throws a FormatException, which the
            // catch below turns into the error message.
            byte[] data = Convert.FromBase64String(Content);
            var decoded = Encoding.UTF8.GetString(data);

            Content = decoded;
            UpdateLanguage();
            await _codeEditor!.SetEditorValue(Content ?? "");
            StateHasChanged();
        }
        catch (Exception)
        {
            _errorMessage = "Base64 decode failed.";
        }
    }
}
