/*
 * Editable asset that holds the quiz timings and answer-matching settings. ToRules copies them
 * into a QuizRules that QuizGame works from. Times are in seconds and feed the phase durations
 * that QuizGame counts down in Tick. The Min and Range attributes limit values only in the
 * inspector.
 */
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    [CreateAssetMenu(menuName = "MineRex/Activities/Quiz Config", fileName = "QuizConfig")]
    public sealed class QuizConfig : ScriptableObject
    {
        /// <summary>
        /// QuizGame accepts SubmitAnswer only in Auto mode and Judge only in Host mode. In Host
        /// mode the final also waits for per-player verdicts instead of matching the answers.
        /// </summary>
        [SerializeField] private QuizMode _mode = QuizMode.Auto;

        [Header("Чтение и гонка")]
        [SerializeField, Min(0f)] private float _readSecondsPerChar = 0.06f;
        [SerializeField, Min(0f)] private float _readMin = 2f;
        [SerializeField, Min(0f)] private float _readMax = 8f;
        /// <summary>
        /// A positive buzz or answer time gives those phases a real timeout; a duration of 0 would
        /// never time out in QuizGame.Tick.
        /// </summary>
        [SerializeField, Min(0.5f)] private float _buzzTime = 8f;
        [SerializeField, Min(0.5f)] private float _answerTime = 15f;
        [Tooltip("Блокировка кнопки за нажатие до разблокировки, с")]
        [SerializeField, Min(0f)] private float _falseStartLockout = 1f;
        [SerializeField, Min(0f)] private float _showAnswerTime = 3f;

        [Header("Выбор и особые вопросы")]
        [SerializeField, Min(1f)] private float _chooseTime = 30f;
        [SerializeField, Min(1f)] private float _catTransferTime = 15f;
        [SerializeField, Min(1f)] private float _auctionTurnTime = 15f;

        [Header("Финал")]
        [SerializeField, Min(1f)] private float _finalRemoveTime = 15f;
        [SerializeField, Min(1f)] private float _finalBetTime = 40f;
        [SerializeField, Min(1f)] private float _finalAnswerTime = 40f;
        [SerializeField, Min(1f)] private float _finalJudgeTime = 60f;

        [Header("Сравнение ответов (6.4)")]
        [Tooltip("Сколько опечаток прощать: доля длины правильного ответа (но не меньше 1)")]
        [SerializeField, Range(0f, 0.5f)] private float _fuzzyFraction = 0.2f;
        [Tooltip("Ответы короче этого — только точное совпадение (уж ≠ ужик)")]
        [SerializeField, Min(1)] private int _fuzzyMinLength = 4;

        /// <summary>
        /// Each call builds a fresh QuizRules from these number and enum fields. Later edits to the
        /// asset do not change rules that were already built.
        /// </summary>
        public QuizRules ToRules() => new QuizRules
        {
            Mode = _mode,
            ReadSecondsPerChar = _readSecondsPerChar,
            ReadMin = _readMin,
            ReadMax = _readMax,
            BuzzTime = _buzzTime,
            AnswerTime = _answerTime,
            FalseStartLockout = _falseStartLockout,
            ShowAnswerTime = _showAnswerTime,
            ChooseTime = _chooseTime,
            CatTransferTime = _catTransferTime,
            AuctionTurnTime = _auctionTurnTime,
            FinalRemoveTime = _finalRemoveTime,
            FinalBetTime = _finalBetTime,
            FinalAnswerTime = _finalAnswerTime,
            FinalJudgeTime = _finalJudgeTime,
            FuzzyFraction = _fuzzyFraction,
            FuzzyMinLength = _fuzzyMinLength
        };
    }
}
