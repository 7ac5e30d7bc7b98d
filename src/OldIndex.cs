using System;
using System.Collections.Generic;
using System.IO;

namespace CyveVo.Launcher
{
    // The files and chunks of verified local builds, the sources an install reuses: chunk hash to
    // where it lies, file sha256 to the files that have it.
    internal sealed class OldIndex
    {
        internal readonly Dictionary<string, List<ChunkSrc>> Chunks = new Dictionary<string, List<ChunkSrc>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, List<OldFile>> Files = new Dictionary<string, List<OldFile>>(StringComparer.Ordinal);

        internal void Add(LocalManifest m)
        {
            foreach (ManifestFile f in m.Doc.files)
            {
                string path = Path.Combine(m.Dir, f.path.Replace('/', '\\'));
                List<OldFile> files;
                if (!Files.TryGetValue(f.sha256, out files)) Files[f.sha256] = files = new List<OldFile>();
                files.Add(new OldFile { Path = path, Size = f.size });
                for (int i = 0; i < f.chunks.Length; i++)
                {
                    List<ChunkSrc> list;
                    if (!Chunks.TryGetValue(f.chunks[i], out list)) Chunks[f.chunks[i]] = list = new List<ChunkSrc>();
                    // At most four sources per chunk, as the engine keeps for its own.
                    if (list.Count < 4) list.Add(new ChunkSrc { Path = path, Offset = (long)i * Paths.ChunkSize });
                }
            }
        }
    }
}
