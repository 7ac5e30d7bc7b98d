using System;
using System.IO;

namespace CyveVo.Launcher
{
    internal sealed class SourceReader : IDisposable
    {
        // Scratch buffer for the block just read. Fixed at 1 MiB; a request
        // larger than that fails and returns null.
        private readonly byte[] _buf = new byte[1024 * 1024];
        private string _path;
        private FileStream _fs;

        /// <summary>
        /// Read exactly <paramref name="len"/> bytes at <paramref name="offset"/>
        /// from the source file into the shared buffer. The file stays open
        /// between calls as long as the same path is requested.
        /// Returns null on any I/O problem (source file missing, unreadable
        /// or truncated).
        /// </summary>
        internal byte[] Read(string path, long offset, int len)
        {
            try
            {
                // Paths are compared case-insensitively, so the same file named in a different
                // case keeps the open handle. A buffer size of 1 below keeps FileStream from
                // serving stale cached bytes.
                if (_fs == null || !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
                {
                    Close();
                    // FileShare.Write|Delete: never fail an open over another
                    // writer being active.
                    _fs = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete,
                        1);
                    _path = path;
                }
                if (offset + len > _fs.Length)
                {
                    // The requested range lies past the end of the file —
                    // treat as unusable rather than return a short buffer.
                    return null;
                }
                _fs.Seek(offset, SeekOrigin.Begin);
                int got = 0;
                while (got < len)
                {
                    int r = _fs.Read(_buf, got, len - got);
                    // Other writers may shrink the file after the length check. A zero-byte read
                    // then means the range was cut short.
                    if (r <= 0)
                    {
                        return null;
                    }
                    got += r;
                }
                // The same shared buffer is returned on every call, so only its first len bytes
                // belong to this read. The next Read overwrites them, so callers must copy the
                // data first.
                return _buf;
            }
            catch (Exception)
            {
                // Dropping the stream makes the next call reopen the file.
                Close();
                return null;
            }
        }

        private void Close()
        {
            if (_fs != null)
            {
                try { _fs.Dispose(); } catch (Exception) { }
            }
            _fs = null;
            _path = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
