/*
 * Makes a light flicker like fire by scaling, every frame, the intensity it had at Awake with
 * Perlin noise.
 */
using UnityEngine;

namespace MineRex.World
{
    /// <summary>Огонь вешки: яркость гуляет шумом Перлина.</summary>
    [RequireComponent(typeof(Light))]
    public sealed class FlickerLight : MonoBehaviour
    {
        [Tooltip("Насколько гуляет яркость, доля от базовой")]
        [SerializeField, Range(0f, 1f)]
        private float _amount = 0.25f;

        [Tooltip("Скорость мерцания")]
        [SerializeField, Min(0f)]
        private float _speed = 6f;

        private Light _light;
        private float _baseIntensity;
        private float _seed;

        private void Awake()
        {
            _light = GetComponent<Light>();
            // Captured once; a later change to the light's intensity by other code is overwritten
            // on the next frame.
            _baseIntensity = _light.intensity;
            _seed = Random.value * 100f; // разовое случайное смещение, не часть симуляции
        }

        private void Update()
        {
            // Noise moves from about 0..1 to about -1..1, so with _amount 0.25 intensity swings
            // roughly between 0.75 and 1.25 of the base; the random seed row keeps lights out of
            // step.
            float noise = Mathf.PerlinNoise(_seed, Time.time * _speed) * 2f - 1f;
            _light.intensity = _baseIntensity * (1f + noise * _amount);
        }
    }
}
