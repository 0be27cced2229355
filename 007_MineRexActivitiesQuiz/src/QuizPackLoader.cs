/*
 * Reads one pack folder: manifest.json, then the questions file named first in the manifest, then
 * validation with a callback that checks names against files in the folder. Each failure appends a
 * message to the caller's list and returns null. A pack is returned only when parsing and
 * validation produced no errors. LoadBuiltIn applies this to each built-in subfolder.
 */
using System.Collections.Generic;
using System.IO;
using MineRex.Core;
using MineRex.Data;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Чтение готового пака: манифест и файл вопросов — первый файл,
    /// указанный в манифесте.
    /// </summary>
    public static class QuizPackLoader
    {
        /// <summary>Встроенные паки игры — папка <c>Content/quiz/&lt;id пака&gt;/</c>.</summary>
        public static string BuiltInFolder =>
            Path.Combine(StreamingAssets.EffectiveRoot, "Content", "quiz");

        /// <returns>Пак, или <c>null</c> — при ошибках: <paramref name="errors"/> дополняется.</returns>
        public static QuizPack Load(string folder, List<string> errors)
        {
            string manifestPath = Path.Combine(folder, "manifest.json");
            if (!File.Exists(manifestPath))
            {
                errors.Add(folder + ": нет manifest.json");
                return null;
            }

            // The manifest parser reports its own problems into the same list.
            PackManifest manifest = PackManifest.Parse(File.ReadAllText(manifestPath), errors);
            if (manifest == null)
            {
                return null;
            }

            // Folders holding packs of another type are rejected here, with the types named in the
            // message.
            if (manifest.Type != QuizPack.PackType)
            {
                errors.Add(manifest.Id + ": это пак типа «" + manifest.Type + "», а не «" + QuizPack.PackType + "»");
                return null;
            }

            string questionsFile = manifest.Files[0];
            string questionsPath = Path.Combine(folder, questionsFile);
            if (!File.Exists(questionsPath))
            {
                errors.Add(manifest.Id + ": нет файла вопросов " + questionsFile);
                return null;
            }

            QuizPack pack = QuizPackParser.Parse(File.ReadAllText(questionsPath), questionsFile, errors);
            if (pack == null)
            {
                return null;
            }

            // Manifest and folder are set before validation and are not part of the questions
            // JSON.
            pack.Manifest = manifest;
            pack.Folder = folder;

            // The validator only gets this callback, which tests whether a given name exists as a
            // file in this pack folder.
            var validationErrors = QuizPackValidator.Validate(
                pack,
                file => File.Exists(Path.Combine(folder, file)));
            foreach (string validationError in validationErrors)
            {
                errors.Add(manifest.Id + ": " + validationError);
            }

            // Validation messages are kept even though the pack is discarded.
            return validationErrors.Count == 0 ? pack : null;
        }

        /// <summary>Все валидные паки из встроенных. Битые — в <paramref name="errors"/>.</summary>
        public static List<QuizPack> LoadBuiltIn(List<string> errors)
        {
            var result = new List<QuizPack>();
            if (!Directory.Exists(BuiltInFolder))
            {
                return result;
            }

            // Unlike the library's scan, folders are taken in the order the file system returns
            // them.
            foreach (string folder in Directory.GetDirectories(BuiltInFolder))
            {
                QuizPack pack = Load(folder, errors);
                if (pack != null)
                {
                    result.Add(pack);
                }
            }

            return result;
        }
    }
}
