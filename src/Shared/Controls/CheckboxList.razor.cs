/*
 * Renders a labelled group of checkboxes from a list of strings and keeps a caller-owned
 * collection of the chosen strings in step with them. OnInitialized builds one private item per
 * string and marks it checked when the string is already in SelectedItems. Every checkbox change
 * passes through CheckChanged. It edits SelectedItems in place, enforces the exclusive-choice
 * list, optionally resets the cascaded form's validation, and then raises both change callbacks.
 * Validation reports an error only when a choice is required and nothing is chosen.
 */
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PriveRex.Shared.Controls;

public class CheckboxList : ComponentBase
{
    [Parameter] public string Label { get; set; } = null;
    [Parameter] public bool Outline { get; set; } = true;

    [Parameter] public bool Required { get; set; } = false;
    [Parameter] public string RequiredErrorMessage { get; set; } = "You must select at least one item.";
    [Parameter] public EventCallback<ObservableCollection<string>> SelectedItemsChanged { get; set; }
    [CascadingParameter] public MudForm ParentForm { get; set; } = null;

    /// <summary>
    /// When true, each change clears the validation state of the cascaded MudForm, if there is one,
    /// so a required-field error already on display is cleared once a box changes.
    /// </summary>
    [Parameter] public bool ResetFormValidatonOnValueChange { get; set; } = false;

    [Parameter] public List<string> Items { get; set; } = [];
    /// <summary>
    /// CheckChanged edits this collection in place, so the parent's own instance has already
    /// changed when SelectedItemsChanged fires with that same instance.
    /// </summary>
    [Parameter] public ObservableCollection<string> SelectedItems { get; set; } = [];
    /// <summary>
    /// These strings may only be chosen alone: ticking one of them clears every other box, and
    /// ticking any other box clears all of them.
    /// </summary>
    [Parameter] public List<string> ExclusiveSelectionItems { get; set; } = [];
    [Parameter] public EventCallback CollectionChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Label != null)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.h4);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, Label)));
            builder.CloseComponent();
        }

        builder.OpenComponent<ValidationField>(4);
        // The validation slot is handed the Validate method below, so the error shown comes from it.
        builder.AddComponentParameter(5, "Validation", (Func<string, string>)(_ => Validate()));
        builder.CloseComponent();

        foreach (var item in _checkBoxItems)
        {
            builder.OpenComponent<MudCheckBox<bool>>(6);
            builder.AddComponentParameter(7, "Label", item.Label);
            builder.AddComponentParameter(8, "Color", Color.Primary);
            builder.AddComponentParameter(9, "Dense", true);
            builder.AddComponentParameter(10, "Value", item.Checked);
            // A checkbox change flips the item's flag, then CheckChanged updates SelectedItems,
            // applies the exclusive-choice rules and raises the change callbacks.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<bool>(this, async newValue =>
            {
                item.Checked = newValue;
                await CheckChanged(newValue, item.Label);
            }));
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
    {
        // Items are built only while the list is empty, and only in this method, so later changes
        // to Items or SelectedItems from the parent do not rebuild or re-check the boxes.
        if (!_checkBoxItems?.Any() ?? false)
        {
            foreach (var item in Items)
            {
                var cbi = new CheckBoxItem() { Checked = SelectedItems.Contains(item), Label = item };
                cbi.Checked = GetCheckedValue(item);
                _checkBoxItems.Add(cbi);
            }
        }
    }

    /// <summary>
    /// Holds per-checkbox view state, a label and its ticked flag; CheckChanged keeps these flags
    /// and SelectedItems in agreement.
    /// </summary>
    private List<CheckBoxItem> _checkBoxItems = [];

    private class CheckBoxItem
    {
        public string Label { get; set; } = null;

        private bool _checked { get; set; } = false;
        public bool Checked
        {

            get => _checked;
            set
            {
                if (_checked != value)
                    _checked = value;
            }
        }
    }

    /// <summary>
    /// Order matters here. SelectedItems is updated first, then the exclusive rules adjust the
    /// checkboxes and SelectedItems, then validation is reset, and only then are the listeners told.
    /// </summary>
    protected async Task CheckChanged(bool isChecked, string value)
    {

        if (isChecked)
        {
            SelectedItems.Add(value);
        }
        else
        {
            SelectedItems.Remove(value);
        }

        // For example, take Items A, B and None with None exclusive, and A and B chosen. Ticking
        // None gives A, B, None, and the loop then clears A and B, leaving only None. Ticking A
        // afterwards adds A and clears None, leaving only A. Unticking a box never triggers these
        // rules.
        if (isChecked && ExclusiveSelectionItems?.Count > 0)
        {
            if (ExclusiveSelectionItems.Any(x => x == value))
            {
                foreach (var item in _checkBoxItems)
                {
                    if (item.Label != value)
                    {
                        item.Checked = false;
                        SelectedItems.Remove(item.Label);
                    }
                }
            }
            else
            {
                foreach (var item in _checkBoxItems)
                {
                    if (ExclusiveSelectionItems.Any(x => x == item.Label))
                    {
                        item.Checked = false;
                        SelectedItems.Remove(item.Label);
                    }
                }
            }
        }

        if (ResetFormValidatonOnValueChange)
        {
            ParentForm?.ResetValidation();
        }

        await SelectedItemsChanged.InvokeAsync(SelectedItems);
        await CollectionChanged.InvokeAsync();
    }

    protected string Validate()
    {
        // A null result means valid; when Required is off, any selection passes, including an
        // empty one.
        if (Required && !SelectedItems.Any())
        {
            return RequiredErrorMessage;
        }

        return null;
    }

    protected bool GetCheckedValue(string value)
    {
       return SelectedItems.Contains(value);
    }
}
