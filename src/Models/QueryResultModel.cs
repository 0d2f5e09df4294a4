/*
 * Turns query results, fed in one JSON token at a time, into a table. AddDocument makes a row per
 * document and adds a column the first time a top-level property name appears.
 * QueryResultDataPoint.From converts each value into a typed point that refers back to that shared
 * column object. Rows share columns by reference, so BuildAnalysis, called once all documents are
 * added, finds a column's values by reference equality. It stores the figures both on the column
 * and in the overall DataAnalysis. A property a row lacks is simply absent from its Data, and
 * GetData supplies a Null point for it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PriveRex.Models;

public enum DataPointType
{
    Null,
    String,
    Integer,
    Double,
    Boolean,
    Date,
    Object,
    Array
}

/// <summary>
/// The documents a query returned, one row each, with a column for every top-level property found.
/// </summary>
public class QueryResultModel
{
    /// <summary>
    /// A column whose name is one of these is flagged as a system column when it is first created.
    /// </summary>
    private static readonly HashSet<string> SystemColumns = ["_rid", "_self", "_etag", "_attachments", "_ts", "_lsn"];

    public List<QueryResultColumn> Columns { get; set; } = [];
    public List<QueryResultRow> Rows { get; set; } = [];
    public double RequestCharge { get; set; }
    public string? ContinuationToken { get; set; }
    public DataAnalysis? Analysis { get; set; }

    /// <summary>
    /// A document that is not an object, such as the result of SELECT VALUE, becomes a row with one
    /// column named "$1".
    /// </summary>
    public QueryResultRow AddDocument(JToken document, IReadOnlyCollection<string>? partitionKeys = null)
    {
        // The first document's property order sets the SortOrder of its columns, and names first
        // seen in later documents are appended after them.
        var properties = document is JObject obj ? obj.Properties().ToList() : [new JProperty("$1", document)];
        var row = new QueryResultRow { RawJson = document.ToString(Formatting.Indented) };
        foreach (var property in properties)
        {
            // Names are compared case-sensitively, so "Id" and "id" become two separate columns.
            var column = Columns.FirstOrDefault(x => x.Name == property.Name);
            if (column == null)
            {
                // partitionKeys holds property names; when it is null, no column is marked as a
                // partition key.
                column = new QueryResultColumn
                {
                    Name = property.Name,
                    SortOrder = Columns.Count,
                    IsSystemColumn = SystemColumns.Contains(property.Name),
                    IsPartitionKey = partitionKeys?.Contains(property.Name) == true
                };
                Columns.Add(column);
            }
            row.Data.Add(QueryResultDataPoint.From(column, property.Value));
        }
        Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Fills Analysis, and each column's Analysis, from the rows: counts, types, numeric figures,
    /// document sizes and the range of change dates (_ts).
    /// </summary>
    public void BuildAnalysis()
    {
        // DefaultIfEmpty keeps Min, Max and Average from throwing on an empty result, where all
        // three become 0.
        var sizes = Rows.Select(x => Encoding.UTF8.GetByteCount(x.RawJson)).DefaultIfEmpty(0).ToList();
        // Only _ts values that parsed as a long count here. A row without _ts gets a Null point
        // whose RawValue is null, and OfType drops it.
        var changeDates = Rows.Select(x => x.GetData("_ts").RawValue).OfType<long>().Select(x => DateTimeOffset.FromUnixTimeSeconds(x).UtcDateTime).ToList();
        var analysis = new DataAnalysis
        {
            RowsAnalyzed = Rows.Count,
            MinDocumentSizeInBytes = sizes.Min(),
            MaxDocumentSizeInBytes = sizes.Max(),
            AverageDocumentSizeInBytes = (int)sizes.Average(),
            EarliestChangeDate = changeDates.Count > 0 ? changeDates.Min() : null,
            LatestChangeDate = changeDates.Count > 0 ? changeDates.Max() : null
        };

        foreach (var column in Columns)
        {
            // Matching is by reference, which holds because AddDocument reuses one column object.
            // ExistsCount is the number of rows that had the property, explicit JSON nulls
            // included.
            var points = Rows.SelectMany(x => x.Data).Where(x => x.Column == column).ToList();
            var values = points.Where(x => x.Type != DataPointType.Null).ToList();
            // Distinct values compare the Value text, so two objects with equal compact JSON count
            // once. Percentage is a type's share of the non-null values, e.g. 3 strings among 4
            // values gives 75.0. A group exists only when values is non-empty, so the division
            // never divides by zero.
            var property = new DataPropertyAnalysis
            {
                PropertyName = column.Name,
                IsSystemColumn = column.IsSystemColumn,
                IsPartitionKey = column.IsPartitionKey,
                ExistsCount = points.Count,
                NullCount = points.Count - values.Count,
                NonNullCount = values.Count,
                DistinctValuesCount = values.Select(x => x.Value).Distinct().Count(),
                ExampleData = values.FirstOrDefault(),
                TypesFound = values.GroupBy(x => x.Type)
                    .Select(x => new QueryResultColumnTypeDetails { Type = x.Key, Count = x.Count(), Percentage = Math.Round(100.0 * x.Count() / values.Count, 1) })
                    .OrderByDescending(x => x.Count)
                    .ToList()
            };
            foreach (var type in property.TypesFound)
            {
                type.IsProminent = type.Type == property.ProminentType;
            }

            // Doubles whose size is at or beyond about 7.9e28 are skipped, because
            // Convert.ToDecimal fails past the range of decimal. NaN and infinities fail the
            // comparison and are skipped too. Strings, dates and booleans never count.
            var numbers = values.Select(x => x.RawValue).Where(x => x is long || x is double d && Math.Abs(d) < 7.9e28).Select(Convert.ToDecimal).ToList();
            if (numbers.Count > 0)
            {
                property.MinValue = numbers.Min();
                property.MaxValue = numbers.Max();
                property.Sum = numbers.Sum();
                // The average covers the numeric values only, e.g. 2, 4 and one string give 3.
                property.AverageValue = property.Sum / numbers.Count;
            }

            // Each call replaces the earlier figures, so calling again after adding rows
            // recomputes everything.
            column.Analysis = property;
            analysis.Properties.Add(property);
        }

        Analysis = analysis;
    }
}

public class QueryResultColumn
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName => Name;
    public int SortOrder { get; set; }
    public bool IsSystemColumn { get; set; }
    public bool IsPartitionKey { get; set; }
    /// <summary>
    /// Filled by QueryResultModel.BuildAnalysis.
    /// </summary>
    public DataPropertyAnalysis Analysis { get; set; } = new();
}

public class QueryResultRow
{
    public string RawJson { get; set; } = string.Empty;
    public List<QueryResultDataPoint> Data { get; set; } = [];
    /// <summary>
    /// The text of the "id" property, or null when the row has none.
    /// </summary>
    public string? Id => GetData("id").Value;

    /// <summary>
    /// A property the document lacks comes back as a Null point.
    /// </summary>
    public QueryResultDataPoint GetData(string columnName)
    {
        // The substitute point has Type Null, no value and a new column of that name that is not
        // in Columns, so callers need no null check.
        return Data.FirstOrDefault(x => x.Column.Name == columnName) ?? new QueryResultDataPoint { Column = new QueryResultColumn { Name = columnName } };
    }
}

/// <summary>
/// One property value of one row: its type, the typed value (long, double, bool, DateTime or string)
/// and its text.
/// </summary>
public class QueryResultDataPoint
{
    /// <summary>
    /// Only strings of this shape become Date points: a date, optionally with hours and minutes,
    /// seconds, a fraction and a zone. Other text stays String even when DateTime.TryParse would
    /// accept it.
    /// </summary>
    private static readonly Regex IsoDate = new(@"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:\d{2})?)?$");

    /// <summary>
    /// Column and RawValue are skipped by both Newtonsoft.Json and System.Text.Json, so a
    /// serialized point carries its Type and text only.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public QueryResultColumn Column { get; set; } = new();
    public DataPointType Type { get; set; } = DataPointType.Null;
    public string? Value { get; set; }
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public object? RawValue { get; set; }

    /// <summary>
    /// Objects and arrays show as "{Object}" and "[Array]"; their Value holds the JSON.
    /// </summary>
    public string? DisplayValue => Type switch
    {
        DataPointType.Object => "{Object}",
        DataPointType.Array => "[Array]",
        _ => Value
    };

    public static QueryResultDataPoint From(QueryResultColumn column, JToken token)
    {
        var point = new QueryResultDataPoint { Column = column };
        // raw is null for objects and arrays, which are not JValues.
        var raw = (token as JValue)?.Value;
        switch (token.Type)
        {
            // Json.NET holds an integer that fits in 64 bits as a long. A larger one is held as a
            // BigInteger, falls to the next case and becomes a Double.
            case JTokenType.Integer when raw is long number:
                (point.Type, point.RawValue) = (DataPointType.Integer, number);
                break;
            case JTokenType.Integer:
            case JTokenType.Float:
                (point.Type, point.RawValue) = (DataPointType.Double, token.Value<double>());
                break;
            case JTokenType.Boolean:
                (point.Type, point.RawValue) = (DataPointType.Boolean, raw);
                break;
            case JTokenType.Date:
                (point.Type, point.RawValue) = (DataPointType.Date, token.Value<DateTime>());
                break;
            case JTokenType.String:
                // Strings return early, so Value keeps the original text even when the point is
                // typed Date, rather than the invariant-culture text built below.
                var text = (string)raw!;
                point.Value = text;
                (point.Type, point.RawValue) = IsoDate.IsMatch(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                    ? (DataPointType.Date, (object)date)
                    : (DataPointType.String, text);
                return point;
            case JTokenType.Object:
                point.Type = DataPointType.Object;
                break;
            case JTokenType.Array:
                point.Type = DataPointType.Array;
                break;
            // Null, Undefined and other token kinds keep Type Null, with no Value or RawValue.
            default:
                return point;
        }

        // Booleans are written in lowercase as in JSON, where Convert.ToString would give "True".
        // Numbers and dates use the invariant culture, e.g. 1.5 stays "1.5" under any locale.
        // Objects and arrays keep their compact JSON.
        point.Value = token switch
        {
            JValue { Type: JTokenType.Boolean } => (bool)token ? "true" : "false",
            JValue value => Convert.ToString(value.Value, CultureInfo.InvariantCulture),
            _ => token.ToString(Formatting.None)
        };
        return point;
    }
}
