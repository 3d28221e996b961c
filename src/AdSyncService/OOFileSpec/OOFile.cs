using System.IO;

namespace AdSyncService.OOFileSpec
{
    /// <summary>
    /// A file read whole when constructed; Data gives its bytes as they are.
    /// </summary>
    public class OOFile
    {
        private readonly byte[] _bytes;

        public OOFile(string path)
        {
            _bytes = File.ReadAllBytes(path);
        }

        public Stream Data
        {
            get { return new MemoryStream(_bytes, false); }
        }
    }
}
