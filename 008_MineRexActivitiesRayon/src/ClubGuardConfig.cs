/*
 * Asset of guard tuning read by ClubGuard and passed on to ClubGuardRules.TargetYaw; the
 * attributes keep inspector values within their limits.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>
    /// Настройки охранника у входа в клуб: насколько он любопытен к игроку и как держится реплика
    /// над головой.
    /// </summary>
    [CreateAssetMenu(menuName = "MineRex/Club Guard Config", fileName = "ClubGuardConfig")]
    public sealed class ClubGuardConfig : ScriptableObject {
        [Tooltip("Ближе этого расстояния охранник поворачивается к игроку, м")]
        [SerializeField, Min(1f)] private float _turnRange = 8f;
        [Tooltip("Насколько далеко от своего поста он может повернуться (спиной к клубу не встаёт), градусы")]
        [SerializeField, Range(10f, 180f)] private float _maxTurn = 100f;
        [Tooltip("Сколько секунд держится реплика над головой")]
        [SerializeField, Min(1f)] private float _replySeconds = 3.5f;
        [Tooltip("Высота реплики над землёй, м")]
        [SerializeField, Min(1.5f)] private float _bubbleHeight = 2.35f;

        public float TurnRange => _turnRange;
        public float MaxTurn => _maxTurn;
        public float ReplySeconds => _replySeconds;
        public float BubbleHeight => _bubbleHeight;
    }
}
