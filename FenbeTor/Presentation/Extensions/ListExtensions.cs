/*
 * Returns the element next to a given item in a list: the one after it, or the one before it when
 * the item is last. It returns null when the item is missing or the list has a single element.
 */
using System.Collections.Generic;

namespace FenbeTor.Presentation.Extensions
{
    public static class ListExtensions
    {
        public static T ChooseItemNeighbour<T>(this IList<T> list, T item)  where T: class
        {
            var count = list.Count;

            if (count == 1)
            {
                //can't choose last item
                return null;
            }

            var itemIndex = list.IndexOf(item);

            if (itemIndex < 0)
            {
                return null;
            }

            // Example: in [a, b, c], b gives c and c gives b. With count 1 this line is never
            // reached, so the index stays in range.
            var neighbourIndex = itemIndex == count - 1 ? itemIndex - 1 : itemIndex + 1;

            return list[neighbourIndex];
        }
    }
}
