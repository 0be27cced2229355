using System;
using System.IO;

namespace MineRex.Data
{
    /// <summary>Найденный на диске пак: манифест, откуда взялся и где лежит.</summary>
    public sealed class ContentPack
    {
        private string _hash;
        /// <summary>
        /// The hash is not computed here; the Hash property computes it on first access and keeps
        /// it.
        /// </summary>
        public ContentPack(PackManifest manifest, string folder, ContentSource source)
        {
            Manifest = manifest;
            Folder = folder;
            Source = source;
        }

        public PackManifest Manifest { get; }
        public string Folder { get; }
        public ContentSource Source { get; }

        public string Id => Manifest.Id;
        public string Type => Manifest.Type;

        /// <summary>Полный путь к игровому файлу пака (json/zip). Все нужные лежат в той же папке пака.</summary>
        public string MainFile => Path.Combine(Folder, Manifest.Files[0]);

        public string Hash
        {
            get
            {
                // A missing file caches an empty string, so later reads do not retry and never
                // match a real host hash.
                if (_hash == null)
                    _hash = PackHash.Compute(Folder, Manifest) ?? string.Empty;
                return _hash;
            }
        }
    }
}
