// Stand-in for the DevExtreme.AspNet.Data package (not served here): the load options and the
// parser that DataSourceLoadOptionsBinder calls.
using System.Text.Json;

namespace DevExtreme.AspNet.Data
{
    public class SortingInfo
    {
        public string Selector { get; set; }
        public bool Desc { get; set; }
    }

    public class DataSourceLoadOptionsBase
    {
        public int Skip { get; set; }
        public int Take { get; set; }
        public bool RequireTotalCount { get; set; }
        public SortingInfo[] Sort { get; set; }

        /// <summary>
        /// The filter expression as the client sent it, e.g. ["Name", "contains", "a"].
        /// </summary>
        public List<JsonElement> Filter { get; set; }
    }
}

namespace DevExtreme.AspNet.Data.Helpers
{
    public static class DataSourceLoadOptionsParser
    {
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Fills skip, take, requireTotalCount, sort and filter from the values that valueSource
        /// returns; sort and filter are JSON text. A missing value leaves its option unset.
        /// </summary>
        public static void Parse(DataSourceLoadOptionsBase loadOptions, Func<string, string> valueSource)
        {
            if (int.TryParse(valueSource("skip"), out var skip)) loadOptions.Skip = skip;
            if (int.TryParse(valueSource("take"), out var take)) loadOptions.Take = take;
            if (bool.TryParse(valueSource("requireTotalCount"), out var requireTotalCount)) loadOptions.RequireTotalCount = requireTotalCount;
            var sort = valueSource("sort");
            if (!string.IsNullOrEmpty(sort)) loadOptions.Sort = JsonSerializer.Deserialize<SortingInfo[]>(sort, Json);
            var filter = valueSource("filter");
            if (!string.IsNullOrEmpty(filter)) loadOptions.Filter = JsonSerializer.Deserialize<List<JsonElement>>(filter);
        }
    }
}
