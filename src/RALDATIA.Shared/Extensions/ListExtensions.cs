namespace RALDATIA.Shared.Extensions;

public static class ListExtensions
{
    /// <summary>
    /// Adds the value unless the list already holds it.
    /// </summary>
    public static void TryAdd(this List<string> list, string value)
    {
        if (!list.Contains(value))
        {
            list.Add(value);
        }
    }

    public static void TryAddRange(this List<string> list, IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            list.TryAdd(value);
        }
    }
}
