/*
 * Indexes content packs by walking each source root two levels deep (root/type folder/pack
 * folder), parsing and validating each pack's manifest.json, and keeping at most one pack per id.
 * Pack files are only checked for existence, never read. Rescan clears and rebuilds the pack list
 * together with Errors and Warnings. GetOrCreate builds an instance from DefaultSources, scans it
 * once and registers it in ServiceLocator. Sources are scanned in list order and a later duplicate
 * id is skipped, so an earlier source wins a collision: with the defaults, built-in over Mods over
 * received packs.
 */
using System.Collections.Generic;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Data
{
    /// <summary>
    /// Индекс паков: встроенные, из Mods и присланные с хоста. Только ищет манифесты — файлы паков
    /// сами не грузит; обработчики берут готовый список по типу.
    /// Очерёдность источников — в «Моды (Data.html)».
    /// </summary>
    public sealed class ContentRegistry
    {
        /// <summary>
        /// Prepended to every log line written by Rescan.
        /// </summary>
        public const string LogPrefix = "[Content] ";

        /// <summary>
        /// Source names appear at the start of each error and warning and in duplicate-id warnings.
        /// </summary>
        public const string BuiltInName = "встроенные";
        public const string ModsName = "моды";
        public const string ReceivedName = "от хоста";

        /// <summary>
        /// List order is scan order, which decides which pack keeps a duplicate id.
        /// </summary>
        private readonly List<ContentSource> _sources;
        private readonly List<ContentPack> _packs = new List<ContentPack>();

        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        public ContentRegistry(System.Collections.Generic.IEnumerable<ContentSource> sources)
        {
            // Copying once enumerates a lazy sequence such as DefaultSources a single time and
            // fixes its order.
            _sources = new List<ContentSource>(sources);
        }

        /// <summary>Сюда складываются паки, присланные с хоста.</summary>
        public static string ReceivedRoot => System.IO.Path.Combine(Application.persistentDataPath, "Cache", "packs");

        /// <summary>
        /// The order of the yields sets source priority, since the first pack seen with an id wins.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ContentSource> DefaultSources()
        {
            yield return new ContentSource(BuiltInName, System.IO.Path.Combine(StreamingAssets.EffectiveRoot, "Content"));
            yield return new ContentSource(ModsName, System.IO.Path.Combine(Application.persistentDataPath, "Mods"));
            yield return new ContentSource(ReceivedName, ReceivedRoot);
        }

        public IReadOnlyList<ContentSource> Sources => _sources;
        public IReadOnlyList<ContentPack> Packs => _packs;

        /// <summary>
        /// Only the first call scans the disk; later calls return the registered instance as is, so
        /// newly added packs appear only after Rescan.
        /// </summary>
        public static ContentRegistry GetOrCreate()
        {
            if (!ServiceLocator.TryGet<ContentRegistry>(out ContentRegistry registry))
            {
                registry = new ContentRegistry(DefaultSources());
                registry.Rescan();
                ServiceLocator.Register(registry);
            }
            return registry;
        }

        public bool TryGet(string id, out ContentPack pack)
        {
            // Linear search returning the first match; ScanPack rejects repeated ids, so at most
            // one pack can match.
            pack = _packs.Find(p => p.Id == id);
            return pack != null;
        }

        /// <summary>
        /// Exact comparison against the manifest's type, not the folder the pack was found in.
        /// </summary>
        public List<ContentPack> GetByType(string type) => _packs.FindAll(p => p.Type == type);

        /// <summary>
        /// Собирает список заново.
        /// </summary>
        public void Rescan()
        {
            // Clearing first also empties what TryGet sees, so the duplicate check in ScanPack
            // compares only against packs from this scan.
            _packs.Clear();
            Errors.Clear();
            Warnings.Clear();

            foreach (ContentSource source in _sources)
                ScanSource(source);

            Debug.Log($"{LogPrefix}паков: {_packs.Count}, ошибок: {Errors.Count}, предупреждений: {Warnings.Count}.");
            foreach (string warning in Warnings) Debug.LogWarning($"{LogPrefix}{warning}");
            foreach (string error in Errors) Debug.LogWarning($"{LogPrefix}{error}");
        }

        private void ScanSource(ContentSource source)
        {
            // A missing or unset root is skipped without any warning.
            if (string.IsNullOrEmpty(source.Root) || !System.IO.Directory.Exists(source.Root)) return;

            // Case-insensitive sorting fixes the visiting order whatever the file system returns,
            // so the same pack wins a duplicate id within one source on every run.
            foreach (string folder in Sorted(System.IO.Directory.GetDirectories(source.Root)))
            {
                // The folder name is the expected type; it is only compared with the manifest,
                // never used in place of it.
                string folderType = System.IO.Path.GetFileName(folder);
                foreach (string pack in Sorted(System.IO.Directory.GetDirectories(folder)))
                    ScanPack(source, folderType, pack);
            }
        }

        private void ScanPack(ContentSource source, string folderType, string folder)
        {
            string where = $"{source.Name}: {folderType}/{System.IO.Path.GetFileName(folder)}";
            string manifestPath = System.IO.Path.Combine(folder, PackManifest.FileName);
            // A folder without a manifest is only a warning; nothing from it is registered.
            if (!System.IO.File.Exists(manifestPath))
            {
                Warnings.Add($"{where}: нет {PackManifest.FileName} — пропущена");
                return;
            }

            var errors = new List<string>();
            PackManifest manifest;
            try
            {
                // Parse appends its messages to the local list and returns null if any check
                // failed.
                manifest = PackManifest.Parse(System.IO.File.ReadAllText(manifestPath), errors);
            }
            catch (System.IO.IOException e)
            {
                Errors.Add($"{where}: не читается ({e.Message})");
                return;
            }

            // A null manifest means validation failed, and every collected reason is copied out
            // with the location.
            if (manifest == null)
            {
                foreach (string error in errors) Errors.Add($"{where}: {error}");
                return;
            }

            // Every listed file is checked, so all missing ones are reported together rather than
            // only the first.
            foreach (string file in manifest.Files)
                if (!System.IO.File.Exists(System.IO.Path.Combine(folder, file)))
                    errors.Add($"нет файла «{file}» из files");

            if (errors.Count > 0)
            {
                foreach (string error in errors) Errors.Add($"{where} ({manifest.Id}): {error}");
                return;
            }

            // A mismatch only warns; the pack is still registered, and GetByType finds it under
            // the manifest's type.
            if (manifest.Type != folderType)
                Warnings.Add($"{where}: пак типа «{manifest.Type}» лежит в папке «{folderType}» — зарегистрирован как «{manifest.Type}»");

            // The first registered pack keeps the id; this one is dropped with a warning naming
            // where the other came from.
            if (TryGet(manifest.Id, out ContentPack taken))
            {
                Warnings.Add($"{where}: id «{manifest.Id}» уже занят ({taken.Source.Name}: {taken.Folder}) — этот пропущен");
                return;
            }

            _packs.Add(new ContentPack(manifest, folder, source));
        }

        /// <summary>
        /// Sorts the given array in place and returns that same array.
        /// </summary>
        private static string[] Sorted(string[] paths)
        {
            System.Array.Sort(paths, System.StringComparer.OrdinalIgnoreCase);
            return paths;
        }
    }

    /// <summary>Корень с паками; имя считается типом паков, которые внутри.</summary>
    public sealed class ContentSource
    {
        /// <summary>
        /// The name labels messages; the root is the folder whose subfolders are pack types.
        /// </summary>
        public ContentSource(string name, string root)
        {
            Name = name;
            Root = root;
        }

        public string Name { get; }
        public string Root { get; }
    }
}
