/*
 * Checks and loads pack images and sounds from local files through Unity web requests. Resolve
 * turns a manifest-style relative path into an absolute one. CheckImage and CheckAudio refuse
 * missing, wrongly typed or oversized files with a readable message. LoadImage and LoadAudio are
 * coroutines that run the check first, then call done with either the loaded object and a null
 * reason or null and a reason. They advance only when a coroutine runner drives them.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace MineRex.Data
{
    /// <summary>
    /// Картинки и звуки пака: общий для всех типов загрузчик и разборчивые ошибки.
    /// Размер файла проверяется до загрузки.
    /// </summary>
    public static class PackMediaLoader
    {
        /// <summary>Потолок размера файла картинки.</summary>
        public const long MaxImageBytes = 4L * 1024 * 1024;

        /// <summary>Потолок размера файла звука в поле.</summary>
        public const long MaxAudioBytes = 10L * 1024 * 1024;

        /// <summary>
        /// Compared against the extension after ToLowerInvariant, so only lowercase forms are
        /// listed.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };

        /// <summary>Путь из пака собирается по тем же ограничениям, что и имя файла в манифесте: внутри папки пака, без «..» и полных путей.</summary>
        public static string Resolve(string packFolder, string relative)
        {
            // Returns null for a missing folder or for a path that IsInsidePack refuses (empty,
            // rooted, containing a colon or a «..» segment); otherwise the combined path is
            // normalised to a full path.
            if (string.IsNullOrEmpty(packFolder) || !PackManifest.IsInsidePack(relative)) return null;
            return Path.GetFullPath(Path.Combine(packFolder, relative));
        }

        public static AudioType AudioTypeOf(string path)
        {
            // The extension is lowercased, so «.OGG» matches; a null path gives a null extension,
            // which falls to UNKNOWN.
            switch (Path.GetExtension(path)?.ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        /// <summary>null если картинку можно грузить, иначе понятная причина отказа.</summary>
        public static string CheckImage(string path)
        {
            // The message keeps the full path so the missing location can be seen.
            if (path == null || !File.Exists(path)) return "нет файла картинки " + path;
            // Only the extension is checked, so «photo.JPEG» passes, while a PNG named «.gif» is
            // refused.
            if (Array.IndexOf(ImageExtensions, Path.GetExtension(path).ToLowerInvariant()) < 0) return "картинка должна быть PNG или JPG: " + Path.GetFileName(path);
            // The size comes from file metadata before any load; the limit is shown in whole MB,
            // here 4.
            if (new FileInfo(path).Length > MaxImageBytes) return string.Format("картинка больше {0} МБ: {1}", MaxImageBytes / (1024 * 1024), Path.GetFileName(path));
            return null;
        }

        /// <summary>null если звук можно грузить, иначе понятная причина отказа.</summary>
        public static string CheckAudio(string path)
        {
            if (path == null || !File.Exists(path)) return "нет файла звука " + path;
            // Reuses AudioTypeOf, so the accepted extensions are exactly those mapped there.
            if (AudioTypeOf(path) == AudioType.UNKNOWN) return "звук должен быть OGG, WAV или MP3: " + Path.GetFileName(path);
            if (new FileInfo(path).Length > MaxAudioBytes) return string.Format("звук больше {0} МБ: {1}", MaxAudioBytes / (1024 * 1024), Path.GetFileName(path));
            return null;
        }

        /// <summary>done получает картинку или причину отказа.</summary>
        public static IEnumerator LoadImage(string path, Action<Texture2D, string> done)
        {
            // A refused file never reaches a web request; done receives the reason immediately.
            string refusal = CheckImage(path);
            if (refusal != null) { done(null, refusal); yield break; }

            // new Uri(path).AbsoluteUri turns an absolute local path into the file URI the request
            // needs; passing true asks for a texture whose pixels are not kept readable on the
            // CPU.
            using (var request = UnityWebRequestTexture.GetTexture(new Uri(path).AbsoluteUri, true))
            {
                // Yielding the send operation suspends the coroutine until the request completes.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    done(null, "картинка не загрузилась (" + request.error + "): " + Path.GetFileName(path));
                    yield break;
                }
                // The file name is used as the texture name; Clamp keeps edge sampling from
                // wrapping to the opposite side.
                Texture2D texture = DownloadHandlerTexture.GetContent(request);
                texture.name = Path.GetFileName(path);
                texture.wrapMode = TextureWrapMode.Clamp;
                done(texture, null);
            }
        }

        /// <summary>done получает клип или причину отказа.</summary>
        public static IEnumerator LoadAudio(string path, Action<AudioClip, string> done)
        {
            string refusal = CheckAudio(path);
            if (refusal != null) { done(null, refusal); yield break; }

            // The decoder type comes from the extension that CheckAudio has already accepted.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioTypeOf(path)))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    done(null, "звук не загрузился (" + request.error + "): " + Path.GetFileName(path));
                    yield break;
                }
                // The clip is named after its file, and done is called before the request is
                // disposed.
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                clip.name = Path.GetFileName(path);
                done(clip, null);
            }
        }
    }
}
