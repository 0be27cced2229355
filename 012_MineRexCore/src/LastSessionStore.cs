/*
 * Keeps the last game session (role, route, address, active flag, save time) in last-session.json
 * under persistentDataPath. Current loads it once per path through AtomicFile with backup fallback
 * and caches the object. Remember and MarkLeft change that cached object and write it back
 * atomically. In batch mode without PathOverride there is no path, so a default object is used and
 * nothing is read or written.
 */
using System;
using System.IO;
using UnityEngine;

namespace MineRex.Core
{
    [Serializable]
    public sealed class LastSession
    {
        [SerializeField] LastSessionRole _role;
        [SerializeField] NetworkRoute _route;
        [SerializeField] string _address = string.Empty;
        [SerializeField] bool _active;
        [SerializeField] long _savedAtUtcTicks;

        public LastSessionRole Role
        {
            get => _role;
            set => _role = value;
        }

        public NetworkRoute Route
        {
            get => _route;
            set => _route = value;
        }

        public string Address
        {
            get => _address ?? string.Empty;
            set => _address = value ?? string.Empty;
        }

        public bool Active
        {
            get => _active;
            set => _active = value;
        }

        public DateTime SavedAtUtc
        {
            // Ticks outside 1..DateTime.MaxValue.Ticks, which the DateTime constructor would
            // reject, read as tick 0; the setter converts local times to UTC first.
            get => new DateTime(HasValidTimestamp ? _savedAtUtcTicks : 0L, DateTimeKind.Utc);
            set => _savedAtUtcTicks = value.ToUniversalTime().Ticks;
        }

        bool HasValidTimestamp => _savedAtUtcTicks > 0 && _savedAtUtcTicks <= DateTime.MaxValue.Ticks;

        /// <summary>
        /// True only for an active session with a valid time, role Host or Client, a non-blank
        /// address for clients, and an age from -5 minutes to maxAge. Example: saved at 10:00 UTC
        /// and checked at 21:00 with 12 h gives an age of 11 h, so true; at 23:00 it is 13 h, so
        /// false.
        /// </summary>
        public bool CanReturn(DateTime nowUtc, TimeSpan maxAge)
        {
            if (!_active || !HasValidTimestamp)
                return false;
            if (_role != LastSessionRole.Host && _role != LastSessionRole.Client)
                return false;

            TimeSpan age = nowUtc - SavedAtUtc;
            if (_role == LastSessionRole.Host || !string.IsNullOrWhiteSpace(Address))
                return age >= TimeSpan.FromMinutes(-5)
                    && age <= maxAge;
            return false;
        }
    }

    public static class LastSessionStore
    {
        public const string FileName = "last-session.json";
        public static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);

        static LastSession _cached;
        static string _loadedFrom;

        public static string PathOverride { get; set; }

        static string FilePath =>
            PathOverride ?? (Application.isBatchMode
                ? null
                : Path.Combine(Application.persistentDataPath, FileName));

        public static LastSession Current
        {
            get
            {
                string path = FilePath;
                // The cache counts only for the path it was loaded from, so changing PathOverride
                // makes the next read reload.
                if (_cached != null && _loadedFrom == path)
                    return _cached;

                _loadedFrom = path;
                // Assigned before reading, so a missing file or no path at all leaves a default
                // session cached.
                _cached = new LastSession();
                try
                {
                    if (path != null && File.Exists(path))
                    {
                        string text = AtomicFile.ReadAllTextWithBackup(path, candidate =>
                        {
                            try
                            {
                                // Text is usable when JsonUtility parses it to a non-null object;
                                // an ArgumentException rejects it, and AtomicFile then tries the
                                // .bak file.
                                return JsonUtility.FromJson<LastSession>(candidate) != null;
                            }
                            catch (ArgumentException)
                            {
                                return false;
                            }
                        });
                        if (text != null)
                            JsonUtility.FromJsonOverwrite(text, _cached);
                    }
                }
                catch (Exception exception) when (exception is IOException
                    || exception is ArgumentException
                    || exception is UnauthorizedAccessException)
                {
                    Debug.LogWarning("[Session] last-session.json не читается ("
                        + exception.Message + ") — последняя игра забыта.");
                    _cached = new LastSession();
                }
                return _cached;
            }
        }

        public static void Remember(LastSessionRole role, NetworkRoute route, string address)
        {
            LastSession value = Current;
            value.Role = role;
            value.Route = route;
            // Only clients keep an address; a host entry stores an empty one.
            value.Address = role == LastSessionRole.Client ? address : string.Empty;
            value.Active = true;
            value.SavedAtUtc = DateTime.UtcNow;
            Save();
        }

        public static void MarkLeft()
        {
            LastSession value = Current;
            // An inactive session needs no write.
            if (!value.Active)
                return;

            value.Active = false;
            Save();
        }

        public static void Reset()
        {
            // Clearing both makes the next Current read the file again.
            _cached = null;
            _loadedFrom = null;
        }

        static void Save()
        {
            try
            {
                string path = FilePath;
                // With no path, saving is skipped without an error.
                if (path == null)
                    return;
                AtomicFile.WriteAllText(path, JsonUtility.ToJson(_cached, true));
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("[Session] не удалось сохранить last-session.json ("
                    + exception.Message + ").");
            }
        }
    }
}
