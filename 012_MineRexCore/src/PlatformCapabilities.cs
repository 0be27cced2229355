using System;
using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Какие возможности есть на платформе. На мобильных нет ни Steam, ни видеоинструментов.
    /// </summary>
    public static class PlatformCapabilities
    {
        /// <summary>
        /// Application.isMobilePlatform is checked lazily so static init doesn't touch Unity before
        /// it is ready.
        /// </summary>
        private static readonly Func<bool> DefaultDetector = () => Application.isMobilePlatform;

        private static Func<bool> _mobileDetector = DefaultDetector;
        private static bool? _isMobile;

        /// <summary>Мобильная ли платформа; определяется один раз и запоминается.</summary>
        public static bool IsMobile => (_isMobile ??= _mobileDetector());

        /// <summary>Steam есть только не на мобильных.</summary>
        public static bool HasSteam => !IsMobile;

        /// <summary>Видеоинструменты есть только не на мобильных.</summary>
        public static bool HasVideoTools => !IsMobile;

        /// <summary>Для тестов: подменить определение мобильной платформы; null — вернуть
        /// обычное. Запомненный ответ сбрасывается.</summary>
        public static void SetMobileDetectorForTests(Func<bool> detector)
        {
            _mobileDetector = detector ?? DefaultDetector;
            // Dropping the cache makes the new detector apply on the next IsMobile read.
            _isMobile = default;
        }
    }
}
