/*
 * Holds summary statistics for a set of analyzed rows: the row count, per-property analyses,
 * generation time, document size minimum, maximum and average, and the range of change dates. Byte
 * sizes are stored as integers and formatted for display on each read. Clone copies every value
 * and rebuilds each property through CloneForSchemaStorage, so the copy carries no ExampleData.
 */
using PriveRex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PriveRex.Models
{
    public class DataAnalysis
    {
        public int RowsAnalyzed { get; set; }

        public List<DataPropertyAnalysis> Properties { get; set; } = new List<DataPropertyAnalysis>();

        public DateTime DateGenerated { get; set; } = DateTime.UtcNow;


        public int MinDocumentSizeInBytes { get; set; } = 0;

        /// <summary>
        /// Computed from MinDocumentSizeInBytes on every read; JsonIgnore keeps it out of
        /// serialized output.
        /// </summary>
        [JsonIgnore]
        public string MinDocumentSizeDisplay => FormatUtilities.FormatDocumentSize(MinDocumentSizeInBytes);


        public int MaxDocumentSizeInBytes { get; set; } = 0;

        [JsonIgnore]
        public string MaxDocumentSizeDisplay => FormatUtilities.FormatDocumentSize(MaxDocumentSizeInBytes);


        public int AverageDocumentSizeInBytes { get; set; } = 0;

        [JsonIgnore]
        public string AverageDocumentSizeDisplay => FormatUtilities.FormatDocumentSize(AverageDocumentSizeInBytes);

        public DateTime? EarliestChangeDate { get; set; }

        public DateTime? LatestChangeDate { get; set; }

        /// <summary>
        /// Creates a deep copy of this DataAnalysis instance
        /// </summary>
        public DataAnalysis Clone()
        {
            // The clone gets a new list of new property objects, so editing its Properties leaves
            // this instance unchanged.
            return new DataAnalysis
            {
                RowsAnalyzed = this.RowsAnalyzed,
                Properties = this.Properties.Select(x => x.CloneForSchemaStorage()).ToList(),
                DateGenerated = this.DateGenerated,
                MinDocumentSizeInBytes = this.MinDocumentSizeInBytes,
                MaxDocumentSizeInBytes = this.MaxDocumentSizeInBytes,
                AverageDocumentSizeInBytes = this.AverageDocumentSizeInBytes,
                EarliestChangeDate = this.EarliestChangeDate,
                LatestChangeDate = this.LatestChangeDate
            };
        }
    }
}
