/*
 * Code-behind for a help panel whose visibility and section the parent binds through the
 * Show/ShowChanged and HelpSection/HelpSectionChanged parameter pairs. On initialization it reads
 * the current URL path and, for three recognised pages, tells the parent which help section to
 * show.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using MudBlazor.Services;
using Newtonsoft.Json.Linq;
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Managers.Interfaces;
using Microsoft.Maui.ApplicationModel;

namespace PriveRex.Shared.Layout
{
    public partial class HelpContent : ComponentBase
    {
        /// <summary>
        /// Inline SVG path markup in the string form MudBlazor icons take.
        /// </summary>
        private const string SecurityIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z\"/>";

        [Parameter]
        public EventCallback<bool> ShowChanged { get; set; }

        [Parameter]
        public bool Show { get; set; } = false;

        /// <summary>
        /// Never assigned here; a new section reaches the parent only through HelpSectionChanged.
        /// </summary>
        [Parameter]
        public string HelpSection { get; set; } = "";

        [Parameter]
        public EventCallback<string> HelpSectionChanged { get; set; }

        private bool _updatesAvailable = false;

        private bool _loaded = false;

        [Inject]
        private IOperatingSystem OperatingSystem { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        private AppService AppService { get; set; } = null!;

        [Inject]
        private EventService EventService { get; set; } = null!;

        [Inject]
        private AppSettingsManager AppSettingsManager { get; set; } = null!;

        private async Task HandleOpenChanged(bool show)
        {
            await ShowChanged.InvokeAsync();
        }

        protected override async Task OnInitializedAsync()
        {
            var path = new Uri(NavigationManager.Uri).LocalPath.Trim('/').ToLower();
            switch (path.ToLower())
            {
                case "create":
                    await ShowHelpSection("Create");
                    break;
                case "bulkoperations":
                    await ShowHelpSection("BulkOperations");
                    break;
                case "query":
                    await ShowHelpSection("Query");
                    break;
            }
        }

        /// <summary>
        /// If the parent bound no handler, the default EventCallback completes without doing
        /// anything.
        /// </summary>
        private async Task ShowHelpSection(string section)
        {
            await HelpSectionChanged.InvokeAsync(section);
        }
    }
}
