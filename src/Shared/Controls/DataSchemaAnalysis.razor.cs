/*
 * Renders a read-only summary of a DataAnalysis as two MudBlazor tables built directly with
 * RenderTreeBuilder: a key/value table of overall statistics and a table of per-property schema
 * details with type-distribution bars. DataPoints and Items turn the analysis into display models
 * each time they are read, and BuildRenderTree passes them to the tables. What the user sees
 * depends on AccountManager's QueryResults permission: without it, the date and size statistics
 * are masked and only one property row is listed. When Analysis is null, only a style block is
 * rendered and no table appears.
 */
using PriveRex.Managers;
using PriveRex.Models.Utilities;
using PriveRex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using PriveRex.Models.User;

namespace PriveRex.Shared.Controls
{
	public class DataSchemaAnalysis : ComponentBase
	{
		[Inject]
		protected AccountManager AccountManager { get; set; } = null!;

		[Parameter]
		public DataAnalysis Analysis { get; set; }

        /// <summary>
        /// Null when the user holds the QueryResults permission, so the ?? chains below fall
        /// through to the real values; otherwise every masked statistic shows this fixed mask
        /// instead.
        /// </summary>
        private string? licenseMask => AccountManager.HasPermission(UserPermissions.QueryResults) ? null : "######";
        private List<KeyValuePair<string, string?>> DataPoints
        {
			get
            {
				// Rebuilt on every read. Date Generated uses the short "g" format and Documents
				// Analyzed uses "N0", so 12345 shows as 12,345 in an en-US culture, and neither is
				// masked. The fallbacks give empty text or "0" when Analysis is null, although
				// BuildRenderTree returns before reading this property in that case.
				List<KeyValuePair<string, string?>> DataPoints = new List<KeyValuePair<string, string?>>();

				DataPoints.Add(new KeyValuePair<string, string?>("Date Generated", Analysis?.DateGenerated.ToLocalTime().ToString("g") ?? string.Empty));
				DataPoints.Add(new KeyValuePair<string, string?>("Documents Analyzed", Analysis?.RowsAnalyzed.ToString("N0") ?? "0"));
                // licenseMask comes first in the chain, so a masked user never sees the date even
                // when one exists, while an unmasked user with no recorded change date gets an
                // empty string.
                DataPoints.Add(new KeyValuePair<string, string?>("Earliest Modified Date", licenseMask ?? Analysis?.EarliestChangeDate?.ToLocalTime().ToString() ?? string.Empty));
                DataPoints.Add(new KeyValuePair<string, string?>("Latest Modified Date", licenseMask ?? Analysis?.LatestChangeDate?.ToLocalTime().ToString() ?? string.Empty));
                DataPoints.Add(new KeyValuePair<string, string?>("Min Document Size", licenseMask ?? Analysis?.MinDocumentSizeDisplay ?? string.Empty));
                DataPoints.Add(new KeyValuePair<string, string?>("Max Document Size", licenseMask ?? Analysis?.MaxDocumentSizeDisplay ?? string.Empty));
                DataPoints.Add(new KeyValuePair<string, string?>("Average Document Size", licenseMask ?? Analysis?.AverageDocumentSizeDisplay ?? string.Empty));

				return DataPoints;
            }
        }

        /// <summary>
        /// Flattened copy of one analyzed property for the row template, holding plain strings and
        /// counts in place of the model's enums and nested objects.
        /// </summary>
        public class SchemaPropertyDisplayModel
        {
			public string Name { get; set; } = string.Empty;
			public string? ProminentType { get; set; }
			public int ExistsCount { get; set; }
			public int NonNullCount { get; set; }
			public int NullCount { get; set; }
			public int DistinctValuesCount { get; set; }
			public string? ExampleDisplayValue { get; set; }
			public bool HasAlert { get; set; }

			public List<SchemaPropertyTypeDisplayModel> TypesFound { get; set; } = new List<SchemaPropertyTypeDisplayModel>();
		}

		/// <summary>
		/// One entry for each type seen on a property; Percentage becomes a progress bar value and
		/// IsProminent picks that bar's colour.
		/// </summary>
		public class SchemaPropertyTypeDisplayModel
		{
			public string Type { get; set; } = string.Empty;
			public int Count { get; set; }
			public double Percentage { get; set; }
			public bool IsProminent { get; set; }
        }

		private IEnumerable<SchemaPropertyDisplayModel> Items
		{
			get
			{
                if (Analysis is null)
                {
                    return Enumerable.Empty<SchemaPropertyDisplayModel>();
                }
                // Drops system columns, sorts by property name and converts enums with ToString.
                // The query is lazy and the getter rebuilds it, so each read of Items enumerates
                // Analysis.Properties again.
                var displayModels = Analysis.Properties.Where(x => x.IsSystemColumn == false).OrderBy(x => x.PropertyName)
					.Select(x => new SchemaPropertyDisplayModel()
					{
						Name = x.PropertyName,
						ProminentType = x.ProminentType?.ToString(),
						ExistsCount = x.ExistsCount,
						NonNullCount = x.NonNullCount,
						NullCount = x.NullCount,
						DistinctValuesCount = x.DistinctValuesCount,
						ExampleDisplayValue = x.ExampleData?.DisplayValue,
						HasAlert = x.HasAlert,
						TypesFound = x.TypesFound.Select(y => new SchemaPropertyTypeDisplayModel()
						{
							Type = y.Type.ToString(),
							Count = y.Count,
							Percentage = y.Percentage,
							IsProminent = y.IsProminent,
                        }).ToList()
					});

                //Only show the first property if not a pro user
                if(!AccountManager.HasPermission(UserPermissions.QueryResults))
                {
                    // Because of the OrderBy above, the one row kept is the alphabetically first
                    // non-system property.
                    displayModels = displayModels.Take(1);
                }
                return displayModels;
            }
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Emitted before the null check so the .progress-bar rule, which the type bars below
			// use for their 16px height, is always present.
			builder.AddMarkupContent(0, "<style>\r\n\t.progress-bar\r\n\t{\r\n\t\theight: 16px !important;\r\n\t}\r\n</style>");
			if (Analysis is null)
			{
				return;
			}

			// Sequence numbers are fixed literals so Blazor's diffing can match frames across
			// renders, and the helper calls reserve ranges of them so that numbers don't collide.
			builder.OpenComponent<MudTable<KeyValuePair<string, string?>>>(1);
			builder.AddComponentParameter(2, "Items", DataPoints);
			builder.AddComponentParameter(3, "Dense", true);
			builder.AddComponentParameter(4, "Hover", true);
			builder.AddComponentParameter(5, "Striped", false);
			builder.AddComponentParameter(6, "Elevation", 0);
			builder.AddComponentParameter(7, "Class", "mt-2 mb-2");
			// An empty header fragment leaves the statistics table with no header content.
			builder.AddAttribute(8, "HeaderContent", (RenderFragment)(header => { }));
			builder.AddAttribute(9, "RowTemplate", (RenderFragment<KeyValuePair<string, string?>>)(point => row =>
			{
				row.OpenComponent<MudTd>(10);
				row.AddComponentParameter(11, "Class", "px-2");
				row.AddComponentParameter(12, "Style", "width: 200px;");
				row.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(14, point.Key)));
				row.CloseComponent();

				row.OpenComponent<MudTd>(16);
				row.AddComponentParameter(17, "Class", "px-2");
				row.AddAttribute(18, "ChildContent", (RenderFragment)(content => content.AddContent(19, point.Value)));
				row.CloseComponent();
			}));
			builder.CloseComponent();

			builder.OpenComponent<MudText>(20);
			builder.AddComponentParameter(21, "Typo", Typo.h3);
			builder.AddComponentParameter(22, "Class", "my-2");
			builder.AddAttribute(23, "ChildContent", (RenderFragment)(content => content.AddContent(24, "Document Properties")));
			builder.CloseComponent();

			// Stops after the heading when there are no rows, for example when every property of
			// the analysis is a system column.
			if (!Items.Any())
			{
				return;
			}

			builder.OpenComponent<MudTable<SchemaPropertyDisplayModel>>(25);
			builder.AddComponentParameter(26, "Items", Items);
			builder.AddComponentParameter(27, "Virtualize", true);
			builder.AddComponentParameter(28, "FixedHeader", true);
			builder.AddComponentParameter(29, "Class", "fix-table-container");
			builder.AddComponentParameter(30, "HorizontalScrollbar", true);
			builder.AddComponentParameter(31, "Dense", true);
			builder.AddComponentParameter(32, "Striped", true);
			builder.AddComponentParameter(33, "Hover", true);
			builder.AddAttribute(34, "HeaderContent", (RenderFragment)(header =>
			{
				// A blank header over the first row cell, which holds only the alert icon.
				header.OpenComponent<MudTh>(35);
				header.CloseComponent();
				AddHeaderCell(header, 37, "Property");
				AddHeaderCell(header, 41, "Data Type");
				AddHeaderCell(header, 45, "Count");
				AddHeaderCell(header, 49, "Non Null");
				AddHeaderCell(header, 53, "Null");
				AddHeaderCell(header, 57, "Distinct Values");
				AddHeaderCell(header, 61, "Example");
				AddHeaderCell(header, 65, "Type Analysis");
			}));
			builder.AddAttribute(68, "RowTemplate", (RenderFragment<SchemaPropertyDisplayModel>)(item => row =>
			{
				AddRowCell(row, 69, content =>
				{
					if (item.HasAlert)
					{
						// Shown only for properties with an alert; the icon is passed as raw SVG
						// path markup.
						content.OpenComponent<MudIcon>(71);
						content.AddComponentParameter(72, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>");
						content.AddComponentParameter(73, "Color", Color.Warning);
						content.CloseComponent();
					}
				});
				AddRowCell(row, 75, content => content.AddContent(77, item.Name));
				AddRowCell(row, 79, content => content.AddContent(81, item.ProminentType));
				AddRowCell(row, 83, content => content.AddContent(85, item.ExistsCount));
				AddRowCell(row, 87, content => content.AddContent(89, item.NonNullCount));
				AddRowCell(row, 91, content => content.AddContent(93, item.NullCount));
				AddRowCell(row, 95, content => content.AddContent(97, item.DistinctValuesCount));
				// Long example values are shortened by CutText with 15 and true; a null example
				// renders nothing.
				AddRowCell(row, 99, content => content.AddContent(101, item.ExampleDisplayValue?.CutText(15, true)));
				AddRowCell(row, 103, content =>
				{
					content.OpenComponent<MudStack>(105);
					content.AddComponentParameter(106, "Spacing", 2);
					content.AddAttribute(107, "ChildContent", (RenderFragment)(stack =>
					{
						// Each found type gets a label of the form Type (Count) and a bar whose
						// value is its Percentage, coloured Info when prominent and Secondary
						// otherwise.
						foreach (var type in item.TypesFound)
						{
							stack.OpenElement(108, "div");
							stack.AddContent(109, type.Type);
							stack.AddContent(110, " (");
							stack.AddContent(111, type.Count);
							stack.AddContent(112, ")");

							stack.OpenComponent<MudProgressLinear>(113);
							stack.AddComponentParameter(114, "Color", type.IsProminent ? Color.Info : Color.Secondary);
							stack.AddComponentParameter(115, "Rounded", true);
							stack.AddComponentParameter(116, "Size", Size.Large);
							stack.AddComponentParameter(117, "Value", type.Percentage);
							stack.AddComponentParameter(118, "Class", "progress-bar");
							stack.AddAttribute(119, "ChildContent", (RenderFragment)(bar =>
							{
								bar.OpenComponent<MudText>(120);
								bar.AddComponentParameter(121, "Typo", Typo.body1);
								bar.AddComponentParameter(122, "Color", Color.Dark);
								bar.AddAttribute(123, "ChildContent", (RenderFragment)(outer =>
								{
									outer.OpenComponent<MudText>(124);
									outer.AddComponentParameter(125, "Typo", Typo.body2);
									outer.AddAttribute(126, "ChildContent", (RenderFragment)(label =>
									{
										label.OpenElement(127, "b");
										// The percentage is written as the raw double followed by
										// a % sign, with no rounding or formatting here.
										label.AddContent(128, type.Percentage);
										label.AddContent(129, "%");
										label.CloseElement();
									}));
									outer.CloseComponent();
								}));
								bar.CloseComponent();
							}));
							stack.CloseComponent();
							stack.CloseElement();
						}
					}));
					content.CloseComponent();
				});
			}));
			builder.AddAttribute(130, "NoRecordsContent", (RenderFragment)(empty =>
			{
				empty.OpenElement(131, "div");
				empty.AddAttribute(132, "class", "mt-3");
				empty.OpenComponent<MudText>(133);
				empty.AddComponentParameter(134, "Typo", Typo.h4);
				empty.AddAttribute(135, "ChildContent", (RenderFragment)(text => text.AddContent(136, "No columns found")));
				empty.CloseComponent();
				empty.CloseElement();
			}));
			builder.CloseComponent();
		}

		private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string title)
		{
			// Uses sequence, sequence+1 and sequence+2, which is why the header calls step by four
			// (37, 41, 45 and on).
			builder.OpenComponent<MudTh>(sequence);
			builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 2, title)));
			builder.CloseComponent();
		}

		/// <summary>
		/// Cells are rendered as MudTd, the table's data-cell markup.
		/// </summary>
		private static void AddRowCell(RenderTreeBuilder builder, int sequence, RenderFragment content)
		{
			// Uses sequence and sequence+1, while the content fragment carries its own numbers, so
			// the callers leave a gap of four, such as 75 for the cell and 77 inside it.
			builder.OpenComponent<MudTd>(sequence);
			builder.AddAttribute(sequence + 1, "ChildContent", content);
			builder.CloseComponent();
		}
	}
}
