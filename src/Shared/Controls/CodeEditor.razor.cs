/*
 * Hosts an in-browser code editor, driven through JavaScript interop and addressed by a
 * per-instance id. Initialisation fixes the id, subscribes to settings updates and creates the
 * .NET reference that the script side uses for callbacks. The first render then sets up the editor
 * on the rendered div with the language and the dark-mode preference, and loads InitialContent.
 * Public methods read or change the editor's text, selection, layout and completion properties by
 * id. EventCallback turns script-side notifications into the F5, F8, content and selection
 * callbacks, and Dispose unsubscribes and releases the reference.
 */
using PriveRex.Managers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace PriveRex.Shared.Controls;

public class CodeEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Serves as the div id and as the key passed to each interop call that addresses one editor; a
    /// new Guid is assigned when the parent gives none.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }
    [Parameter] public string InitialContent { get; set; }
    [Parameter] public string Height { get; set; } = "100%";
    [Parameter] public string Language { get; set; }
    [Parameter] public EventCallback OnF5 { get; set; }
    [Parameter] public EventCallback OnF8 { get; set; }
    [Parameter] public EventCallback<string> OnContentChanged { get; set; }
    [Parameter] public EventCallback<string> OnSelectionChanged { get; set; }

    [Inject] private EventService EventService { get; set; } = null;
    [Inject] private AppSettingsManager AppSettingsManager { get; set; } = null;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null;

    private DotNetObjectReference<CodeEditor> _dotNetRef;
    /// <summary>
    /// Kept so that Dispose removes exactly the delegate that was added; wrapping the call in
    /// InvokeAsync runs SettingsUpdated on the component's renderer context, because this component
    /// does not raise the event itself.
    /// </summary>
    private Action? _settingsUpdatedHandler;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style>\r\n\t.monaco-editor{\r\n\t\t/* this fixes manco automatic layout width/height */\r\n\t\tposition: absolute;\r\n\t}\r\n</style>\r\n\r\n");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "style", $"height: {Height};");
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        if(!Id.HasValue)
        {
            Id = Guid.NewGuid();
        }

        _settingsUpdatedHandler = () => InvokeAsync(SettingsUpdated);
        EventService.OnSettingsUpdated += _settingsUpdatedHandler;
        _dotNetRef = DotNetObjectReference.Create(this);

        await base.OnInitializedAsync();
    }

    public void Dispose()
    {
        if (_settingsUpdatedHandler != null)
        {
            EventService.OnSettingsUpdated -= _settingsUpdatedHandler;
        }
        _dotNetRef?.Dispose();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Setup runs once, after the div with this id is in the page, and the initial text is
        // loaded only after setup.
        if (firstRender)
        {
            await JSRuntime.InvokeVoidAsync(
                "manacoEditors.editor.SetupMonacoEditor",
                Id.ToString(),
                Language,
                _dotNetRef,
                AppSettingsManager.UserSettings.Preferences.DarkMode);

            await RefreshContent();
        }

        base.OnAfterRender(firstRender);
    }

    /// <summary>
    /// Replaces whatever the editor holds with InitialContent; SetEditorValue sends a null value as
    /// an empty string.
    /// </summary>
    public async Task RefreshContent()
    {
        await SetEditorValue(InitialContent);
    }

    public async Task RefreshLayout()
    {
        // Any exception from the layout call is caught and dropped, so callers never see a failure
        // from it.
        try
        {
            await JSRuntime.InvokeVoidAsync("manacoEditors.editor.RefreshLayout", Id.ToString());
        }
        catch (Exception ex)
        {
        }
    }

    public async Task SetEditorValue(string value)
    {
        await JSRuntime.InvokeVoidAsync("manacoEditors.editor.SetEditorValue", Id.ToString(), value ?? "");
    }

    public async Task InsertAtCursor(string value)
    {
        await JSRuntime.InvokeVoidAsync("manacoEditors.editor.InsertAtCursor", Id.ToString(), value ?? "");
    }

    private async Task SettingsUpdated()
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("manacoEditors.editor.ApplyTheme", AppSettingsManager.UserSettings.Preferences.DarkMode);
        }
        catch(Exception ex)
        {
        }
    }

    public async Task SetPropertyIntellisense(IEnumerable<object> properties)
    {
        // A null sequence is sent as an empty array.
        await JSRuntime.InvokeVoidAsync(
            "manacoEditors.editor.SetIntellisenseProperties",
            Id.ToString(),
            properties?.ToArray() ?? []);
    }

    public async Task<string> GetEditorValue()
    {
        return await JSRuntime.InvokeAsync<string>(
            "manacoEditors.editor.GetEditorValue",
            Id.ToString());
    }

    public async Task<string> GetEditorSelectedValue()
    {
        return await JSRuntime.InvokeAsync<string>(
            "manacoEditors.editor.GetEditorSelectedValue",
            Id.ToString());
    }

    [JSInvokable]
    public async Task EventCallback(string eventName, string args)
    {
        // Event names other than these three, and keystrokes other than F5 and F8, do nothing.
        switch (eventName)
        {
            case "Keystroke":
                if (args == "F5")
                {
                    await OnF5.InvokeAsync();
                }
                else if (args == "F8")
                {
                    await OnF8.InvokeAsync();
                }
                break;
            case "ContentChanged":
                await OnContentChanged.InvokeAsync(args);
                break;
            case "SelectionChanged":
                await OnSelectionChanged.InvokeAsync(args);
                break;
        }
    }
}
