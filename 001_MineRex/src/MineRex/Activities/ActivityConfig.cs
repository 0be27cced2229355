/*
 * Holds one activity's settings as an editor asset. Every player-facing text field goes through
 * Resolve, so each can be literal text or an "@key" that is passed to Loc.T. The number limits are
 * not exposed one by one; ToRules packs them into a single ActivityRules value for the runner. The
 * comingSoon flag, spectator cap and score order and format are exposed directly.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>Параметры одной физической активности: игроки, отсчёт, предел, итоги (32.2, спецификация § 2).</summary>
    [CreateAssetMenu(fileName = "ActivityConfig", menuName = "MineRex/Activities/Activity Config")]
    public sealed class ActivityConfig : ScriptableObject
    {
        [Tooltip("Игра пока не готова: в доме мини-игр у неё метка «Скоро», записаться и начать нельзя")]
        [SerializeField] private bool _comingSoon;

        /// <summary>
        /// Both limits are restricted to 1..8 in the inspector.
        /// </summary>
        [SerializeField, Range(1, 8)] private int _minPlayers = 1;
        [SerializeField, Range(1, 8)] private int _maxPlayers = 4;
        [Tooltip("Отсчёт перед стартом, с")]
        [SerializeField, Min(0f)] private float _countdownTime = 5f;
        [Tooltip("Предел длительности игры, с (0 — без предела)")]
        [SerializeField, Min(0f)] private float _maxDuration = 60f;
        [Tooltip("Сколько показываем итоги, с")]
        [SerializeField, Min(0f)] private float _resultsTime = 6f;

        [Tooltip("Сколько зрителей может смотреть идущую игру (5.7b)")]
        [SerializeField, Range(0, 16)] private int _maxSpectators = 8;

        [Tooltip("Название на табло (временно строкой; после 7.10 — ключ локализации)")]
        [SerializeField] private string _displayName = "Активность";

        [Tooltip("Как играть — одна-две строки на табло и в HUD (временно строкой; после 7.10 — ключ локализации)")]
        [SerializeField, TextArea] private string _rulesText = string.Empty;

        [Tooltip("Карточка в доме мини-игр (7.15f-a): цель — одной фразой («@ключ» локализации)")]
        [SerializeField] private string _goalText = string.Empty;

        [Tooltip("Управление: «клавиша — действие · …»; {key:Jump} и т.п. — клавиша из настроек игрока")]
        [SerializeField] private string _controlsText = string.Empty;

        [Tooltip("Как победить — одной-двумя фразами")]
        [SerializeField] private string _winText = string.Empty;

        [Tooltip("Кто выигрывает: больше очков или меньше")]
        [SerializeField] private ScoreOrder _scoreOrder;

        [Tooltip("Как показывать счёт в итогах")]
        [SerializeField] private ScoreFormat _scoreFormat;

        public bool ComingSoon => _comingSoon;

        public string DisplayName => Resolve(_displayName);

        /// <summary>«@ключ» локализации или обычный текст; пусто вместо null.</summary>
        public static string Resolve(string text)
        {
            // Only a leading '@' marks a key. For example, "@activity.race" becomes
            // Loc.T("activity.race"), "Race" stays "Race", and null becomes an empty string.
            return string.IsNullOrEmpty(text) || text[0] != '@' ? text ?? string.Empty : Loc.T(text.Substring(1));
        }

        public string DisplayNameRaw => _displayName ?? string.Empty;

        public string RulesText => Resolve(_rulesText);

        /// <summary>
        /// An empty goal falls back to the resolved rules text.
        /// </summary>
        public string GoalText => string.IsNullOrEmpty(_goalText) ? RulesText : Resolve(_goalText);

        /// <summary>«кнопка — действие · еще кнопка — действие»; {key:X} подставляет клавишу игрока.</summary>
        public string ControlsText => Resolve(_controlsText);

        public string WinText => Resolve(_winText);

        public int MaxSpectators => _maxSpectators;

        public ScoreOrder ScoreOrder => _scoreOrder;

        public ScoreFormat ScoreFormat => _scoreFormat;

        /// <summary>
        /// Arguments go in this order: min, max, countdown, max duration, results time.
        /// </summary>
        public ActivityRules ToRules()
        {
            return new ActivityRules(_minPlayers, _maxPlayers, _countdownTime, _maxDuration, _resultsTime);
        }
    }
}
