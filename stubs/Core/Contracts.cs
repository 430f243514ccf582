// Stand-in for the maker's Core.Contracts library: paged requests and paged results.
namespace Core.Contracts;

public interface IPageableRequest
{
    uint Page { get; }
    uint PageCount { get; }
    uint MinPageCount { get; }
    uint MaxPageCount { get; }
    uint DefaultPageCount { get; }
}

public static class PageableRequestExtensions
{
    public static (uint Page, uint PageCount) GetNormalizedValues(this IPageableRequest request) =>
        (request.Page, request.PageCount == 0
            ? request.DefaultPageCount
            : Math.Clamp(request.PageCount, request.MinPageCount, request.MaxPageCount));
}

public interface IPageableReadOnlyCollection<out T>
{
    int TotalCount { get; }
    IReadOnlyCollection<T> Items { get; }
}

public class PageableReadOnlyCollection<T> : IPageableReadOnlyCollection<T>
{
    public PageableReadOnlyCollection() : this(0, [])
    {
    }

    public PageableReadOnlyCollection(int totalCount, IEnumerable<T> items)
    {
        TotalCount = totalCount;
        Items = items.ToArray();
    }

    public int TotalCount { get; }
    public IReadOnlyCollection<T> Items { get; }
}
