/*
 * Renders one line of text naming a Cosmos account, database and container, and shows each part
 * only when it is not blank. The account name is bold and, when ShowIcon is on, follows an icon
 * coloured from the matching saved connection in the user settings.
 */
using PriveRex.Managers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PriveRex.Shared.Controls;

public class CosmosResourceHeader : ComponentBase
{
    [Inject] private AppSettingsManager AppSettingsManager { get; set; } = null;

    [Parameter] public string AccountName { get; set; }
    [Parameter] public string DatabaseName { get; set; }
    [Parameter] public string ContainerName { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public Typo Typo { get; set; } = Typo.body2;
    [Parameter] public bool ShowIcon { get; set; } = true;

    /// <summary>
    /// Finds the saved connection whose Name equals AccountName ignoring case, so an account
    /// "Sales" finds a connection named "SALES"; the result is null when no connection matches.
    /// </summary>
    private string ConnectionColorHex =>
        AppSettingsManager.UserSettings.Connections
            .FirstOrDefault(x => string.Equals(x.Name, AccountName, StringComparison.OrdinalIgnoreCase))
            ?.ConnectionColorHex;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo);
        builder.AddComponentParameter(2, "Class", Class);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "span");
            // The flex gap spaces the icon, account, database, separator and container 10px apart.
            content.AddAttribute(5, "style", "display: inline-flex; align-items: center; gap: 10px;");

            if (!string.IsNullOrWhiteSpace(AccountName))
            {
                // The icon appears only together with a non-blank account name.
                if (ShowIcon)
                {
                    content.OpenElement(6, "span");
                    content.AddAttribute(7, "style", "display: inline-flex; align-items: center;");
                    content.OpenComponent<ConnectionColorIcon>(8);
                    content.AddComponentParameter(9, "ColorHex", ConnectionColorHex);
                    content.CloseComponent();
                    content.CloseElement();
                }

                content.OpenElement(10, "span");
                content.AddAttribute(11, "style", "font-size: 1.05em;");
                content.OpenElement(12, "b");
                content.AddContent(13, AccountName);
                content.CloseElement();
                content.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(DatabaseName))
            {
                content.OpenElement(14, "span");
                content.AddContent(15, DatabaseName);
                content.CloseElement();
            }

            // The bar separator belongs to the container part, so a database with no container
            // shows no bar, while a container with no database still shows a leading bar.
            if (!string.IsNullOrWhiteSpace(ContainerName))
            {
                content.AddMarkupContent(16, "<span>|</span>\r\n\t\t\t");
                content.OpenElement(17, "span");
                content.AddContent(18, ContainerName);
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
