using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>
    /// Настройки подлянок викторины: люк под
    /// неверно ответившим, вентилятор на обычном вопросе, двигающиеся кнопки, конфетти.
    /// ScriptableObject; выключить все подлянки разом можно и кнопкой в зале.
    /// </summary>
    [CreateAssetMenu(fileName = "QuizTrapsConfig", menuName = "MineRex/Activities/Quiz Traps Config")]
    public sealed class QuizTrapsConfig : ScriptableObject
    {
        public bool TrapdoorEnabled => _trapdoorEnabled;
        public float HatchOpenTime => _hatchOpenTime;
        public float PodiumReach => _podiumReach;
        public float MinHeightAboveStage => _minHeightAboveStage;
        public bool FanEnabled => _fanEnabled;
        public float FanChance => _fanChance;
        public float GustInterval => _gustInterval;
        public float GustImpulse => _gustImpulse;
        public bool MovingButtonsEnabled => _movingButtonsEnabled;
        public int MovingPriceThreshold => _movingPriceThreshold;
        public float ButtonTravel => _buttonTravel;
        public float ButtonFrequency => _buttonFrequency;
        public bool ConfettiEnabled => _confettiEnabled;
        public int ConfettiCount => _confettiCount;

        [Header("Люк под неверно ответившим")]
        [SerializeField] private bool _trapdoorEnabled = true;
        // Сколько люк открыт, с
        [Tooltip("Сколько люк открыт, с")] [SerializeField] [Min(0.5f)] private float _hatchOpenTime = 2.5f;
        // Кнопка работает, только если игрок у своего подиума: не дальше этого от места, м
        [Tooltip("Кнопка работает, только если игрок у своего подиума: не дальше этого от места, м")] [SerializeField] [Min(0.5f)] private float _podiumReach = 1.6f;
        // …и не ниже верха сцены на столько (корень игрока), м: из ямы не жмут
        [Tooltip("…и не ниже верха сцены на столько (корень игрока), м: из ямы не жмут")] [SerializeField] private float _minHeightAboveStage = 0.4f;

        [Header("Вентилятор")]
        [SerializeField] private bool _fanEnabled = true;
        // Вероятность, что на обычном вопросе включится вентилятор
        [Tooltip("Вероятность, что на обычном вопросе включится вентилятор")] [SerializeField] [Range(0f, 1f)] private float _fanChance = 0.2f;
        // Порыв раз в столько секунд
        [Tooltip("Порыв раз в столько секунд")] [SerializeField] [Min(0.2f)] private float _gustInterval = 1.5f;
        // Импульс порыва, Н·с (меньше RagdollConfig.HitImpulse: толкает и сбивает шаг, но не роняет)
        [Tooltip("Импульс порыва, Н·с (меньше RagdollConfig.HitImpulse: толкает и сбивает шаг, но не роняет)")] [SerializeField] [Min(0f)] private float _gustImpulse = 40f;

        [Header("Уезжающие кнопки")]
        [SerializeField] private bool _movingButtonsEnabled = true;
        // Кнопки ездят на вопросах от этой цены
        [Tooltip("Кнопки ездят на вопросах от этой цены")] [SerializeField] [Min(0f)] private int _movingPriceThreshold = 400;
        // Насколько кнопка уезжает в сторону, м
        [Tooltip("Насколько кнопка уезжает в сторону, м")] [SerializeField] [Min(0f)] private float _buttonTravel = 1f;
        // Сколько раз в секунду кнопка ездит туда-обратно
        [Tooltip("Сколько раз в секунду кнопка ездит туда-обратно")] [SerializeField] [Min(0f)] private float _buttonFrequency = 0.4f;

        [Header("Конфетти")]
        [SerializeField] private bool _confettiEnabled = true;
        /// <summary>
        /// At least one particle per burst.
        /// </summary>
        [SerializeField] [Min(1)] private int _confettiCount = 150;
    }
}
