/*
 * Edits a query's name, folder, and optional default connection, database, container and schema
 * record type inside a temporary MudDrawer. Each change is written directly into the Query
 * parameter as it is made. The parent owns the drawer's open state through IsOpen and
 * IsOpenChanged. Save validates the MudForm captured during rendering and then checks
 * Query.CanSave(). Only when both pass does it invoke OnSave and ask the parent to close. Close on
 * its own leaves any edits already written into Query in place.
 */
using PriveRex.Managers;
using PriveRex.Shared.Controls;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace PriveRex.Shared.Sidebars
{
	public class QuerySettings : ComponentBase
	{
		/// <summary>
		/// Indicates whether the settings drawer is open.
		/// </summary>
		[Parameter]
		public bool IsOpen { get; set; }

		/// <summary>
		/// Notified when the drawer open state changes so two-way binding works correctly.
		/// </summary>
		[Parameter]
		public EventCallback<bool> IsOpenChanged { get; set; }

		/// <summary>
		/// The object being edited. Every field's change callback assigns straight into it, so the
		/// parent sees edits before Save is pressed.
		/// </summary>
		[Parameter]
		public required QueryExecutionContext Query { get; set; }

		/// <summary>
		/// Callback invoked after the query has been saved successfully.
		/// </summary>
		[Parameter]
		public EventCallback OnSave { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<MudDrawer>(0);
			builder.AddComponentParameter(1, "Open", IsOpen);
			builder.AddComponentParameter(2, "OpenChanged", EventCallback.Factory.Create<bool>(this, IsOpenChanged));
			builder.AddComponentParameter(3, "Anchor", Anchor.End);
			builder.AddComponentParameter(4, "Elevation", 2);
			builder.AddComponentParameter(5, "Variant", DrawerVariant.Temporary);
			builder.AddComponentParameter(6, "Width", AppService.FlyoutWidthPx);
			builder.AddComponentParameter(7, "Class", "pa-5");
			builder.AddAttribute(8, "ChildContent", (RenderFragment)(drawer =>
			{
				drawer.OpenComponent<MudDrawerHeader>(9);
				drawer.AddAttribute(10, "ChildContent", (RenderFragment)(header =>
				{
					header.OpenComponent<MudText>(11);
					header.AddComponentParameter(12, "Typo", Typo.h2);
					header.AddAttribute(13, "ChildContent", (RenderFragment)(title => title.AddContent(14, "Query Settings")));
					header.CloseComponent();
				}));
				drawer.CloseComponent();

				// The form is given Query as its model and validates the fields inside it. Save
				// reads the result through _form.
				drawer.OpenComponent<MudForm>(16);
				drawer.AddComponentParameter(17, "Model", Query);
				drawer.AddComponentParameter(18, "Style", "height: 100%");
				drawer.AddAttribute(19, "ChildContent", (RenderFragment)(form =>
				{
					form.OpenElement(20, "div");
					form.AddAttribute(21, "class", "d-flex flex-column flex-grow-1");

					form.OpenElement(22, "div");
					form.AddAttribute(23, "class", "flex-grow-1");

					form.OpenElement(24, "div");
					form.AddAttribute(25, "class", "d-flex flex-column pl-1 pr-3");

					form.OpenElement(26, "div");
					form.AddAttribute(27, "class", "mb-3");
					// The name is marked required, so an empty name fails validation in Save.
					// Immediate pushes each keystroke into Query.DisplayName instead of waiting
					// for the field to lose focus.
					form.OpenComponent<MudTextField<string>>(28);
					form.AddComponentParameter(29, "Label", "Name");
					form.AddComponentParameter(30, "Required", true);
					form.AddComponentParameter(31, "Immediate", true);
					form.AddComponentParameter(32, "Margin", Margin.Dense);
					form.AddComponentParameter(33, "Value", Query.DisplayName);
					form.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => Query.DisplayName = value));
					form.CloseComponent();
					form.CloseElement();

					form.OpenElement(36, "div");
					form.AddAttribute(37, "class", "mb-3");
					form.OpenComponent<QueryFolderPicker>(38);
					form.AddComponentParameter(39, "FolderId", Query.FolderId);
					form.AddComponentParameter(40, "FolderIdChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => Query.FolderId = value));
					form.CloseComponent();
					form.CloseElement();

					form.OpenElement(42, "div");
					form.AddAttribute(43, "class", "mb-3");
					// Each of the picker's four values is two-way bound by pairing it with a
					// Changed callback that writes the matching Query property. Required is false,
					// so these defaults may be left empty.
					form.OpenComponent<ConnectionPicker>(44);
					form.AddComponentParameter(45, "Label", "Default Connection (Optional)");
					form.AddComponentParameter(46, "Required", false);
					form.AddComponentParameter(47, "ConnectionId", Query.DefaultConnectionId);
					form.AddComponentParameter(48, "ConnectionIdChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => Query.DefaultConnectionId = value));
					form.AddComponentParameter(49, "DatabaseName", Query.DefaultDatabaseName);
					form.AddComponentParameter(50, "DatabaseNameChanged", EventCallback.Factory.Create<string>(this, (string value) => Query.DefaultDatabaseName = value));
					form.AddComponentParameter(51, "ContainerName", Query.DefaultContainerName);
					form.AddComponentParameter(52, "ContainerNameChanged", EventCallback.Factory.Create<string>(this, (string value) => Query.DefaultContainerName = value));
					form.AddComponentParameter(53, "SchemaRecordType", Query.DefaultSchemaRecordType);
					form.AddComponentParameter(54, "SchemaRecordTypeChanged", EventCallback.Factory.Create<string>(this, (string value) => Query.DefaultSchemaRecordType = value));
					form.CloseComponent();
					form.CloseElement();

					form.CloseElement();

					form.OpenComponent<ErrorBox>(56);
					form.AddComponentParameter(57, "ErrorMessage", _errorMessage);
					form.CloseComponent();

					form.CloseElement();

					form.OpenElement(59, "div");
					form.AddAttribute(60, "class", "mt-2");
					form.OpenComponent<MudStack>(61);
					form.AddComponentParameter(62, "Row", true);
					form.AddComponentParameter(63, "Spacing", 4);
					form.AddAttribute(64, "ChildContent", (RenderFragment)(stack =>
					{
						stack.OpenComponent<MudButton>(65);
						stack.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
						stack.AddComponentParameter(67, "Variant", Variant.Filled);
						stack.AddComponentParameter(68, "Color", Color.Secondary);
						stack.AddAttribute(69, "ChildContent", (RenderFragment)(button => button.AddContent(70, "Close")));
						stack.CloseComponent();

						stack.OpenComponent<MudButton>(72);
						stack.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
						stack.AddComponentParameter(74, "Variant", Variant.Filled);
						stack.AddComponentParameter(75, "Color", Color.Primary);
						stack.AddAttribute(76, "ChildContent", (RenderFragment)(button => button.AddContent(77, "Save")));
						stack.CloseComponent();
					}));
					form.CloseComponent();
					form.CloseElement();

					form.CloseElement();
				}));
				// Captures the MudForm instance into _form on render. The capture must follow the
				// component's attributes and come before CloseComponent, and Save depends on it
				// having run.
				drawer.AddComponentReferenceCapture(78, value => _form = (MudForm)value);
				drawer.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Reports false to the parent. The drawer closes when IsOpen comes back as false.
		/// </summary>
		private async Task Close()
		{
			await IsOpenChanged.InvokeAsync(false);
		}

		private async Task Save()
		{
			// Runs validation on every field first so that IsValid reflects the current values,
			// including the required name.
			await _form.Validate();

			if (!_form.IsValid)
			{
				return;
			}

			// A second check owned by the query model itself. Failing it returns silently, leaving
			// the drawer open with no message shown.
			if (!Query.CanSave())
			{
				return;
			}

			// The parent performs the actual save. If it throws, the exception propagates and the
			// Close below is skipped, so the drawer stays open.
			await OnSave.InvokeAsync();

			await Close();
		}

		/// <summary>
		/// Assigned by the reference capture during rendering, not by injection or construction.
		/// </summary>
		private MudForm _form;

		/// <summary>
		/// Passed to the ErrorBox beneath the fields. It starts as null.
		/// </summary>
		private string? _errorMessage = null;

		private bool _isOpen = false;

		[Inject]
		private ILogger<FixQuery> Logger { get; set; } = null!;

		[Inject]
		private ApiService ApiService { get; set; } = null!;

		[Inject]
		private TelemetryClient TelemetryClient { get; set; } = null!;

		[Inject]
		private EventService EventService { get; set; } = null!;

		[Inject]
		private AppService AppService { get; set; } = null!;

		[Inject]
		private AppSettingsManager AppSettingsManager { get; set; } = null!;
	}
}
