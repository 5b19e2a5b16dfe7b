/*
 * JSON-mapped schedule shapes: each DayTimeConfig pairs a weekday number with its time spans, and
 * each span carries a range string and a discount string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelneFen.Services
{
    public class DayTimeConfig
    {
        [JsonPropertyName("dayOfWeek")]
        public int DayOfWeek { get; set; }

        [JsonPropertyName("timeSpanList")]
        public List<TimeSpanItem> TimeSpanList { get; set; } = new List<TimeSpanItem>();
    }

    public class TimeSpanItem
    {
        [JsonPropertyName("time")]
        public string Time { get; set; } = "00:00-24:00";

        [JsonPropertyName("discount")]
        public string Discount { get; set; } = "100";
    }
}
