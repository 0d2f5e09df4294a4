/*
 * Records one data type seen for a property, with its count and share; Type must be set at
 * creation.
 */
using PriveRex.Utilities;
using System;
using System.Text.Json.Serialization;

namespace PriveRex.Models
{
    public class QueryResultColumnTypeDetails
    {
        public required DataPointType Type { get; set; }
        public int Count { get; set; } = 0;
        public double Percentage { get; set; } = 0;
        public bool IsProminent { get; set; } = false;
    }
}
