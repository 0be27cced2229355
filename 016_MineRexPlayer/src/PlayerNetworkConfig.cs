using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Настройки сетевой синхронизации персонажа: как часто шлётся состояние, насколько точно
    /// сервер проверяет движение и какого расхождения он допускает.
    /// </summary>
    [CreateAssetMenu(fileName = "PlayerNetworkConfig", menuName = "MineRex/Player/Network Config")]
    public sealed class PlayerNetworkConfig : ScriptableObject
    {
        /// <summary>
        /// Range keeps the rate between 5 and 60, so SendInterval stays between 0.2 s and about
        /// 0.017 s and never divides by zero. At the default 20 it is 0.05 s.
        /// </summary>
        [Header("Отправка состояния")]
        [Tooltip("Сколько раз в секунду владелец шлёт состояние (поворот, анимации, рэгдолл)")]
        [SerializeField, Range(5f, 60f)]
        private float _sendRate = 20f;

        /// <summary>
        /// Used as the rate of an exponential approach, so 0 freezes the remote model's turn and
        /// larger values close the gap faster, independent of frame rate.
        /// </summary>
        [Tooltip("Скорость доворота модели чужого игрока к пришедшему углу")]
        [SerializeField, Min(0f)]
        private float _yawLerpSpeed = 15f;

        /// <summary>
        /// Интервал между отправками состояния, с.
        /// </summary>
        public float SendInterval => 1f / _sendRate;

        /// <summary>
        /// Скорость доворота модели чужого игрока к пришедшему углу.
        /// </summary>
        public float YawLerpSpeed => _yawLerpSpeed;

        /// <summary>
        /// When off, ValidateClientData returns at once: positions are neither clamped, counted as
        /// violations nor corrected.
        /// </summary>
        [Header("Проверка движения на сервере")]
        [SerializeField]
        private bool _validateMovement = true;

        /// <summary>
        /// The server multiplies the sprint speed by 1 + this value: a sprint speed of 6 m/s with
        /// 0.2 allows 7.2 m/s.
        /// </summary>
        [Tooltip("Допуск к максимальной скорости (0.2 = +20%)")]
        [SerializeField, Range(0f, 2f)]
        private float _speedTolerance = 0.2f;

        /// <summary>
        /// Also widens the radius in which arrival at an expected teleport point is accepted, on
        /// top of TeleportArrivalTolerance.
        /// </summary>
        [Tooltip("Запас расстояния на лаги и неровности, м")]
        [SerializeField, Min(0f)]
        private float _slackDistance = 0.5f;

        [Tooltip("Максимальная скорость подъёма (прыжок, ступеньки), м/с")]
        [SerializeField, Min(0f)]
        private float _maxUpSpeed = 9f;

        /// <summary>
        /// Also applied when the server sees a player leave a seat, not only after a ragdoll.
        /// </summary>
        [Tooltip("Сколько секунд после рэгдолла не проверять (подъём ставит тело на землю)")]
        [SerializeField, Min(0f)]
        private float _graceAfterRagdoll = 1f;

        /// <summary>
        /// Replaces the sprint-based limit while the owner's last snapshot reports a ragdoll.
        /// </summary>
        [Tooltip("Предел горизонтальной скорости рэгдолла, м/с: полёт после удара быстрый, но не телепорт")]
        [SerializeField, Min(0f)]
        private float _ragdollMaxSpeed = 40f;

        [Tooltip("Предел скорости подъёма рэгдолла (подброс ударом), м/с")]
        [SerializeField, Min(0f)]
        private float _ragdollMaxUpSpeed = 40f;

        /// <summary>
        /// The position is still clamped and counted on every violation; only the correction RPC to
        /// the client is limited by this interval.
        /// </summary>
        [Tooltip("Не чаще, чем раз в столько секунд, поправлять клиента")]
        [SerializeField, Min(0f)]
        private float _correctionCooldown = 0.5f;

        /// <summary>
        /// The reach the server accepts is the push range plus its radius plus this slack, measured
        /// from the transform root.
        /// </summary>
        [Header("Проверка толчков на сервере")]
        [Tooltip("Запас к дальности толчка: толчок идёт от глаз, а сервер меряет от корня, м")]
        [SerializeField, Min(0f)]
        private float _pushReachSlack = 1.5f;

        /// <summary>
        /// The server waits cooldown times this fraction: a 1 s cooldown at 0.5 accepts a new push
        /// after 0.5 s.
        /// </summary>
        [Tooltip("Доля перезарядки толчка, которую требует сервер (меньше 1 — запас на неровный пинг)")]
        [SerializeField, Range(0f, 1f)]
        private float _pushCooldownTolerance = 0.5f;

        /// <summary>
        /// Включена ли проверка скорости на сервере.
        /// </summary>
        public bool ValidateMovement => _validateMovement;

        /// <summary>
        /// Допуск к максимальной скорости (0.2 = +20%).
        /// </summary>
        public float SpeedTolerance => _speedTolerance;

        /// <summary>
        /// Запас расстояния на лаги и неровности, м.
        /// </summary>
        public float SlackDistance => _slackDistance;

        /// <summary>
        /// Максимальная скорость подъёма (прыжок, ступеньки), м/с.
        /// </summary>
        public float MaxUpSpeed => _maxUpSpeed;

        /// <summary>
        /// Секунды после рэгдолла без проверки (подъём ставит тело на землю).
        /// </summary>
        public float GraceAfterRagdoll => _graceAfterRagdoll;

        /// <summary>
        /// Предел горизонтальной скорости рэгдолла, м/с.
        /// </summary>
        public float RagdollMaxSpeed => _ragdollMaxSpeed;

        /// <summary>
        /// Предел скорости подъёма рэгдолла, м/с.
        /// </summary>
        public float RagdollMaxUpSpeed => _ragdollMaxUpSpeed;

        /// <summary>
        /// Интервал между поправками одному клиенту, с.
        /// </summary>
        public float CorrectionCooldown => _correctionCooldown;

        /// <summary>
        /// Запас к дальности толчка: толчок идёт от глаз, а сервер меряет от корня, м.
        /// </summary>
        public float PushReachSlack => _pushReachSlack;

        /// <summary>
        /// Доля перезарядки толчка, которую требует сервер.
        /// </summary>
        public float PushCooldownTolerance => _pushCooldownTolerance;
    }
}
