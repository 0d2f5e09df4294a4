/*
 * Renders a dropdown for choosing one of the user's folders by id, with two-way binding through
 * FolderId and FolderIdChanged. Each value the MudSelect reports goes through SelectionChanged,
 * which stores it locally before telling the parent. The options are read from the injected
 * settings manager's user folders on every render.
 */
using PriveRex.Managers;
using PriveRex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PriveRex.Shared.Controls;

public class QueryFolderPicker : ComponentBase
{
    [Parameter]
    public Guid? FolderId { get; set; }

    [Parameter]
    public EventCallback<Guid?> FolderIdChanged { get; set; }

    private async Task SelectionChanged(Guid? value)
    {
        // Storing the value first keeps the select showing the new choice even if the parent does
        // not pass it back.
        FolderId = value;
        await FolderIdChanged.InvokeAsync(value);
    }
    [Inject]
    private AppSettingsManager AppSettingsManager { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSelect<Guid?>>(0);
        builder.AddComponentParameter(1, "Label", "Folder");
        builder.AddComponentParameter(2, "Required", true);
        builder.AddComponentParameter(3, "Value", FolderId);
        // Passing this component as receiver makes it re-render after the handler, so Value picks
        // up the updated FolderId.
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => SelectionChanged(v)));
        builder.AddComponentParameter(5, "FullWidth", false);
        builder.AddComponentParameter(6, "Strict", true);
        builder.AddComponentParameter(7, "Variant", Variant.Text);
        builder.AddComponentParameter(8, "Margin", Margin.Dense);
        builder.AddComponentParameter(9, "Immediate", true);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderFolderItems);
        builder.CloseComponent();
    }

    private void RenderFolderItems(RenderTreeBuilder builder)
    {
        // An empty folder list yields a select with no options.
        foreach (AppSettngFolder item in AppSettingsManager.UserSettings.Folders)
        {
            // No key is set, so the per-folder items are matched by position when the list
            // changes.
            builder.OpenComponent<MudSelectItem<Guid?>>(11);
            builder.AddComponentParameter(12, "Value", (Guid?)item.Id);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(14, item.Name);
            }));
            builder.CloseComponent();
        }
    }
}
