using System;
using System.IO;

namespace CyveVo.Launcher
{
    // The open target files of one fill. The reuse loop and the four download workers write
    // through it at once; each file has its own lock, and a file whose last pending chunk is
    // written is flushed to disk and closed.
    internal sealed class FileWriters : IDisposable
    {
        private readonly string[] _targets;
        private readonly int[] _pending;
        private readonly FileStream[] _open;
        private readonly object[] _locks;

        internal FileWriters(string[] targets, int[] pending)
        {
            _targets = targets;
            _pending = pending;
            _open = new FileStream[targets.Length];
            _locks = new object[targets.Length];
            for (int i = 0; i < _locks.Length; i++) _locks[i] = new object();
        }

        internal void Write(int file, long offset, byte[] data, int len)
        {
            lock (_locks[file])
            {
                FileStream fs = _open[file];
                if (fs == null)
                    _open[file] = fs = new FileStream(_targets[file], FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Delete, 1);
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Write(data, 0, len);
                if (--_pending[file] > 0) return;
                fs.Flush(true);
                fs.Dispose();
                _open[file] = null;
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < _open.Length; i++)
                lock (_locks[i])
                {
                    if (_open[i] == null) continue;
                    try { _open[i].Dispose(); } catch (IOException) { }
                    _open[i] = null;
                }
        }
    }
}
