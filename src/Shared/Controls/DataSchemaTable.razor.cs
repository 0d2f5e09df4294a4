/*
 * Code-behind for a Razor component that takes query results from its parent and receives app
 * settings, export, app and JavaScript interop services through injection.
 */
using PriveRex.Managers;
using PriveRex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PriveRex.Shared.Controls;

public partial class DataSchemaTable
{
	/// <summary>
	/// Stays null unless the parent passes results.
	/// </summary>
	[Parameter] public QueryResultModel? QueryResults { get; set; } = null;

    [Inject]
    AppSettingsManager AppSettingsManager { get; set; } = default!;
    [Inject]
    ExportService ExportService { get; set; } = default!;
    [Inject]
    AppService AppService { get; set; } = default!;
    [Inject]
    IJSRuntime JSRuntime { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        
    }
}
