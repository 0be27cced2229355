/*
 * Asset holding fishing settings: a weighted catch table, the bite delay range, the hook window,
 * the maximum distance to the spot, and the reel parameters. Pick turns a 0..1 roll into a catch
 * index by subtracting weights in order. CreateReel builds a ReelModel from one fish's difficulty
 * plus the shared reel values. The Max getters fall back to the matching minimum, so an inverted
 * range set in the inspector collapses to a single value.
 */
using System;
using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Настройки рыбалки: возможный улов с весами, время поклёвки, окно подсечки,
    /// дальность до места ловли и параметры вываживания.
    /// </summary>
    [CreateAssetMenu(fileName = "FishingConfig", menuName = "MineRex/World/Fishing Config")]
    public sealed class FishingConfig : ScriptableObject
    {
        /// <summary>
        /// Serializable, so the inspector can edit entries of the table.
        /// </summary>
        [Serializable]
        public sealed class Fish
        {
            [SerializeField] private string _id = "fish";
            /// <summary>Относительный вес при выборе улова</summary>
            [SerializeField, Min(0f)] private float _chance = 1f;
            [SerializeField, Min(0f)] private float _minKg = 0.2f;
            [SerializeField, Min(0f)] private float _maxKg = 1f;
            [Tooltip("0 — легко, 1 — трудно вываживать")]
            [SerializeField, Range(0f, 1f)] private float _difficulty = 0.3f;

            /// <summary>
            /// Declaring the parameterized constructor removes the implicit default one, so this
            /// restores it; the field initializers supply the defaults.
            /// </summary>
            public Fish() { }

            public Fish(string id, float chance, float minKg, float maxKg, float difficulty)
            {
                _id = id;
                _chance = chance;
                _minKg = minKg;
                _maxKg = maxKg;
                _difficulty = difficulty;
            }

            public string Id => _id;
            public float Chance => _chance;
            public float MinKg => _minKg;
            /// <summary>
            /// Example: min 2 and max 1 give MaxKg 2.
            /// </summary>
            public float MaxKg => Mathf.Max(_maxKg, _minKg);
            public float Difficulty => _difficulty;
        }

        /// <summary>
        /// The default weights sum to 13.5, so taimen (0.5) comes up about 3.7% of the time.
        /// </summary>
        [SerializeField] private Fish[] _fish =
        {
            new Fish("grayling", 4f, 0.2f, 1.2f, 0.25f),
            new Fish("lenok", 3f, 0.5f, 3f, 0.45f),
            new Fish("perch", 3f, 0.1f, 0.8f, 0.15f),
            new Fish("pike", 2f, 1f, 6f, 0.6f),
            new Fish("taimen", 0.5f, 5f, 25f, 0.9f),
            new Fish("boot", 1f, 0.8f, 1.5f, 0.05f)
        };

        /// <summary>Поклёвка — через столько секунд после заброса (случайно в диапазоне)</summary>
        [Tooltip("Поклёвка — через столько секунд после заброса (случайно в диапазоне)")]
        [SerializeField, Min(0.5f)] private float _minBite = 3f;
        [SerializeField, Min(0.5f)] private float _maxBite = 10f;
        /// <summary>«Клюёт!» длится столько секунд — успеть подсечь</summary>
        [Tooltip("«Клюёт!» длится столько секунд — успеть подсечь")]
        [SerializeField, Min(0.2f)] private float _hookWindow = 1f;
        /// <summary>До мостков не дальше, м</summary>
        [Tooltip("До мостков не дальше, м")]
        [SerializeField, Min(0.5f)] private float _maxSpotDistance = 3f;

        /// <summary>
        /// These reel values are shared by every fish; only difficulty changes per catch in
        /// CreateReel.
        /// </summary>
        [Header("Вываживание (ReelModel)")]
        [SerializeField, Min(0.01f)] private float _reelSpeed = 0.28f;
        [SerializeField, Min(0.01f)] private float _tensionUp = 0.18f;
        [SerializeField, Min(0.01f)] private float _tensionDown = 0.8f;
        [SerializeField, Min(0f)] private float _fishPull = 0.08f;

        /// <summary>
        /// Returns the array itself, so changing its entries changes the asset's table.
        /// </summary>
        public Fish[] Catch => _fish;

        public ReelModel CreateReel(float difficulty)
            => new ReelModel(difficulty, _reelSpeed, _tensionUp, _tensionDown, _fishPull);

        public float MinBite => _minBite;
        /// <summary>
        /// Example: min 3 and max 2 give MaxBite 3.
        /// </summary>
        public float MaxBite => Mathf.Max(_maxBite, _minBite);
        public float HookWindow => _hookWindow;
        public float MaxSpotDistance => _maxSpotDistance;

        /// <summary>Выбор добычи по весам</summary>
        public static int Pick(Fish[] fish, double roll)
        {
            // Weights are relative; they do not need to sum to 1.
            float total = 0f;
            foreach (Fish f in fish)
                total += f.Chance;
            // Example with the default table: roll 0.5 gives 6.75; minus 4 leaves 2.75, minus 3
            // leaves -0.25, so index 1 (lenok).
            float pick = (float)roll * total;
            for (int i = 0; i < fish.Length; i++)
            {
                pick -= fish[i].Chance;
                // Because of <=, roll 0 returns index 0 even if its weight is zero.
                if (pick <= 0f)
                    return i;
            }
            // Reached when float rounding leaves pick above zero after the last entry; an empty
            // array returns -1.
            return fish.Length - 1;
        }
    }
}
