/*
 * Sidebar component that lists pinned documents and lets the user open one in a viewer or tick two
 * for a side-by-side comparison. Opening either viewer reports IsOpen false through IsOpenChanged.
 * It subscribes to the service's Changed event on init, drops ticked ids whose documents are gone,
 * and unsubscribes in Dispose.
 */
using PriveRex.Managers;
using PriveRex.Models;

using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Components;

namespace PriveRex.Shared.Sidebars;

public partial class PinnedDocumentsList : IDisposable
{
	[Parameter]
	public bool IsOpen { get; set; }

	[Parameter]
	public EventCallback<bool> IsOpenChanged { get; set; }

	[Inject] private TelemetryClient TelemetryClient { get; set; }
	[Inject] private PinnedDocumentService PinnedDocumentService { get; set; }
	[Inject] private AppService AppService { get; set; }

	private bool _showPinnedViewer;
	private bool _showPinnedCompareViewer;
	private PinnedDocument _selectedPinnedDocument;
	/// <summary>
	/// Ids ticked for comparison. ToggleChecked keeps this to at most two, and Changed removes ids
	/// whose documents no longer exist.
	/// </summary>
	private readonly HashSet<Guid> _checkedPinnedIds = [];
	private string _compareLeftLabel;
	private string _compareLeftJson;
	private string _compareRightLabel;
	private string _compareRightJson;

	private bool CanCompare => _checkedPinnedIds.Count == 2;

	protected override void OnInitialized()
	{
		PinnedDocumentService.Changed += PinnedDocumentService_Changed;
	}

	public void Dispose() => PinnedDocumentService.Changed -= PinnedDocumentService_Changed;

	private void PinnedDocumentService_Changed()
	{
		HashSet<Guid> validIds = [.. PinnedDocumentService.Documents.Select(x => x.Id)];
		_checkedPinnedIds.RemoveWhere(x => !validIds.Contains(x));

		// InvokeAsync runs the re-render on the component's dispatcher, so this handler can be
		// raised from any thread.
		InvokeAsync(StateHasChanged);
	}

	private bool IsChecked(Guid id) => _checkedPinnedIds.Contains(id);
	/// <summary>
	/// Once two are ticked, every unticked box is disabled, but the ticked ones stay enabled so
	/// they can be cleared.
	/// </summary>
	private bool IsCheckDisabled(Guid id) => !_checkedPinnedIds.Contains(id) && _checkedPinnedIds.Count >= 2;

	private Task ToggleChecked(Guid id, bool isChecked)
	{
		if (isChecked)
		{
			// Repeats the IsCheckDisabled rule so that a third tick is ignored.
			if (_checkedPinnedIds.Count >= 2)
			{
				return Task.CompletedTask;
			}

			_checkedPinnedIds.Add(id);
		}
		else
		{
			_checkedPinnedIds.Remove(id);
		}

		StateHasChanged();
		return Task.CompletedTask;
	}

	private async Task OpenDocument(Guid id)
	{
		// If the document has been removed since the list rendered, nothing opens.
		PinnedDocument item = PinnedDocumentService.Documents.FirstOrDefault(x => x.Id == id);
		if (item == null)
		{
			return;
		}

		_selectedPinnedDocument = item;
		_showPinnedViewer = true;
		_showPinnedCompareViewer = false;
		await IsOpenChanged.InvokeAsync(false);
	}

	private void DeleteDocument(Guid id)
	{
		_checkedPinnedIds.Remove(id);
		PinnedDocumentService.Delete(id);

		if (_selectedPinnedDocument?.Id == id)
		{
			_selectedPinnedDocument = null;
		}

		// Any delete closes both viewers, even one showing another document.
		_showPinnedViewer = false;
		_showPinnedCompareViewer = false;
	}

	private Task Compare()
	{
		if (_checkedPinnedIds.Count != 2)
		{
			return Task.CompletedTask;
		}

		// Left and right follow the service's Documents order, not tick order. For example, if B
		// is ticked before A and A comes first in the list, A goes on the left. The count check
		// below catches ids the service no longer holds.
		List<PinnedDocument> selectedDocuments = [.. PinnedDocumentService.Documents.Where(x => _checkedPinnedIds.Contains(x.Id)).Take(2)];
		if (selectedDocuments.Count != 2)
		{
			return Task.CompletedTask;
		}

		_compareLeftLabel = selectedDocuments[0].DisplayLabel;
		_compareLeftJson = selectedDocuments[0].JsonContent;
		_compareRightLabel = selectedDocuments[1].DisplayLabel;
		_compareRightJson = selectedDocuments[1].JsonContent;
		TelemetryClient.TrackEvent("Pinned Documents Compared");

		_showPinnedViewer = false;
		_showPinnedCompareViewer = true;
		return IsOpenChanged.InvokeAsync(false);
	}

	private async Task Close()
	{
		await IsOpenChanged.InvokeAsync(false);
	}
}
