// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    using System.Collections.Generic;

    internal class FileEnumerator : IEnumBackgroundCopyFiles
    {
        private readonly List<CopyFile> _files;
        private int _next;

        public FileEnumerator(List<CopyFile> files)
        {
            _files = files;
        }

        public void Next(uint count, out IBackgroundCopyFile file, out uint fetched)
        {
            // The interop hands back one file per call, whatever the count.
            file = _next < _files.Count ? _files[_next++] : null;
            fetched = file == null ? 0u : 1u;
        }

        public void Reset()
        {
            _next = 0;
        }

        public void GetCount(out uint count)
        {
            count = (uint)_files.Count;
        }
    }
}
