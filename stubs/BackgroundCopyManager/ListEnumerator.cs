// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System.Collections;

    /// <summary>
    /// Enumerates a snapshot of jobs (EnumJobs) or of a job's files (EnumFiles).
    /// </summary>
    internal class ListEnumerator : IEnumBackgroundCopyJobs, IEnumBackgroundCopyFiles
    {
        private readonly IList _items;
        private int _next;

        public ListEnumerator(IList items)
        {
            _items = items;
        }

        public void Next(uint count, out IBackgroundCopyJob job, out uint fetched)
        {
            job = (IBackgroundCopyJob)Take(out fetched);
        }

        public void Next(uint count, out IBackgroundCopyFile file, out uint fetched)
        {
            file = (IBackgroundCopyFile)Take(out fetched);
        }

        /// <summary>
        /// The interop hands back one item per call, whatever the count.
        /// </summary>
        private object Take(out uint fetched)
        {
            object item = _next < _items.Count ? _items[_next++] : null;
            fetched = item == null ? 0u : 1u;
            return item;
        }

        public void Reset()
        {
            _next = 0;
        }

        public void GetCount(out uint count)
        {
            count = (uint)_items.Count;
        }
    }
}
