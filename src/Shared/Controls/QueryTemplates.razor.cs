/*
 * Runs a query template panel that switches between a list view and a create or edit form through
 * _viewMode. Templates are read from QueryTemplateService. Changes go to the user's query
 * templates in AppSettingsManager, are saved, and the list then reloads. Picking a template passes
 * its query to the parent through TemplateSelected and closes the panel through the IsOpen
 * binding.
 */
using PriveRex.Managers;
using PriveRex.Models;
using PriveRex.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriveRex.Shared.Controls
{
	public partial class QueryTemplates
	{
		[Parameter] public bool IsOpen { get; set; } = false;

		[Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

		[Parameter] public EventCallback<string> TemplateSelected { get; set; }

		[Inject] private AppSettingsManager AppSettingsManager { get; set; } = null!;

		[Inject] private QueryTemplateService QueryTemplateService { get; set; } = null!;

		[Inject] private AppService AppService { get; set; } = null!;

		/// <summary>
		/// Holds List, Create or Edit; SaveTemplate uses it to choose between adding and updating.
		/// </summary>
		private string _viewMode = "List";
		private List<QueryTemplateModel> _templates = null;
		private AppSettingQueryTemplate _addEditTemplate = null;

		protected override void OnInitialized()
		{
			LoadTemplates(null);
		}

		private async Task ApplyTemplate(QueryTemplateModel template)
		{
			await TemplateSelected.InvokeAsync(template.Query);
			// The closed state is also reported through IsOpenChanged so a two-way bound parent
			// sees the panel close.
			IsOpen = false;
			await IsOpenChanged.InvokeAsync(false);
		}

		private async Task CopyTemplate(QueryTemplateModel template)
		{
			await AppService.CopyTextToClipboard(template.Query, true);
		}

		/// <summary>
		/// Each call resets the view to List, so saving, cancelling and deleting all end back on
		/// the list.
		/// </summary>
		private void LoadTemplates(string value)
		{
			_viewMode = "List";
			_templates = QueryTemplateService.GetTemplates(value);
		}

		private void CreateTemplate()
		{
			_addEditTemplate = new AppSettingQueryTemplate();
			_viewMode = "Create";
		}

		private void CancelEdit()
		{
			LoadTemplates(null);
			_addEditTemplate = null;
		}

		private void SaveTemplate()
		{
			// A template with no name or query is not saved, and the form stays open.
			if (string.IsNullOrWhiteSpace(_addEditTemplate.Name) || string.IsNullOrWhiteSpace(_addEditTemplate.Query))
				return;

			if (_viewMode == "Create")
				AppSettingsManager.UserSettings.QueryTemplates.Add(_addEditTemplate);
			else
			{
				// Edits the stored entry with the same Id by loading the edited copy into it.
				var item = AppSettingsManager.UserSettings.QueryTemplates.Single(x => x.Id == _addEditTemplate.Id);
				if (item != null)
					item.Load(_addEditTemplate);
			}

			AppSettingsManager.SaveSettings();
			LoadTemplates(null);
		}

		private async Task EditTemplate(QueryTemplateModel template)
		{
			// Working on a copy keeps unsaved edits out of the settings until SaveTemplate runs,
			// so CancelEdit can just discard it.
			_addEditTemplate = template.AppSettingQueryTemplate.Copy();
			_viewMode = "Edit";
		}

		private async Task DeleteTemplate(QueryTemplateModel template)
		{
			var confirm = await AppService.ShowDeleteConfirmationDialog("Are you sure you want to delete this item?");
			if (confirm)
			{
				AppSettingsManager.UserSettings.QueryTemplates.Remove(x => x.Id == template.AppSettingQueryTemplate.Id);
				AppSettingsManager.SaveSettings();
				LoadTemplates(null);
			}
		}
	}
}
