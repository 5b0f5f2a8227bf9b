/*
 * Orders NAS file listings by a named field, falling back to the name for any unrecognized field
 * and breaking ties by path so equal keys still get a fixed order.
 */
namespace NasDesk;

internal sealed record FileListSort(string Field, bool Descending)
{
    internal static readonly FileListSort Default = new("name", false);
    internal string Direction => Descending ? "desc" : "asc";

    internal IEnumerable<NasFile> Apply(IEnumerable<NasFile> source)
    {
        IOrderedEnumerable<NasFile> ordered = Field switch
        {
            "size" => Order(f => f.Size),
            "type" => Order(f => f.Kind),
            "mtime" => Order(f => f.Modified),
            "crtime" => Order(f => f.Created),
            "atime" => Order(f => f.Accessed),
            "ctime" => Order(f => f.MetadataChanged),
            _ => Order(f => f.Name)
        };
        // The path tie-breaker is ascending even when Descending is set.
        return ordered.ThenBy(f => f.Path, StringComparer.Ordinal);

        IOrderedEnumerable<NasFile> Order<T>(Func<NasFile, T> key) =>
            Descending ? source.OrderByDescending(key) : source.OrderBy(key);
    }
}
