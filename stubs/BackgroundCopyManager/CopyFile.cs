// Stand-in for the Windows BITS 3.0 COM interop (BackgroundCopyManager): jobs download over HTTP/HTTPS on a worker thread.
namespace BackgroundCopyManager
{
    internal class CopyFile : IBackgroundCopyFile3
    {
        public readonly string RemoteName;
        public readonly string LocalName;
        public readonly string TemporaryName;

        /// <summary>
        /// -1 until the server has given the size.
        /// </summary>
        public long BytesTotal = -1;
        public long BytesTransferred;

        /// <summary>
        /// The temporary file holds the whole remote file.
        /// </summary>
        public bool Done;

        public CopyFile(string remoteName, string localName, string temporaryName)
        {
            RemoteName = remoteName;
            LocalName = localName;
            TemporaryName = temporaryName;
        }

        public void GetLocalName(ref string name)
        {
            name = LocalName;
        }

        public void GetRemoteName(ref string name)
        {
            name = RemoteName;
        }

        public void GetTemporaryName(ref string name)
        {
            name = TemporaryName;
        }
    }
}
