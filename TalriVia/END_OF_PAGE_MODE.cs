/*
 * Two negative codes, -1 and -2, saying whether more pages follow.
 */
namespace TalriVia
{
    public enum END_OF_PAGE_MODE : int
    {
        END_OF_PAGE_MORE_PAGES = -1,
        END_OF_PAGE_NO_MORE_PAGES = -2,
    }
}
