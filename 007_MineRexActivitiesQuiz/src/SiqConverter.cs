/*
 * Converts a SIGame .siq zip archive into a native quiz pack folder. Convert opens the archive and
 * parses content.xml, then Build walks rounds, themes and questions into a QuizPack. Each question
 * is read from either the older scenario layout or the newer params layout, and ApplyType then
 * sets its kind. Media that passes the checks is only registered in a shared Context while the
 * model is built. Only after Build succeeds is the output folder wiped, the media copied and
 * manifest.json and questions.json written. Skipped content goes into the caller's warnings list,
 * and fatal problems go into errors with a false return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MineRex.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Читает пак «Своей игры» (&lt;имя&gt;.siq — обычный zip с content.xml и
    /// медиа) и складывает его папкой в формате нашего родного пака.
    ///
    /// Всё, что умещается в модель вопроса (цена, ответ, комментарий, кот,
    /// аукцион, без риска, картинка, звук), конвертируется; вместо видео и
    /// неподдержанных файлов в текст вопроса пишется пометка.
    /// </summary>
    public static class SiqConverter
    {
        public const string Extension = ".siq";

        /// <summary>
        /// Id пака строится из содержимого, а не из имени файла: первые
        /// шесть байт SHA-1.
        /// </summary>
        public const string IdPrefix = "sigame.";

        private const string ContentFile = "content.xml";
        private const string QuestionsFile = "questions.json";
        private const string MediaFolder = "media";

        private const string VideoSkipped = "(здесь в паке видео — игра его пока не показывает)";
        /// <summary>
        /// {0} is filled with the media file name or the item's value, so the player sees what was
        /// left out.
        /// </summary>
        private const string MediaSkipped = "(здесь в паке файл {0} — игра его не показывает)";
        private const string NoText = "(вопрос без текста)";

        /// <summary>
        /// Matched against the lowercased extension, so "PHOTO.PNG" passes while ".gif" or ".bmp"
        /// is rejected by AddMedia.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };
        private static readonly string[] AudioExtensions = { ".mp3", ".ogg", ".wav" };

        /// <summary>
        /// Null properties are omitted, and the converter added in the static constructor writes
        /// enums as names, using EnumMember values such as "cat".
        /// </summary>
        private static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        };

        static SiqConverter()
        {
            WriteSettings.Converters.Add(new StringEnumConverter());
        }

        /// <summary>
        /// Id без распаковки архива.
        /// </summary>
        public static string PackIdFor(string siqPath)
        {
            // The whole archive file is hashed, so the same bytes under another file name give the
            // same id. Six bytes as two lowercase hex digits each make 12 characters, for example
            // "sigame.0a1b2c3d4e5f".
            using (var sha = SHA1.Create())
            using (var stream = File.OpenRead(siqPath))
            {
                var hash = sha.ComputeHash(stream);
                var builder = new StringBuilder();
                for (var i = 0; i < 6; i++) builder.Append(hash[i].ToString("x2"));
                return IdPrefix + builder;
            }
        }

        /// <summary>
        /// Распаковывает пак в outputFolder: manifest.json + questions.json
        /// + media/. Папка сносится и делается заново.
        /// false — это не пак или он не открылся; в errors причина для лога.
        /// </summary>
        public static bool Convert(string siqPath, string outputFolder,
            List<string> warnings, List<string> errors)
        {
            // This name prefixes every warning and error message, so log lines show which pack
            // they came from.
            var fileName = Path.GetFileName(siqPath);

            try
            {
                // The archive stays open until the end of the method, because the registered
                // MediaCopy entries are opened from it during the copy step.
                using (var zip = ZipFile.OpenRead(siqPath))
                {
                    // Only an entry at the archive root whose path is exactly "content.xml"
                    // counts, and the comparison is case-sensitive.
                    var contentEntry = zip.Entries.FirstOrDefault(
                        entry => entry.FullName == ContentFile);
                    if (contentEntry == null)
                    {
                        errors.Add(fileName + ": нет content.xml — это не пак SIGame");
                        return false;
                    }

                    XDocument document;
                    // DTDs are ignored and no resolver is set, so parsing fetches no external
                    // resource. Whitespace-only nodes are dropped.
                    var readerSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Ignore,
                        XmlResolver = null,
                        IgnoreWhitespace = true,
                    };
                    using (var stream = contentEntry.Open())
                    using (var reader = XmlReader.Create(stream, readerSettings))
                    {
                        document = XDocument.Load(reader);
                    }

                    // Build only fills Context.Media and the warnings. Nothing on disk changes
                    // until Build returns a pack.
                    var context = new Context(zip, fileName, warnings);
                    var pack = Build(document, context, errors);
                    // A failed build returns here, before the existing output folder is touched.
                    if (pack == null) return false;

                    // The old folder is deleted recursively, and media/ is created inside the new
                    // one before the copies need it.
                    if (Directory.Exists(outputFolder)) Directory.Delete(outputFolder, true);
                    Directory.CreateDirectory(Path.Combine(outputFolder, MediaFolder));

                    // Each Target is a relative path such as "media/0001.png", resolved under
                    // outputFolder.
                    foreach (var copy in context.Media)
                    {
                        using (var input = copy.Entry.Open())
                        using (var output = File.Create(Path.Combine(outputFolder, copy.Target)))
                        {
                            input.CopyTo(output);
                        }
                    }

                    var root = document.Root;
                    // The title falls back to the file name without its extension, and the
                    // language to "ru". The authors are trimmed and joined with ", ", giving an
                    // empty string when there are none.
                    var manifest = new PackManifest
                    {
                        Id = PackIdFor(siqPath),
                        Type = "quiz",
                        Version = 1,
                        Title = string.IsNullOrWhiteSpace(Attr(root, "name"))
                            ? Path.GetFileNameWithoutExtension(siqPath)
                            : Attr(root, "name"),
                        Language = string.IsNullOrWhiteSpace(Attr(root, "language"))
                            ? "ru" : Attr(root, "language"),
                        Author = string.Join(", ", Children(Child(Child(root, "info"), "authors"), "author")
                            .Select(author => author.Value.Trim())),
                        Files = new List<string> { QuestionsFile },
                    };

                    File.WriteAllText(Path.Combine(outputFolder, "manifest.json"),
                        JsonConvert.SerializeObject(manifest, WriteSettings));
                    File.WriteAllText(Path.Combine(outputFolder, QuestionsFile),
                        JsonConvert.SerializeObject(pack, WriteSettings));
                    return true;
                }
            }
            catch (InvalidDataException error)
            {
                // Each handled failure adds one error line and ends in the false return below.
                // Exception types other than these three are not caught here.
                errors.Add(fileName + ": не zip-архив (" + error.Message + ")");
            }
            catch (XmlException error)
            {
                errors.Add(fileName + ": битый content.xml (" + error.Message + ")");
            }
            catch (IOException error)
            {
                errors.Add(fileName + ": не удалось прочитать или записать (" + error.Message + ")");
            }

            return false;
        }

        /// <summary>
        /// Builds the pack model. Regular rounds are split into chunks of six themes, only the
        /// first non-empty final is kept and placed last, and null means failure with an error
        /// added.
        /// </summary>
        private static QuizPack Build(XDocument document, Context context, List<string> errors)
        {
            var package = document.Root;
            // The check uses the local name only, so a namespaced <package> root is accepted.
            if (package == null || package.Name.LocalName != "package")
            {
                errors.Add(context.FileName + ": в content.xml нет <package>");
                return null;
            }

            var pack = new QuizPack();
            QuizRound finalRound = null;

            foreach (var round in Children(Child(package, "rounds"), "round"))
            {
                // N counts the rounds already added, including split chunks. After a 13-theme
                // round becomes three rounds, the next unnamed round is "Раунд 4".
                var roundName = string.IsNullOrWhiteSpace(Attr(round, "name"))
                    ? string.Format("Раунд {0}", pack.Rounds.Count + 1)
                    : Attr(round, "name");
                // Only the exact value "final" marks a final round. Any other type, or none, is
                // treated as regular.
                var final = Attr(round, "type") == "final";
                var themes = new List<QuizTheme>();

                foreach (var theme in Children(Child(round, "themes"), "theme"))
                {
                    var converted = ConvertTheme(theme, final,
                        roundName + " → " + Attr(theme, "name"), context);
                    if (converted != null) themes.Add(converted);
                }

                // A round whose themes were all dropped is skipped, whether it is final or
                // regular.
                if (themes.Count == 0)
                {
                    context.Warnings.Add(context.FileName + ": раунд «" + roundName + "» пуст — пропущен");
                    continue;
                }

                if (final)
                {
                    // Финал в паке один.
                    if (finalRound != null)
                    {
                        context.Warnings.Add(context.FileName + ": второй финал «" + roundName + "» пропущен");
                        continue;
                    }

                    // A final round keeps at most six themes, and the extra themes are dropped
                    // without a warning.
                    finalRound = new QuizRound
                    {
                        Name = roundName,
                        Type = QuizRoundType.Final,
                        Themes = themes.Take(6).ToList(),
                    };
                    continue;
                }

                // Example: with 14 themes, the chunks starting at 0, 6 and 12 are named "Name",
                // "Name (2)" and "Name (3)", holding 6, 6 and 2 themes.
                for (var start = 0; start < themes.Count; start += 6)
                {
                    var chunkName = start == 0 ? roundName
                        : string.Format("{0} ({1})", roundName, start / 6 + 1);
                    pack.Rounds.Add(new QuizRound
                    {
                        Name = chunkName,
                        Themes = themes.Skip(start).Take(6).ToList(),
                    });
                }

                if (themes.Count > 6)
                {
                    context.Warnings.Add(string.Format(
                        "{0}: в раунде «{1}» {2} тем — разбит на части по {3}",
                        context.FileName, roundName, themes.Count, 6));
                }
            }

            // A pack with only a final round fails, because the final is not counted until it is
            // appended below.
            if (pack.Rounds.Count == 0)
            {
                errors.Add(context.FileName + ": нет ни одного обычного раунда с вопросами");
                return null;
            }

            // The final always goes after every regular round, wherever it appeared in the XML.
            if (finalRound != null) pack.Rounds.Add(finalRound);
            return pack;
        }

        /// <summary>
        /// Converts one theme. It returns null when no question survives, so Build drops the theme.
        /// </summary>
        private static QuizTheme ConvertTheme(XElement theme, bool final, string path, Context context)
        {
            var questions = new List<QuizQuestion>();
            var index = 0;

            foreach (var question in Children(Child(theme, "questions"), "question"))
            {
                // Every question element increments the index, including dropped ones, so the
                // number in a message matches the question's position in the XML.
                index++;
                var converted = ConvertQuestion(question, final,
                    string.Format("{0} → вопрос {1}", path, index), context);
                if (converted != null) questions.Add(converted);
            }

            // The limit applies to converted questions: a final theme keeps its first surviving
            // question, and a regular theme keeps up to six.
            var limit = final ? 1 : 6;
            if (questions.Count > limit)
            {
                context.Warnings.Add(string.Format("{0}: {1}: вопросов {2}, оставлено {3}",
                    context.FileName, path, questions.Count, limit));
                questions = questions.Take(limit).ToList();
            }

            if (questions.Count == 0) return null;

            var name = Attr(theme, "name");
            return new QuizTheme
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Тема" : name.Trim(),
                Questions = questions,
            };
        }

        private static QuizQuestion ConvertQuestion(XElement question, bool final, string path, Context context)
        {
            // A missing, non-numeric or overflowing price parses to 0, so a regular question
            // without a positive price is dropped without a warning.
            var price = ParseInt(Attr(question, "price"));

            // В финале цена не нужна: вопрос открывается весь, ставка
            // отдельная.
            if (!final && price <= 0) return null;

            // Answers are trimmed and empty ones discarded. The first remaining answer becomes the
            // main one, and the rest become Accept.
            var right = Children(Child(question, "right"), "answer")
                .Select(answer => answer.Value.Trim())
                .Where(answer => answer.Length > 0)
                .ToList();

            if (right.Count == 0)
            {
                context.Warnings.Add(context.FileName + ": " + path + ": нет ответа — пропущен");
                return null;
            }

            var result = new QuizQuestion
            {
                Price = final ? 0 : price,
                Answer = right[0],
                Accept = right.Skip(1).ToList(),
            };

            var text = new List<string>();
            var scenario = Child(question, "scenario");

            // A scenario element marks the older layout. Without one, the content is read from
            // params.
            if (scenario != null) ReadVersion4(question, scenario, result, text, path, context);
            else ReadVersion5(question, result, text, path, context);

            // В финале вопрос всегда обычный: кот, аукцион и риск не играются.
            if (final) result.Type = QuizQuestionType.Normal;

            // Child tolerates a null parent, so a missing info element simply leaves Comment
            // unset.
            var comment = Child(Child(question, "info"), "comments");
            if (comment != null && !string.IsNullOrWhiteSpace(comment.Value))
            {
                result.Comment = comment.Value.Trim();
            }

            // Text lines are joined with "\n". The NoText placeholder is used only when there is
            // no text, image or audio, and media placeholders count as text.
            result.Text = text.Count > 0
                ? string.Join("\n", text)
                : result.Image == null && result.Audio == null ? NoText : string.Empty;

            return result;
        }

        /// <summary>
        /// Четвёртая версия: атомы сценария идут по порядку до маркера,
        /// тип вопроса и его параметры лежат в элементе type.
        /// </summary>
        private static void ReadVersion4(XElement question, XElement scenario,
            QuizQuestion result, List<string> text, string path, Context context)
        {
            // Atoms are read in order until the first marker, and everything after it is ignored.
            // A leading "@" is stripped from image and voice references before lookup.
            foreach (var atom in Children(scenario, "atom"))
            {
                var type = Attr(atom, "type");
                if (type == "marker") break;

                var value = atom.Value.Trim();

                switch (type)
                {
                    case "image":
                        AddMedia(value.TrimStart('@'), "Images", ImageExtensions, result, true,
                            text, path, context);
                        break;
                    case "voice":
                        AddMedia(value.TrimStart('@'), "Audio", AudioExtensions, result, false,
                            text, path, context);
                        break;
                    case "video":
                        text.Add(VideoSkipped);
                        break;
                    default:
                        // Any other atom type, including untyped text, is appended when its
                        // trimmed value is non-empty.
                        if (value.Length > 0) text.Add(value);
                        break;
                }
            }

            var typeElement = Child(question, "type");
            var name = Attr(typeElement, "name");
            var parameters = new Dictionary<string, string>();
            // Only the first param with a given name is kept. A param without a name attribute is
            // stored under the empty key.
            foreach (var param in Children(typeElement, "param"))
            {
                var key = Attr(param, "name") ?? string.Empty;
                if (!parameters.ContainsKey(key)) parameters[key] = param.Value.Trim();
            }

            // A missing cost leaves catPrice null. ParseInt then gives 0, and ApplyType falls back
            // to the question's own price.
            parameters.TryGetValue("theme", out var catTheme);
            parameters.TryGetValue("cost", out var catPrice);

            ApplyType(name, catTheme, ParseInt(catPrice), result);
        }

        /// <summary>
        /// Пятая версия: содержимое лежит в params/param name="question",
        /// и у каждого item есть type.
        /// </summary>
        private static void ReadVersion5(XElement question, QuizQuestion result,
            List<string> text, string path, Context context)
        {
            // The theme and price stay null and 0 unless the matching params appear.
            string theme = null;
            var price = 0;

            foreach (var param in Children(Child(question, "params"), "param"))
            {
                switch (Attr(param, "name"))
                {
                    case "question":
                        foreach (var item in Children(param, "item"))
                        {
                            ReadItem(item, result, text, path, context);
                        }
                        break;
                    case "theme":
                        theme = param.Value.Trim();
                        break;
                    case "price":
                    {
                        var numberSet = Child(param, "numberSet");
                        // A numberSet price takes its minimum attribute. For example, <numberSet
                        // minimum="100" maximum="500"/> gives 100.
                        price = numberSet != null
                            ? ParseInt(Attr(numberSet, "minimum")) : ParseInt(param.Value);
                        break;
                    }
                }
            }

            // The question kind comes from the question element's own type attribute, not from a
            // child element.
            ApplyType(Attr(question, "type"), theme, price, result);
        }

        private static void ReadItem(XElement item, QuizQuestion result,
            List<string> text, string path, Context context)
        {
            // An item without a type is treated as text. isRef must equal "true", ignoring case.
            var type = Attr(item, "type") ?? "text";
            var value = item.Value.Trim();
            // Медиа берётся из пака, только если запись — ссылка на файл (isRef).
            var reference = string.Equals(Attr(item, "isRef"), "true", StringComparison.OrdinalIgnoreCase);

            switch (type)
            {
                case "image":
                case "audio":
                    // Inline image or audio content is not loaded. Its value is shown as a
                    // placeholder instead.
                    if (!reference)
                    {
                        text.Add(string.Format(MediaSkipped, value));
                        break;
                    }
                    var image = type == "image";
                    AddMedia(value, image ? "Images" : "Audio",
                        image ? ImageExtensions : AudioExtensions, result, image,
                        text, path, context);
                    break;
                case "video":
                    text.Add(VideoSkipped);
                    break;
                case "html":
                    text.Add(string.Format(MediaSkipped, value));
                    break;
                default:
                    if (value.Length > 0) text.Add(value);
                    break;
            }
        }

        /// <summary>
        /// Always overwrites result.Type, and a null or unknown kind becomes Normal. Example: a
        /// "cat" question priced 300 with a blank cost gets CatPrice 300 and the theme "Кот в
        /// мешке".
        /// </summary>
        private static void ApplyType(string siType, string catTheme, int catPrice, QuizQuestion result)
        {
            switch (siType ?? string.Empty)
            {
                // Все виды секретного вопроса переводятся в обычного кота.
                case "secret":
                case "bagcat":
                case "secretPublicPrice":
                case "secretNoQuestion":
                case "cat":
                    result.Type = QuizQuestionType.Cat;
                    result.CatTheme = string.IsNullOrWhiteSpace(catTheme)
                        ? "Кот в мешке" : catTheme;
                    result.CatPrice = catPrice > 0 ? catPrice : result.Price;
                    break;
                case "stake":
                case "auction":
                    result.Type = QuizQuestionType.Auction;
                    break;
                // Спонсорский вопрос тоже идёт без риска.
                case "noRisk":
                case "sponsored":
                    result.Type = QuizQuestionType.NoRisk;
                    break;
                default:
                    result.Type = QuizQuestionType.Normal;
                    break;
            }
        }

        /// <summary>
        /// Файл не сохраняется под своим именем: имена в паке приходят в
        /// любом виде — с пробелами, кириллицей, процентами. Свой номер без
        /// пробелов безопасен.
        /// </summary>
        private static void AddMedia(string name, string folder, string[] extensions,
            QuizQuestion result, bool isImage, List<string> text, string path, Context context)
        {
            // A name without an extension gives an empty string, which no extension list contains,
            // so the file is skipped.
            var extension = Path.GetExtension(name)?.ToLowerInvariant() ?? string.Empty;
            var entry = context.Find(folder, name);
            // Размер проверяется по записи, до копирования.
            var maxBytes = isImage ? 4194304L : 10485760L;

            // A second image or a second audio file on the same question is also skipped, since
            // each question holds at most one of each.
            if (entry == null || !extensions.Contains(extension) || entry.Length > maxBytes
                || (isImage ? result.Image : result.Audio) != null)
            {
                context.Warnings.Add(context.FileName + ": " + path + ": файл «" + name
                    + "» пропущен (нет в паке, формат или размер)");
                text.Add(string.Format(MediaSkipped, name));
                return;
            }

            // The number comes from a counter shared across the whole pack, so targets never
            // collide. For example, the third registered file, a .JPG, becomes "media/0003.jpg".
            var target = string.Format("{0}/{1:D4}{2}", MediaFolder, context.Media.Count + 1, extension);
            context.Media.Add(new MediaCopy(entry, target));

            if (isImage) result.Image = target;
            else result.Audio = target;
        }

        // ---- разбор XML ----

        private static XElement Child(XElement parent, string name)
        {
            // Matching is by local name, so XML namespaces are ignored. A null parent gives null,
            // which makes chained lookups such as Child(Child(x, "info"), "comments") tolerate
            // missing levels.
            return parent?.Elements().FirstOrDefault(element => element.Name.LocalName == name);
        }

        private static IEnumerable<XElement> Children(XElement parent, string name)
        {
            // A null parent yields an empty sequence rather than null, so foreach loops over
            // absent sections simply do nothing.
            return parent?.Elements().Where(element => element.Name.LocalName == name)
                ?? Enumerable.Empty<XElement>();
        }

        private static string Attr(XElement element, string name)
        {
            return element?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;
        }

        private static int ParseInt(string value)
        {
            // Surrounding whitespace is trimmed. Null, non-numeric or out-of-range input gives 0,
            // which callers treat as "no price".
            return int.TryParse(value?.Trim(), out var result) ? result : 0;
        }

        /// <summary>
        /// Links an archive entry to its relative output path. The entry can only be read while its
        /// archive is still open.
        /// </summary>
        private sealed class MediaCopy
        {
            public MediaCopy(ZipArchiveEntry entry, string target)
            {
                Entry = entry;
                Target = target;
            }

            public ZipArchiveEntry Entry { get; }
            public string Target { get; }
        }

        /// <summary>
        /// Файлы медиа в паке лежат в подпапке (обычно Images/, Audio/),
        /// но часть паков — плоским списком. Поиск: сначала то же имя в
        /// той же подпапке, потом любое с тем же именем.
        /// </summary>
        private sealed class Context
        {
            private readonly ZipArchive _zip;

            public Context(ZipArchive zip, string fileName, List<string> warnings)
            {
                _zip = zip;
                FileName = fileName;
                Warnings = warnings;
            }

            public string FileName { get; }
            public List<string> Warnings { get; }
            public List<MediaCopy> Media { get; } = new List<MediaCopy>();

            /// <summary>
            /// Example: for name "my pic.png" and folder "Images", the entry "Images/my%20pic.png"
            /// matches after unescaping and is returned at once. An entry such as "Other/my
            /// pic.png" is kept only as a fallback.
            /// </summary>
            public ZipArchiveEntry Find(string folder, string name)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;

                ZipArchiveEntry any = null;
                foreach (var entry in _zip.Entries)
                {
                    if (Unescape(entry.Name) != name && entry.Name != name) continue;

                    // For a root entry, FullName equals Name and the folder is empty. Otherwise
                    // the name and its "/" separator are cut off the end.
                    var entryFolder = entry.FullName.Length > entry.Name.Length
                        ? entry.FullName.Substring(0, entry.FullName.Length - entry.Name.Length - 1) : string.Empty;
                    if (entryFolder == folder) return entry;
                    // Only the first match outside the wanted folder is remembered. Name
                    // comparisons are case-sensitive.
                    any ??= entry;
                }

                return any;
            }

            private static string Unescape(string value)
            {
                try
                {
                    // If unescaping throws, the raw entry name is used for the comparison instead.
                    return Uri.UnescapeDataString(value);
                }
                catch (UriFormatException)
                {
                    return value;
                }
            }
        }
    }
}
