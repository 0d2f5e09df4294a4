/*
 * Renders a line chart of one numeric query-result column against a second column, with two
 * dropdowns for choosing the axes. Each time parameters are set, it rebuilds the axis option lists
 * from each column's prominent type, clears any selection no longer among those options, and then
 * rebuilds the series. BuildChart reads the lists and type map that BuildColumnOptions fills, so
 * that order must hold. Dropdown changes go to the parent through the two change callbacks. The
 * tree is built by hand, with a message shown when there are no rows or no plottable points.
 */
using PriveRex.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System.Globalization;

namespace PriveRex.Shared.Controls;

public class QueryResultsChart : ComponentBase
{
    /// <summary>
    /// Maps each column name to its prominent type, or null when the analysis found none.
    /// BuildColumnOptions fills it and BuildChart reads it; a repeated column name keeps the last
    /// column's type.
    /// </summary>
    private readonly Dictionary<string, DataPointType?> _columnMainTypes = [];

    /// <summary>
    /// Columns offered for the X axis: Date, Integer or Double.
    /// </summary>
    private List<QueryResultColumn> _xAxisColumns = [];
    /// <summary>
    /// Columns offered for the Y axis: only Integer or Double, because Y values must convert to
    /// double.
    /// </summary>
    private List<QueryResultColumn> _yAxisColumns = [];

    /// <summary>
    /// Holds at most one series, for the selected Y column, with one value per point in the same
    /// order as _xAxisLabels.
    /// </summary>
    private List<ChartSeries> _chartSeries = [];
    private string[] _xAxisLabels = [];
    private AxisChartOptions _chartOptions = new()
    {
        MatchBoundsToSize = true,
    };

    [Parameter]
    public QueryResultModel? QueryResults { get; set; }

    [Parameter]
    public string? SelectedXAxis { get; set; }

    [Parameter]
    public EventCallback<string> SelectedXAxisChanged { get; set; }

    [Parameter]
    public string? SelectedYAxis { get; set; }

    [Parameter]
    public EventCallback<string> SelectedYAxisChanged { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, as the renderer's diffing expects. The loop
    /// bodies reuse 19–22 and 33–36 for every item, which is allowed because they mark the code
    /// position, not the item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no results or zero rows, only the message is rendered, so the dropdowns are hidden
        // as well.
        if (QueryResults == null || QueryResults.Rows.Count == 0)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body2);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(3, "No results to chart.");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "Spacing", 3);
        builder.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(8, "Class", "mb-2");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudSelect<string>>(10);
            stack.AddComponentParameter(11, "Value", SelectedXAxis);
            // The selection is not stored here; it goes to the parent, and the chart follows it
            // once the parent passes it back as SelectedXAxis.
            stack.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnXAxisChanged));
            stack.AddComponentParameter(13, "Label", "X Axis");
            stack.AddComponentParameter(14, "Dense", true);
            stack.AddComponentParameter(15, "Margin", Margin.Dense);
            stack.AddComponentParameter(16, "Variant", Variant.Outlined);
            stack.AddComponentParameter(17, "Style", "min-width: 220px;");
            stack.AddAttribute(18, "ChildContent", (RenderFragment)(items =>
            {
                // Items hold the column's Name as the value but show DisplayName, so selections
                // and lookups always use Name.
                foreach (QueryResultColumn column in _xAxisColumns)
                {
                    items.OpenComponent<MudSelectItem<string>>(19);
                    items.AddComponentParameter(20, "Value", column.Name);
                    items.AddAttribute(21, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(22, column.DisplayName);
                    }));
                    items.CloseComponent();
                }
            }));
            stack.CloseComponent();

            stack.OpenComponent<MudSelect<string>>(24);
            stack.AddComponentParameter(25, "Value", SelectedYAxis);
            stack.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, OnYAxisChanged));
            stack.AddComponentParameter(27, "Label", "Y Axis");
            stack.AddComponentParameter(28, "Dense", true);
            stack.AddComponentParameter(29, "Margin", Margin.Dense);
            stack.AddComponentParameter(30, "Variant", Variant.Outlined);
            stack.AddComponentParameter(31, "Style", "min-width: 220px;");
            stack.AddAttribute(32, "ChildContent", (RenderFragment)(items =>
            {
                foreach (QueryResultColumn column in _yAxisColumns)
                {
                    items.OpenComponent<MudSelectItem<string>>(33);
                    items.AddComponentParameter(34, "Value", column.Name);
                    items.AddAttribute(35, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(36, column.DisplayName);
                    }));
                    items.CloseComponent();
                }
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "flex-grow-1");
        builder.AddAttribute(39, "style", "min-height: 0px;");

        // While either axis is unset, an empty div holds the layout space instead of a message.
        if (string.IsNullOrEmpty(SelectedXAxis) || string.IsNullOrEmpty(SelectedYAxis))
        {
            builder.AddMarkupContent(40, "<div></div>");
        }
        else if (_chartSeries.Count == 0)
        {
            builder.OpenComponent<MudText>(41);
            builder.AddComponentParameter(42, "Typo", Typo.body2);
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(44, "No chartable values found for the selected columns.");
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudChart>(45);
            builder.AddComponentParameter(46, "ChartType", ChartType.Line);
            builder.AddComponentParameter(47, "AxisChartOptions", _chartOptions);
            builder.AddComponentParameter(48, "ChartSeries", _chartSeries);
            builder.AddComponentParameter(49, "XAxisLabels", _xAxisLabels);
            builder.AddComponentParameter(50, "Width", "98%");
            builder.AddComponentParameter(51, "Height", "90%");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Options come first because EnsureSelectionIsValid and BuildChart both look up the
        // freshly built lists.
        BuildColumnOptions();
        EnsureSelectionIsValid();
        BuildChart();
    }

    private void BuildColumnOptions()
    {
        _xAxisColumns = [];
        _yAxisColumns = [];
        _columnMainTypes.Clear();

        if (QueryResults == null)
        {
            return;
        }

        // An Integer or Double column is added to both lists, so the same column can be picked for
        // X and Y.
        foreach (QueryResultColumn column in QueryResults.Columns)
        {
            DataPointType? mainType = column.Analysis.ProminentType;
            _columnMainTypes[column.Name] = mainType;

            if (mainType == DataPointType.Date ||
                mainType == DataPointType.Integer ||
                mainType == DataPointType.Double)
            {
                _xAxisColumns.Add(column);
            }

            if (mainType == DataPointType.Integer ||
                mainType == DataPointType.Double)
            {
                _yAxisColumns.Add(column);
            }
        }
    }

    private void EnsureSelectionIsValid()
    {
        // A null or empty selection is left as it is; only a name missing from the current options
        // is cleared. For example, new results without the selected column reset it to null.
        if (!string.IsNullOrEmpty(SelectedXAxis) &&
            !_xAxisColumns.Any(x => x.Name == SelectedXAxis))
        {
            SelectedXAxis = null;
        }

        if (!string.IsNullOrEmpty(SelectedYAxis) &&
            !_yAxisColumns.Any(x => x.Name == SelectedYAxis))
        {
            SelectedYAxis = null;
        }
    }

    private async Task OnXAxisChanged(string value)
    {
        await SelectedXAxisChanged.InvokeAsync(value);
        // BuildChart reads the SelectedXAxis property, not the value passed in, so it reflects
        // whatever the parent has set by the time InvokeAsync returns.
        BuildChart();
    }

    private async Task OnYAxisChanged(string value)
    {
        await SelectedYAxisChanged.InvokeAsync(value);
        BuildChart();
    }

    private void BuildChart()
    {
        // Cleared first so every early return below leaves an empty chart rather than the previous
        // one.
        _chartSeries = [];
        _xAxisLabels = [];

        if (QueryResults == null ||
            string.IsNullOrEmpty(SelectedXAxis) ||
            string.IsNullOrEmpty(SelectedYAxis))
        {
            return;
        }

        QueryResultColumn? xColumn = _xAxisColumns.FirstOrDefault(x => x.Name == SelectedXAxis);
        QueryResultColumn? yColumn = _yAxisColumns.FirstOrDefault(y => y.Name == SelectedYAxis);

        if (xColumn == null ||
            yColumn == null)
        {
            return;
        }

        // The type map can hold null, so both lookups check HasValue before .Value is used below.
        if (!_columnMainTypes.TryGetValue(xColumn.Name, out DataPointType? xType) || !xType.HasValue)
        {
            return;
        }

        if (!_columnMainTypes.TryGetValue(yColumn.Name, out DataPointType? yType) || !yType.HasValue)
        {
            return;
        }

        List<(IComparable SortKey, string Label, double Value)> points = [];

        // A row is dropped if either value's own type differs from its column's prominent type, or
        // if the raw value is not the expected CLR type (DateTime, long or double). This lets
        // mixed columns chart only their majority-typed cells.
        foreach (QueryResultRow row in QueryResults.Rows)
        {
            QueryResultDataPoint xData = row.GetData(xColumn.Name);
            QueryResultDataPoint yData = row.GetData(yColumn.Name);

            if (!IsMatchingType(xData, xType.Value) ||
                !IsMatchingType(yData, yType.Value))
            {
                continue;
            }

            if (!TryGetXAxisLabel(xData, xType.Value, out string label))
            {
                continue;
            }

            if (!TryGetNumericValue(yData, yType.Value, out double value))
            {
                continue;
            }

            if (!TryGetSortKey(xData, xType.Value, out IComparable sortKey))
            {
                continue;
            }

            // The label and sort key come from the same raw X value, so sorting by the key also
            // orders the labels.
            points.Add((sortKey, label, value));
        }

        if (points.Count == 0)
        {
            return;
        }

        // Within one X column, all keys share one type, so the default comparer works on the boxed
        // values. OrderBy is stable, so equal X values keep row order. Example: X values 3, 1, 2
        // with Y 30, 10, 20 give labels "1", "2", "3" and data 10, 20, 30.
        List<(IComparable SortKey, string Label, double Value)> sortedPoints = points
            .OrderBy(p => p.SortKey)
            .ToList();

        _xAxisLabels = [.. sortedPoints.Select(p => p.Label)];

        _chartSeries.Add(new ChartSeries
        {
            Name = yColumn.DisplayName,
            Data = [.. sortedPoints.Select(p => p.Value)],
        });
    }

    private static bool TryGetSortKey(QueryResultDataPoint dataPoint, DataPointType type, out IComparable sortKey)
    {
        // The placeholder is only read when the method returns true.
        sortKey = 0;

        if (type == DataPointType.Date && dataPoint.RawValue is DateTime dateValue)
        {
            sortKey = dateValue;
            return true;
        }

        if (type == DataPointType.Integer && dataPoint.RawValue is long integerValue)
        {
            sortKey = integerValue;
            return true;
        }

        if (type == DataPointType.Double && dataPoint.RawValue is double doubleValue)
        {
            sortKey = doubleValue;
            return true;
        }

        return false;
    }

    private static bool IsMatchingType(QueryResultDataPoint dataPoint, DataPointType type)
    {
        // Compares the cell's detected type with the column's prominent type; BuildChart passes
        // the latter.
        return dataPoint.Type == type;
    }

    private static bool TryGetNumericValue(QueryResultDataPoint dataPoint, DataPointType type, out double value)
    {
        value = 0;

        // A long widens to double here; values beyond 2^53 can lose precision in the plotted
        // point.
        if (type == DataPointType.Integer && dataPoint.RawValue is long integerValue)
        {
            value = integerValue;
            return true;
        }

        if (type == DataPointType.Double && dataPoint.RawValue is double doubleValue)
        {
            value = doubleValue;
            return true;
        }

        return false;
    }

    private static bool TryGetXAxisLabel(QueryResultDataPoint dataPoint, DataPointType type, out string label)
    {
        label = string.Empty;

        if (type == DataPointType.Date && dataPoint.RawValue is DateTime dateValue)
        {
            // Labels are to the second, so two distinct DateTimes within one second share a label
            // but stay separate points, sorted by their full value.
            label = dateValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return true;
        }

        if (type == DataPointType.Integer && dataPoint.RawValue is long integerValue)
        {
            label = integerValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        if (type == DataPointType.Double && dataPoint.RawValue is double doubleValue)
        {
            // "G17" keeps enough digits to round-trip the double; for example, 0.1 becomes
            // "0.10000000000000001".
            label = doubleValue.ToString("G17", CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }
}
