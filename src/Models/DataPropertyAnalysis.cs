using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PriveRex.Models
{
    /// <summary>
    /// Statistics for one property across the sampled documents; MinValue, MaxValue, AverageValue
    /// and Sum stay null where they were not set.
    /// </summary>
    public class DataPropertyAnalysis
    {
        public string PropertyName { get; set; } = string.Empty;

        public int ExistsCount { get; set; } = 0;

        public int DistinctValuesCount { get; set; } = 0;

        public int NullCount { get; set; } = 0;

        public int NonNullCount { get; set; } = 0;

        public List<QueryResultColumnTypeDetails> TypesFound { get; set; } = new List<QueryResultColumnTypeDetails>();

        /// <summary>
        /// Computed from TypesFound on each read and never stored separately.
        /// </summary>
        public DataPointType? ProminentType
        {
            get
            {
                // No types recorded means no prominent type, so an empty list gives null instead
                // of making Max throw.
                if(TypesFound.Count == 0)
                {
                    return null;
                }

                int maxCount = TypesFound.Max(x => x.Count);

                // A tie for the highest count also yields null; for example, counts of 5, 5 and 2
                // give no prominent type.
                var prominentTypes = TypesFound.Where(x => x.Count == maxCount).ToList();
                if(prominentTypes.Count > 1)
                {
                    // There are multiple types with the same highest count, so we cannot determine a single prominent type
                    return null;
                }

                return prominentTypes.First().Type;
            }
        }

        public bool IsSystemColumn { get; set; } = false;
        
        public bool IsPartitionKey { get; set; } = false;

        /// <summary>
        /// Raised whenever more than one value type was seen for the property, whatever the counts
        /// are.
        /// </summary>
        [JsonIgnore]
        public bool HasAlert => TypesFound.Count > 1;

        /// <summary>
        /// Minimum value for this property (primarily for numeric/date types)
        /// </summary>
        public decimal? MinValue { get; set; }

        /// <summary>
        /// Maximum value for this property (primarily for numeric/date types)
        /// </summary>
        public decimal? MaxValue { get; set; }

        /// <summary>
        /// Average value for this property (primarily for numeric types)
        /// </summary>
        public decimal? AverageValue { get; set; }

        /// <summary>
        /// Sum value for this property (primarily for numeric types)
        /// </summary>
        public decimal? Sum { get; set; }

        /// <summary>
        /// Example data point showing a real instance of this property's type from the actual data
        /// </summary>
        public QueryResultDataPoint? ExampleData { get; set; }

        /// <summary>
        /// Creates a copy without ExampleData for schema storage (to save memory in the state cache)
        /// </summary>
        public DataPropertyAnalysis CloneForSchemaStorage()
        {
            // TypesFound entries are rebuilt one by one, so the copy can be edited without
            // touching the source's list.
            return new DataPropertyAnalysis
            {
                PropertyName = this.PropertyName,
                IsSystemColumn = this.IsSystemColumn,
                IsPartitionKey = this.IsPartitionKey,
                ExistsCount = this.ExistsCount,
                DistinctValuesCount = this.DistinctValuesCount,
                NullCount = this.NullCount,
                NonNullCount = this.NonNullCount,
                MinValue = this.MinValue,
                MaxValue = this.MaxValue,
                AverageValue = this.AverageValue,
                Sum = this.Sum,
                TypesFound = this.TypesFound.Select(tf => new QueryResultColumnTypeDetails
                {
                    Type = tf.Type,
                    Count = tf.Count,
                    Percentage = tf.Percentage,
                    IsProminent = tf.IsProminent
                }).ToList(),
                ExampleData = null // Don't store example data in schema comparison - it's not needed and saves memory
            };
        }
    }
}
