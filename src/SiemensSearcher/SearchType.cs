/*
 * Kinds of search; DB is zero, so an unset field reads as DB.
 */
namespace zenrelin.SiemensSearcher
{
    public enum SearchType
    {
        DB
    }
}
