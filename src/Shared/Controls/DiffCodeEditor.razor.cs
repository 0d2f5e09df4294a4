/*
 * Hosts a Monaco diff editor through JavaScript interop: the component renders only an empty
 * full-height div with a GUID id, and the manacoEditors.diffEditor functions build the editor into
 * it after the first render. Later renders push the current original text, modified text and
 * language, then refresh the layout. A handler on EventService.OnSettingsUpdated reapplies the
 * dark-mode theme, and Dispose removes it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PriveRex.Models.Utilities;
using PriveRex.Managers;


namespace PriveRex.Shared.Controls
{
    public class DiffCodeEditor : ComponentBase, IDisposable
    {
        [Inject]
        IJSRuntime JSRuntime { get; set; } = null!;

        [Inject]
        protected EventService EventService { get; set; } = null!;

        [Inject]
        protected AppSettingsManager AppSettingsManager { get; set; } = null!;

        [Parameter]
        public Guid? Id { get; set; }

        [Parameter]
        public string OriginalContent { get; set; } = string.Empty;

        [Parameter]
        public string ModifiedContent { get; set; } = string.Empty;

        [Parameter]
        public string Language { get; set; } = "json";

        private bool _rendered = false;

        /// <summary>
        /// Kept as a field so Dispose can unsubscribe the same delegate instance that was added.
        /// </summary>
        private Action _settingsUpdatedHandler;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "style", "height: 100%;");
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            if (Id is null)
            {
                // Assigned before the first render so the div id and every interop call share one
                // identifier.
                Id = Guid.NewGuid();
            }
            // InvokeAsync runs the theme update on the renderer's synchronization context, because
            // the event can be raised from outside the component.
            _settingsUpdatedHandler = () => InvokeAsync(SettingsUpdated);
            EventService.OnSettingsUpdated += _settingsUpdatedHandler;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await JSRuntime.InvokeVoidAsync("manacoEditors.diffEditor.SetupMonacoDiffEditor",
                    Id.ToString(), Language, OriginalContent ?? string.Empty, ModifiedContent ?? string.Empty, AppSettingsManager.UserSettings.Preferences.DarkMode);
                // Set only after setup returns, so if setup throws, later renders skip the update
                // calls.
                _rendered = true;
            }
            else if (_rendered)
            {
                await JSRuntime.InvokeVoidAsync("manacoEditors.diffEditor.SetDiffEditorValues",
                    Id.ToString(), OriginalContent ?? string.Empty, ModifiedContent ?? string.Empty, Language);
                await JSRuntime.InvokeVoidAsync("manacoEditors.diffEditor.RefreshLayout", Id.ToString());
            }
        }

        private async Task SettingsUpdated()
        {
            try
            {
                // Exceptions from this call are caught and ignored, so a failed theme change is
                // not passed back to whatever raised the settings event.
                await JSRuntime.InvokeVoidAsync("manacoEditors.editor.ApplyTheme", AppSettingsManager.UserSettings.Preferences.DarkMode);
            }
            catch { }
        }

        public void Dispose()
        {
            if (_settingsUpdatedHandler is not null)
                EventService.OnSettingsUpdated -= _settingsUpdatedHandler;
        }
    }
}
