/*
 * One memory area to probe or search: its kind, DB number, the size that bounds probing and the
 * readable length that probing found.
 */
namespace zenrelin.SiemensSearcher
{
    public sealed class AreaTarget
    {
        public SearchArea Type { get; set; }
        public int DbNumber { get; set; }
        public int Size { get; set; }
        public int MaxReadLength { get; set; }

        /// <summary>Name used in log lines: DB5, I, Q or M.</summary>
        public string Title
        {
            get
            {
                switch (Type)
                {
                    case SearchArea.DB: return "DB" + DbNumber;
                    case SearchArea.Input: return "I";
                    case SearchArea.Output: return "Q";
                    default: return "M";
                }
            }
        }
    }
}
