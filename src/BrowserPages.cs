/*
 * Cyclic index stepping for a browser list, either item by item or a page of 12 at a time.
 */
using System;

namespace MarkYourGear
{
    internal static class BrowserPages
    {
        internal const int PerPage = 12;

        internal static int Move(int index, int step, int count)
        {
            // The second modulo keeps negative steps in range. Index 0, step -1, count 5 gives (-1
            // + 5) % 5 = 4.
            return count <= 0 ? 0 : ((index + step) % count + count) % count;
        }

        internal static int MovePage(int index, int step, int count)
        {
            // The slot within the page is kept and clamped to the last item. With count 26 (3
            // pages), index 11 and step -1 land on page 2, so 24 + 11 = 35 becomes 25.
            if (count <= 0) return 0;
            int pages = (count + PerPage - 1) / PerPage;
            int page = Move(index / PerPage, step, pages);
            return Math.Min(count - 1, page * PerPage + index % PerPage);
        }
    }
}
