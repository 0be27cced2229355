/*
 * Static helpers that turn a pack-relative name into a full path kept inside a root folder, load
 * PNG/JPG bytes into a texture, and check a sound file's extension and size before it is streamed.
 * QuizMedia and QuizMediaTransfer both use Resolve, so their reads and cache writes stay inside
 * their roots. Missing files, oversize files and unsupported formats come back as messages in an
 * out parameter rather than as exceptions.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Картинки и звуки вопросов: картинка — PNG/JPG, звук — OGG/WAV/MP3.
    /// </summary>
    public static class QuizMediaLoader
    {
        /// <summary>
        /// Pictures over 4 MB are refused before any bytes are read.
        /// </summary>
        public const long MaxImageBytes = 4L * 1024 * 1024;
        /// <summary>
        /// The audio limit is 10 MB.
        /// </summary>
        public const long MaxAudioBytes = 10L * 1024 * 1024;

        /// <summary>Путь к файлу из вопросника, или <c>null</c>, если он вне папки
        /// пака — <c>../../Windows/...</c> в вопроснике не должен ничего читать.</summary>
        public static string Resolve(string packFolder, string relative)
        {
            if (string.IsNullOrWhiteSpace(packFolder) || string.IsNullOrWhiteSpace(relative))
            {
                return null;
            }

            // Both paths are normalised first, so ".." segments are collapsed before the check.
            string root = Path.GetFullPath(packFolder);
            string file = Path.GetFullPath(Path.Combine(root, relative));
            // The trailing separator keeps a sibling such as "packs/p10" from passing as inside
            // "packs/p1". Example: root "packs/p1" with "../p2/x.png" resolves to "packs/p2/x.png"
            // and returns null.
            string boundary = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;
            return file.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) ? file : null;
        }

        /// <remarks>Читаем байты сами: путь pack-а бывает с кириллицей, а
        /// <c>file://</c>-адрес время от времени его не принимал.</remarks>
        public static Texture2D LoadTexture(string path, out string error)
        {
            error = null;
            if (path == null || !File.Exists(path))
            {
                error = "нет файла картинки " + path;
                return null;
            }

            if (new FileInfo(path).Length > MaxImageBytes)
            {
                error = $"картинка больше {MaxImageBytes / 1024 / 1024} МБ: {path}";
                return null;
            }

            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false)
            {
                name = Path.GetFileName(path),
                wrapMode = TextureWrapMode.Clamp,
            };

            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                // Destroy only works in play mode, so editor and test callers need
                // DestroyImmediate.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(texture);
                }

                error = "не картинка (нужен PNG или JPG): " + path;
                return null;
            }

            return texture;
        }

        public static AudioType AudioTypeFor(string path)
        {
            // The extension is lowercased, so ".MP3" is accepted too. A path without an extension
            // maps to UNKNOWN.
            switch (Path.GetExtension(path)?.ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        /// <summary>
        /// Checks run in order: existence, then a known audio type, then size. The first failure
        /// sets the message.
        /// </summary>
        public static bool CanLoadAudio(string path, out string error)
        {
            error = null;
            if (path == null || !File.Exists(path))
            {
                error = "нет файла звука " + path;
                return false;
            }

            if (AudioTypeFor(path) == AudioType.UNKNOWN)
            {
                error = "звук должен быть OGG, WAV или MP3: " + path;
                return false;
            }

            if (new FileInfo(path).Length > MaxAudioBytes)
            {
                error = $"звук больше {MaxAudioBytes / 1024 / 1024} МБ: {path}";
                return false;
            }

            return true;
        }
    }
}
