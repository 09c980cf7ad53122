/*
 * What one search or probe works on: the area (or list of areas), the patterns to look for and
 * the largest number of hits to report.
 */
using System.Collections.Generic;

namespace zenrelin.SiemensSearcher
{
    public sealed class SearchOptions
    {
        public SearchType Type { get; set; }
        public AreaTarget Area { get; set; }
        public List<AreaTarget> Areas { get; set; } = new List<AreaTarget>();
        public List<ValuePattern> Patterns { get; set; } = new List<ValuePattern>();
        public int MaxResults { get; set; }
    }
}
