/*
 * Renders a status panel for a bulk operation from a BulkDataService passed in as a parameter.
 * BuildRenderTree compares ExecutionStatus against each known status in turn and picks one
 * MudAlert with a matching severity, icon and message. It then lays out a MudGrid of label/value
 * pairs for counts, timing, rates and sizes, all read from the service. Last, when FailedItems is
 * not empty, it adds a heading and a MudTable with each failed item's Id and error message. Every
 * value is read while rendering, so the panel shows whatever the service holds each time Blazor
 * renders it.
 */
#pragma warning disable 1591

namespace PriveRex.Shared.BulkOperations
{
	using global::Microsoft.AspNetCore.Components;
	using PriveRex.Managers;
	using PriveRex.Utilities;

	/// <summary>
	/// A view component with no fields beyond the BulkDataService parameter; it keeps no state of
	/// its own between renders.
	/// </summary>
	public class BulkStatus : global::Microsoft.AspNetCore.Components.ComponentBase
	{
		#pragma warning disable 1998

		/// <summary>
		/// Rebuilds the whole tree on every render. Each integer passed to the builder is a fixed
		/// sequence number tied to one position in the markup. The renderer uses these numbers to
		/// match frames between renders, so each must stay unique and keep its place; new frames
		/// need new numbers rather than reused ones.
		/// </summary>
		protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
		{
			// With no service supplied nothing is rendered at all: no alert, no grid and no table.
			// Every member access below relies on this check having passed.
			if (this.BulkDataService != null)
			{
				// The status checks form one else-if chain, so at most one alert appears. A status
				// that matches none of the tested values gets no alert, but the grid below still
				// renders.
				if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.NotStarted)
				{
					// Each alert has the same shape: open MudAlert, set Severity, Elevation 0, an
					// icon given as SVG path markup, the Filled variant and full width, then a
					// ChildContent fragment with the text. This OpenComponent must be paired with
					// the CloseComponent at the end of the branch, or later frames would nest
					// inside the alert.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(0);
					// Info severity is used here and for Validating, ValidateSuccess,
					// ValidateFailed and Executing. Warning is used for Cancelling, Cancelled and
					// SuccessWithErrors, Error only for Failed, and Success only for Success.
					__builder.AddComponentParameter(1, "Severity", (object)(global::MudBlazor.Severity.Info));
					__builder.AddComponentParameter(2, "Elevation", (object)(0));
					// The five Info-severity alerts all pass this same icon markup string.
					__builder.AddComponentParameter(3, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s" +
						"4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"));
					__builder.AddComponentParameter(4, "Variant", (object)(global::MudBlazor.Variant.Filled));
					// Only the NotStarted, ValidateSuccess and ValidateFailed alerts pass a Color
					// parameter; the other alerts set no Color.
					__builder.AddComponentParameter(5, "Color", (object)("Color.Info"));
					__builder.AddComponentParameter(6, "Style", (object)("width: 100%"));
					// ChildContent is a nested RenderFragment. Each nesting level gets its own
					// builder variable, but the sequence numbers continue through one shared
					// numbering for this method.
					__builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(8);
						__builder2.AddComponentParameter(9, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(11, "Your bulk operation has not started.");
						}
						));
						__builder2.CloseComponent();
					}
					));
					// Closing here ends the alert, so the grid below is opened as its sibling, not
					// inside it.
					__builder.CloseComponent();
				}
				// Validating
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.Validating)
				{
					// Validating wraps its text in a row MudStack with spacing 3, unlike the plain
					// MudText used by NotStarted; Executing uses the same stacked layout.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(12);
					__builder.AddComponentParameter(13, "Severity", (object)(global::MudBlazor.Severity.Info));
					__builder.AddComponentParameter(14, "Elevation", (object)(0));
					__builder.AddComponentParameter(15, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s" +
						"4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"));
					__builder.AddComponentParameter(16, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(17, "Style", (object)("width: 100%"));
					__builder.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudStack>(19);
						__builder2.AddComponentParameter(20, "Row", (object)(true));
						__builder2.AddComponentParameter(21, "Spacing", (object)(3));
						__builder2.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.OpenComponent<global::MudBlazor.MudText>(23);
							__builder3.AddComponentParameter(24, "Typo", (object)(global::MudBlazor.Typo.body1));
							__builder3.AddAttribute(25, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
								__builder4.AddContent(26, "Validating bulk operation...");
							}
							));
							__builder3.CloseComponent();
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// ValidateSuccess
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.ValidateSuccess)
				{
					// ValidateSuccess is an Info alert with a ready-to-start message and no
					// service-supplied text.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(27);
					__builder.AddComponentParameter(28, "Severity", (object)(global::MudBlazor.Severity.Info));
					__builder.AddComponentParameter(29, "Elevation", (object)(0));
					__builder.AddComponentParameter(30, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s" +
						"4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"));
					__builder.AddComponentParameter(31, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(32, "Color", (object)("Color.Info"));
					__builder.AddComponentParameter(33, "Style", (object)("width: 100%"));
					__builder.AddAttribute(34, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(35);
						__builder2.AddComponentParameter(36, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(38, "Your bulk operation has been validated and is ready to start.");
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// ValidateFailed
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.ValidateFailed)
				{
					// Only the message text tells this alert apart from the ValidateSuccess one;
					// severity, icon, colour and layout are the same.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(39);
					__builder.AddComponentParameter(40, "Severity", (object)(global::MudBlazor.Severity.Info));
					__builder.AddComponentParameter(41, "Elevation", (object)(0));
					__builder.AddComponentParameter(42, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s" +
						"4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"));
					__builder.AddComponentParameter(43, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(44, "Color", (object)("Color.Info"));
					__builder.AddComponentParameter(45, "Style", (object)("width: 100%"));
					__builder.AddAttribute(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(47);
						__builder2.AddComponentParameter(48, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(50, "Your bulk operation has one or more validation errors and cannot proceed.");
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// Executing
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.Executing)
				{
					// Executing uses the same layout as Validating: a row MudStack holding one
					// MudText.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(51);
					__builder.AddComponentParameter(52, "Severity", (object)(global::MudBlazor.Severity.Info));
					__builder.AddComponentParameter(53, "Elevation", (object)(0));
					__builder.AddComponentParameter(54, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s" +
						"4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"));
					__builder.AddComponentParameter(55, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(56, "Style", (object)("width: 100%"));
					__builder.AddAttribute(57, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudStack>(58);
						__builder2.AddComponentParameter(59, "Row", (object)(true));
						__builder2.AddComponentParameter(60, "Spacing", (object)(3));
						__builder2.AddAttribute(61, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.OpenComponent<global::MudBlazor.MudText>(62);
							__builder3.AddComponentParameter(63, "Typo", (object)(global::MudBlazor.Typo.body1));
							__builder3.AddAttribute(64, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
								__builder4.AddContent(65, "Executing bulk operation...");
							}
							));
							__builder3.CloseComponent();
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// Cancelling
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.Cancelling)
				{
					// From here, Cancelling, Cancelled and SuccessWithErrors switch to Warning
					// severity and share a second icon markup string.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(66);
					__builder.AddComponentParameter(67, "Severity", (object)(global::MudBlazor.Severity.Warning));
					__builder.AddComponentParameter(68, "Elevation", (object)(0));
					__builder.AddComponentParameter(69, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v" +
						"-2h2v2zm0-4h-2v-4h2v4z\"/>"));
					__builder.AddComponentParameter(70, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(71, "Style", (object)("width: 100%"));
					__builder.AddAttribute(72, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(73);
						__builder2.AddComponentParameter(74, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(75, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(76, "Your bulk operation cancellation is in progress...");
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// Cancelled
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.Cancelled)
				{
					// Cancelled shows a fixed Warning message; it does not show the service's
					// Message.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(77);
					__builder.AddComponentParameter(78, "Severity", (object)(global::MudBlazor.Severity.Warning));
					__builder.AddComponentParameter(79, "Elevation", (object)(0));
					__builder.AddComponentParameter(80, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v" +
						"-2h2v2zm0-4h-2v-4h2v4z\"/>"));
					__builder.AddComponentParameter(81, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(82, "Style", (object)("width: 100%"));
					__builder.AddAttribute(83, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(84);
						__builder2.AddComponentParameter(85, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(86, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(87, "Your bulk operation was cancelled.");
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// Success with Errors
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.SuccessWithErrors)
				{
					// SuccessWithErrors adds a second MudText with BulkDataService.Message under
					// the fixed text. Only this branch and Failed show the service's own message.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(88);
					__builder.AddComponentParameter(89, "Severity", (object)(global::MudBlazor.Severity.Warning));
					__builder.AddComponentParameter(90, "Elevation", (object)(0));
					__builder.AddComponentParameter(91, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v" +
						"-2h2v2zm0-4h-2v-4h2v4z\"/>"));
					__builder.AddComponentParameter(92, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(93, "Style", (object)("width: 100%"));
					__builder.AddAttribute(94, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(95);
						__builder2.AddComponentParameter(96, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(97, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(98, "Your bulk operation completed, but one or more records failed.");
						}
						));
						__builder2.CloseComponent();
						// Whitespace text between the two MudText components, kept from the markup
						// layout.
						__builder2.AddMarkupContent(99, "\r\n\t\t\t");
						__builder2.OpenComponent<global::MudBlazor.MudText>(100);
						__builder2.AddComponentParameter(101, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							// Message is added as text content, so any markup it contains is shown
							// literally and is not interpreted as HTML.
							__builder3.AddContent(103, BulkDataService.Message);
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// Failed 
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.Failed)
				{
					// Failed is the only alert with Error severity, and its icon markup differs
					// from the string shared by the Info alerts.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(104);
					__builder.AddComponentParameter(105, "Severity", (object)(global::MudBlazor.Severity.Error));
					__builder.AddComponentParameter(106, "Elevation", (object)(0));
					__builder.AddComponentParameter(107, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s" +
						"4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>"));
					__builder.AddComponentParameter(108, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(109, "Style", (object)("width: 100%"));
					__builder.AddAttribute(110, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(111);
						__builder2.AddComponentParameter(112, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(113, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(114, "Your bulk operation failed.");
						}
						));
						__builder2.CloseComponent();
						// Same pattern as SuccessWithErrors: the fixed text, whitespace, then a
						// second MudText holding the service's Message.
						__builder2.AddMarkupContent(115, "\r\n\t\t\t");
						__builder2.OpenComponent<global::MudBlazor.MudText>(116);
						__builder2.AddComponentParameter(117, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(118, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(119, BulkDataService.Message);
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}
				// Success
				else if (BulkDataService.ExecutionStatus == PriveRex.Managers.BulkExecutionStatus.Success)
				{
					// Success is the only alert with Success severity, and it has an icon markup
					// string of its own.
					__builder.OpenComponent<global::MudBlazor.MudAlert>(120);
					__builder.AddComponentParameter(121, "Severity", (object)(global::MudBlazor.Severity.Success));
					__builder.AddComponentParameter(122, "Elevation", (object)(0));
					__builder.AddComponentParameter(123, "Icon", (object)("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1" +
						".41L9 19 21 7l-1.41-1.41z\"/>"));
					__builder.AddComponentParameter(124, "Variant", (object)(global::MudBlazor.Variant.Filled));
					__builder.AddComponentParameter(125, "Style", (object)("width: 100%"));
					__builder.AddAttribute(126, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.OpenComponent<global::MudBlazor.MudText>(127);
						__builder2.AddComponentParameter(128, "Typo", (object)(global::MudBlazor.Typo.body1));
						__builder2.AddAttribute(129, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(130, "Your bulk operation completed successfully.");
						}
						));
						__builder2.CloseComponent();
					}
					));
					__builder.CloseComponent();
				}

				// The metrics grid renders for every status once a service is present, including
				// NotStarted, so each value cell below has to handle zero or null figures. Items
				// come in label/value pairs, each with xs 12 and sm 3. On sm and wider, a
				// twelve-column row holds four items, which is two pairs; on extra-small screens
				// each item takes a full row.
				__builder.OpenComponent<global::MudBlazor.MudGrid>(131);
				__builder.AddComponentParameter(132, "Class", (object)("mt-3"));
				__builder.AddAttribute(133, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
					__builder2.OpenComponent<global::MudBlazor.MudItem>(134);
					__builder2.AddComponentParameter(135, "xs", (object)(12));
					__builder2.AddComponentParameter(136, "sm", (object)(3));
					__builder2.AddComponentParameter(137, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(138, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// Labels are static markup; the surrounding whitespace comes from the
						// markup layout.
						__builder3.AddMarkupContent(139, "\r\n\t\t\tEstimated Records to Process\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(140, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(141);
					__builder2.AddComponentParameter(142, "xs", (object)(12));
					__builder2.AddComponentParameter(143, "sm", (object)(3));
					__builder2.AddComponentParameter(144, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(145, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// A positive total is shown as the raw number with no grouping, so 1000
						// reads 1000, unlike the formatted cells further down. Zero or a negative
						// total shows a literal 0 span instead.
						if (BulkDataService.TotalItemsToProcess > 0)
						{
							__builder3.AddContent(146, BulkDataService.TotalItemsToProcess);
						}
						else
						{
							__builder3.AddMarkupContent(147, "<span>0</span>");
						}
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(148, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(149);
					__builder2.AddComponentParameter(150, "xs", (object)(12));
					__builder2.AddComponentParameter(151, "sm", (object)(3));
					__builder2.AddComponentParameter(152, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(153, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(154, "\r\n\t\t\tEstimated Time Remaining\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(155, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(156);
					__builder2.AddComponentParameter(157, "xs", (object)(12));
					__builder2.AddComponentParameter(158, "sm", (object)(3));
					__builder2.AddComponentParameter(159, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(160, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// The time estimate is shown only when the total is positive, so
						// LongTimeString is not called from this cell when there is nothing to
						// process. Otherwise a -- placeholder appears.
						if (BulkDataService.TotalItemsToProcess > 0)
						{
							__builder3.AddContent(161, TimeSpanExtensions.LongTimeString(BulkDataService.EstimatedTimeToCompletion));
						}
						else
						{
							__builder3.AddMarkupContent(162, "<span>--</span>");
						}
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(163, "\r\n\r\n\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(164);
					__builder2.AddComponentParameter(165, "xs", (object)(12));
					__builder2.AddComponentParameter(166, "sm", (object)(3));
					__builder2.AddComponentParameter(167, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(168, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(169, "\r\n\t\t\tRecords Completed\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(170, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(171);
					__builder2.AddComponentParameter(172, "xs", (object)(12));
					__builder2.AddComponentParameter(173, "sm", (object)(3));
					__builder2.AddComponentParameter(174, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(175, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// The completed count is always shown, followed by two non-breaking
						// spaces. The skipped count is added only when it is positive; for
						// example, 250 completed and 5 skipped reads 250, the spaces, then
						// (Skipped: 5).
						__builder3.AddContent(176, BulkDataService.TotalItemsCompletedSuccessfully);
						__builder3.AddMarkupContent(177, "<span>&nbsp;&nbsp;</span>");
						if (BulkDataService.TotalItemsSkipped > 0)
						{
							// Builds a span with three separate text nodes instead of one joined
							// string, and each node has its own sequence number.
							__builder3.OpenElement(178, "span");
							__builder3.AddContent(179, "(Skipped: ");
							__builder3.AddContent(180, BulkDataService.TotalItemsSkipped);
							__builder3.AddContent(181, ")");
							__builder3.CloseElement();
						}
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(182, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(183);
					__builder2.AddComponentParameter(184, "xs", (object)(12));
					__builder2.AddComponentParameter(185, "sm", (object)(3));
					__builder2.AddComponentParameter(186, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(187, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(188, "\r\n\t\t\tDuration\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(189, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(190);
					__builder2.AddComponentParameter(191, "xs", (object)(12));
					__builder2.AddComponentParameter(192, "sm", (object)(3));
					__builder2.AddComponentParameter(193, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(194, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// If LongTimeString returns null, the cell falls back to --.
						__builder3.AddContent(195, TimeSpanExtensions.LongTimeString(BulkDataService.ExecutionDuration) ?? "--");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(196, "\r\n\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(197);
					__builder2.AddComponentParameter(198, "xs", (object)(12));
					__builder2.AddComponentParameter(199, "sm", (object)(3));
					__builder2.AddComponentParameter(200, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(201, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(202, "\r\n\t\t\tPercent Complete\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(203, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(204);
					__builder2.AddComponentParameter(205, "xs", (object)(12));
					__builder2.AddComponentParameter(206, "sm", (object)(3));
					__builder2.AddComponentParameter(207, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(208, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// The percentage needs a positive total and at least one completion. The
						// first condition keeps the division from running with a zero denominator.
						// For example, 250 of 1000 gives 0.25, and the P format shows it with the
						// current culture's number style, such as 25.00% under en-US. With zero
						// completions the cell shows a plain 0 span instead of a formatted 0%.
						if (BulkDataService.TotalItemsToProcess > 0 && BulkDataService.TotalItemsCompletedSuccessfully > 0)
						{
							// Both operands are cast to double so the ratio keeps its fraction;
							// integer division of 250 by 1000 would give 0.
							__builder3.AddContent(209, ((double)BulkDataService.TotalItemsCompletedSuccessfully / (double)BulkDataService.TotalItemsToProcess).ToString("P"));
						}
						else
						{
							__builder3.AddMarkupContent(210, "<span>0</span>");
						}
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(211, "\r\n\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(212);
					__builder2.AddComponentParameter(213, "xs", (object)(12));
					__builder2.AddComponentParameter(214, "sm", (object)(3));
					__builder2.AddComponentParameter(215, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(216, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(217, "\r\n\t\t\tRU\'s Consumed\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(218, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(219);
					__builder2.AddComponentParameter(220, "xs", (object)(12));
					__builder2.AddComponentParameter(221, "sm", (object)(3));
					__builder2.AddComponentParameter(222, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(223, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// TotalRusConsumed is nullable; when it is null, the ?. yields null and
						// the cell stays empty. Otherwise #,##0.0 groups thousands and keeps one
						// decimal, so 12345.67 shows as 12,345.7 under en-US.
						__builder3.AddContent(224, BulkDataService.TotalRusConsumed?.ToString("#,##0.0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(225, "\r\n\r\n\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(226);
					__builder2.AddComponentParameter(227, "xs", (object)(12));
					__builder2.AddComponentParameter(228, "sm", (object)(3));
					__builder2.AddComponentParameter(229, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(230, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(231, "\r\n\t\t\tOverall Processed / Second\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(232, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(233);
					__builder2.AddComponentParameter(234, "xs", (object)(12));
					__builder2.AddComponentParameter(235, "sm", (object)(3));
					__builder2.AddComponentParameter(236, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(237, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// Uses the same nullable handling and format as the consumed cell. The
						// overall rates here are paired with the recent rates two rows down.
						__builder3.AddContent(238, BulkDataService.OverallExecutionItemsPerSecond?.ToString("#,##0.0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(239, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(240);
					__builder2.AddComponentParameter(241, "xs", (object)(12));
					__builder2.AddComponentParameter(242, "sm", (object)(3));
					__builder2.AddComponentParameter(243, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(244, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(245, "\r\n\t\t\tOverall Rus / Second\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(246, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(247);
					__builder2.AddComponentParameter(248, "xs", (object)(12));
					__builder2.AddComponentParameter(249, "sm", (object)(3));
					__builder2.AddComponentParameter(250, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(251, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddContent(252, BulkDataService.OverallRusPerSecond?.ToString("#,##0.0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(253, "\r\n\r\n\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(254);
					__builder2.AddComponentParameter(255, "xs", (object)(12));
					__builder2.AddComponentParameter(256, "sm", (object)(3));
					__builder2.AddComponentParameter(257, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(258, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(259, "\r\n\t\t\tRecent Processed / Second\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(260, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(261);
					__builder2.AddComponentParameter(262, "xs", (object)(12));
					__builder2.AddComponentParameter(263, "sm", (object)(3));
					__builder2.AddComponentParameter(264, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(265, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// Recent rates are separate properties from the overall ones and use the
						// same one-decimal format and null handling.
						__builder3.AddContent(266, BulkDataService.RecentExecutionItemsPerSecond?.ToString("#,##0.0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(267, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(268);
					__builder2.AddComponentParameter(269, "xs", (object)(12));
					__builder2.AddComponentParameter(270, "sm", (object)(3));
					__builder2.AddComponentParameter(271, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(272, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(273, "\r\n\t\t\tRecent Rus / Second\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(274, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(275);
					__builder2.AddComponentParameter(276, "xs", (object)(12));
					__builder2.AddComponentParameter(277, "sm", (object)(3));
					__builder2.AddComponentParameter(278, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(279, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddContent(280, BulkDataService.RecentRusPerSecond?.ToString("#,##0.0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(281, "\r\n\r\n\r\n\t\t\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(282);
					__builder2.AddComponentParameter(283, "xs", (object)(12));
					__builder2.AddComponentParameter(284, "sm", (object)(3));
					__builder2.AddComponentParameter(285, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(286, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(287, "\r\n\t\t\tBatch Size\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(288, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(289);
					__builder2.AddComponentParameter(290, "xs", (object)(12));
					__builder2.AddComponentParameter(291, "sm", (object)(3));
					__builder2.AddComponentParameter(292, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(293, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// BatchSize is read without a null guard and shown as a whole number with
						// grouping, so 1500 shows as 1,500.
						__builder3.AddContent(294, BulkDataService.BatchSize.ToString("#,##0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(295, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(296);
					__builder2.AddComponentParameter(297, "xs", (object)(12));
					__builder2.AddComponentParameter(298, "sm", (object)(3));
					__builder2.AddComponentParameter(299, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(300, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(301, "\r\n\t\t\tContainer Max Rus / Second\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(302, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(303);
					__builder2.AddComponentParameter(304, "xs", (object)(12));
					__builder2.AddComponentParameter(305, "sm", (object)(3));
					__builder2.AddComponentParameter(306, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(307, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// A null value leaves the cell empty; otherwise the value is shown as a
						// whole number with grouping, so 4000 shows as 4,000.
						__builder3.AddContent(308, BulkDataService.ContainerMaxRusPerSecond?.ToString("#,##0"));
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(309, "\r\n\r\n\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(310);
					__builder2.AddComponentParameter(311, "xs", (object)(12));
					__builder2.AddComponentParameter(312, "sm", (object)(3));
					__builder2.AddComponentParameter(313, "Class", (object)("form-box-label"));
					__builder2.AddAttribute(314, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						__builder3.AddMarkupContent(315, "\r\n\t\t\tFailed Attempts\r\n\t\t");
					}
					));
					__builder2.CloseComponent();
					__builder2.AddMarkupContent(316, "\r\n\t\t");
					__builder2.OpenComponent<global::MudBlazor.MudItem>(317);
					__builder2.AddComponentParameter(318, "xs", (object)(12));
					__builder2.AddComponentParameter(319, "sm", (object)(3));
					__builder2.AddComponentParameter(320, "Class", (object)("form-box-value"));
					__builder2.AddAttribute(321, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
						// Failed Attempts is the Count of FailedItems, the same collection handed
						// to the table below, so it equals the number of items the table receives.
						// FailedItems is read here and below without a null check, so the service
						// must expose a non-null collection.
						__builder3.AddContent(322, BulkDataService.FailedItems.Count.ToString("#,##0"));
					}
					));
					__builder2.CloseComponent();
				}
				));
				// Closes the grid; the failed-items section that follows is a sibling of the grid,
				// not part of it.
				__builder.CloseComponent();

				// The heading and table appear only when there is at least one failed item; with
				// an empty collection neither is rendered.
				if (BulkDataService.FailedItems.Count > 0)
				{
					__builder.OpenComponent<global::MudBlazor.MudText>(323);
					__builder.AddComponentParameter(324, "Typo", (object)(global::MudBlazor.Typo.h2));
					__builder.AddAttribute(325, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
						__builder2.AddContent(326, "Failed Items");
					}
					));
					__builder.CloseComponent();
					__builder.AddMarkupContent(327, "\r\n\t");
					// The table is opened through a generic helper so the item type is inferred
					// from FailedItems. Sequence numbers are passed in for each frame: 328 for the
					// table, 329 for Items, 330 for the class, 331 for HeaderContent and 339 for
					// RowTemplate.
					__Blazor.PriveRex.Shared.BulkOperations.BulkStatus.TypeInference.CreateMudTable_0(__builder, 328, 329, BulkDataService.FailedItems, 330, "mt-3", 331, new Microsoft.AspNetCore.Components.RenderFragment((__builder2) => {
						// HeaderContent holds two header cells; their order must match the two
						// cells in the row template so the columns line up.
						__builder2.OpenComponent<global::MudBlazor.MudTh>(332);
						__builder2.AddAttribute(333, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(334, "Id");
						}
						));
						__builder2.CloseComponent();
						__builder2.AddMarkupContent(335, "\r\n\t\t\t");
						__builder2.OpenComponent<global::MudBlazor.MudTh>(336);
						__builder2.AddAttribute(337, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(338, "Error Message");
						}
						));
						__builder2.CloseComponent();
					}
					), 339, new Microsoft.AspNetCore.Components.RenderFragment<PriveRex.Managers.FailedItem>((context) => (__builder2) => {
						// RowTemplate runs once for each failed item, with the item as context.
						// DataLabel names each cell for MudTable's narrow-screen layout, which
						// shows the label next to the value.
						__builder2.OpenComponent<global::MudBlazor.MudTd>(340);
						__builder2.AddComponentParameter(341, "DataLabel", (object)("Id"));
						__builder2.AddAttribute(342, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							// Id and ErrorMessage are added as text content, so they are shown
							// literally and not interpreted as markup.
							__builder3.AddContent(343, context.Id);
						}
						));
						__builder2.CloseComponent();
						__builder2.AddMarkupContent(344, "\r\n\t\t\t");
						__builder2.OpenComponent<global::MudBlazor.MudTd>(345);
						__builder2.AddComponentParameter(346, "DataLabel", (object)("Error Message"));
						__builder2.AddAttribute(347, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
							__builder3.AddContent(348, context.ErrorMessage);
						}
						));
						__builder2.CloseComponent();
					}
					));
				}
			}
		}
		#pragma warning restore 1998

		/// <summary>
		/// Supplied by the parent component. When it is left unset, BuildRenderTree renders
		/// nothing, and each render reads the service's current values.
		/// </summary>
		[Parameter]
		public BulkDataService BulkDataService { get; set; }
	}
}
namespace __Blazor.PriveRex.Shared.BulkOperations.BulkStatus
{
	/// <summary>
	/// Holds a generic helper so MudTable's item type can be inferred from the items argument,
	/// because the call site names no type argument.
	/// </summary>
	internal static class TypeInference
	{
		/// <summary>
		/// Opens MudTable&lt;T&gt; at seq, adds Items, class, HeaderContent and RowTemplate with
		/// the caller's sequence numbers, then closes it. T is inferred from __arg0 and must match
		/// the RenderFragment&lt;T&gt; in __arg3. The parameter calls must come right after
		/// OpenComponent and before CloseComponent, because the builder attaches attributes only to
		/// the component frame just opened.
		/// </summary>
		public static void CreateMudTable_0<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<T> __arg0, int __seq1, string __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment __arg2, int __seq3, global::Microsoft.AspNetCore.Components.RenderFragment<T> __arg3)
		{
			__builder.OpenComponent<global::MudBlazor.MudTable<T>>(seq);
			__builder.AddComponentParameter(__seq0, "Items", __arg0);
			__builder.AddComponentParameter(__seq1, "class", __arg1);
			__builder.AddComponentParameter(__seq2, "HeaderContent", __arg2);
			__builder.AddComponentParameter(__seq3, "RowTemplate", __arg3);
			__builder.CloseComponent();
		}
	}
}
#pragma warning restore 1591
