/*
 * Predicate-based lookup and removal helpers for ObservableCollection, scanning by index.
 */
using System.Collections.ObjectModel;

namespace PriveRex.Utilities;

public static class ObservableCollectionExtensions
{
    public static int IndexOf<T>(this ObservableCollection<T> collection, Predicate<T> match)
    {
        // Stays -1 when nothing matches; otherwise holds the first matching index.
        var index = -1;

        for (var i = 0; i < collection.Count; i++) {
            if (match.Invoke(collection[i]))
            {
                index = i;
                break;
            }
        }

        return index;
    }

    public static bool Exists<T>(this ObservableCollection<T> collection, Predicate<T> match)
    {
        for (var i = 0; i < collection.Count; i++)
        {
            if (match.Invoke(collection[i]))
            {
                return true;
            }
        }

        return false;
    }

    public static void Remove<T>(this ObservableCollection<T> collection, Predicate<T> match)
    {
        // Walking backwards keeps unvisited indexes stable after RemoveAt; for [a, b, b] removing
        // b, index 2 then 1 go and a remains. Each removal raises its own change notification.
        for (var i = collection.Count - 1; i >= 0; i--)
        {
            if (match.Invoke(collection[i]))
            {
                collection.RemoveAt(i);
            }
        }
    }
}
