/*
 * Three-way result of comparing two files' names and last-write dates.
 */
namespace LorbeVan
{
    public enum FileMatchType
    {
        NoMatch,
        MatchNameOnly,
        MatchNameAndDate
    }
}
