// Stand-in for Castle.Components.Pagination: one page of a collection, enumerable in a view (#foreach($i in $saved)).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Castle.Components.Pagination
{
    public interface IPaginatedPage : IEnumerable
    {
        int CurrentPageIndex { get; }
        int PageSize { get; }
        int TotalItems { get; }
        int TotalPages { get; }
        int CurrentPageSize { get; }
        int FirstItemIndex { get; }
        int LastItemIndex { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
        int PreviousPageIndex { get; }
        int NextPageIndex { get; }
        bool HasPage(int pageIndex);
    }

    public interface IPaginatedPage<T> : IPaginatedPage, IEnumerable<T> { }

    internal class Page<T> : IPaginatedPage<T>
    {
        private readonly List<T> _items;

        /// <summary>currentPage is 1-based and kept within 1..TotalPages.</summary>
        public Page(ICollection<T> source, int currentPage, int pageSize)
        {
            PageSize = Math.Max(1, pageSize);
            TotalItems = source.Count;
            TotalPages = Math.Max(1, (TotalItems + PageSize - 1) / PageSize);
            CurrentPageIndex = Math.Min(Math.Max(1, currentPage), TotalPages);
            _items = source.Skip((CurrentPageIndex - 1) * PageSize).Take(PageSize).ToList();
        }

        public int CurrentPageIndex { get; }
        public int PageSize { get; }
        public int TotalItems { get; }
        public int TotalPages { get; }
        public int CurrentPageSize { get { return _items.Count; } }
        public int FirstItemIndex { get { return _items.Count == 0 ? 0 : (CurrentPageIndex - 1) * PageSize + 1; } }
        public int LastItemIndex { get { return FirstItemIndex + _items.Count - (_items.Count == 0 ? 0 : 1); } }
        public bool HasPreviousPage { get { return CurrentPageIndex > 1; } }
        public bool HasNextPage { get { return CurrentPageIndex < TotalPages; } }
        public int PreviousPageIndex { get { return Math.Max(1, CurrentPageIndex - 1); } }
        public int NextPageIndex { get { return Math.Min(TotalPages, CurrentPageIndex + 1); } }
        public bool HasPage(int pageIndex) { return pageIndex >= 1 && pageIndex <= TotalPages; }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
