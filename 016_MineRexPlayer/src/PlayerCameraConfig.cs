/*
 * A ScriptableObject asset that holds the player camera's tuning: mouse and gamepad look, pitch
 * limits, first-person and third-person placement, the chase view behind a vehicle, and the sphere
 * probe used against walls and ground. Every value sits in a private serialized field, is edited
 * in the Inspector on an asset made through the Create menu, and is read by other code through a
 * matching read-only property. The class stores values and computes nothing; the Min and Range
 * attributes clamp input only in the Inspector.
 */
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>Настройки камеры игрока: как двигать мышь и геймпад и куда деть камеру.</summary>
    [CreateAssetMenu(fileName = "PlayerCameraConfig", menuName = "MineRex/Player/Camera Config")]
    public sealed class PlayerCameraConfig : ScriptableObject
    {
        [Header("Чувствительность")]
        [Tooltip("Градусов поворота на пиксель движения мыши")]
        [SerializeField, Min(0f)] private float _mouseSensitivity = 0.09f;
        [Tooltip("Градусов в секунду при полностью отклонённом стике")]
        [SerializeField, Min(0f)] private float _gamepadSensitivity = 160f;
        [SerializeField] private bool _invertY;

        [Header("Наклон, градусы (минус — вверх)")]
        [SerializeField, Range(-89f, 0f)] private float _minPitch = -85f;
        [SerializeField, Range(0f, 89f)] private float _maxPitch = 85f;

        [Header("Первое лицо")]
        [SerializeField, Range(30f, 120f)] private float _fieldOfView = 75f;
        [Tooltip("Насколько глаза ниже макушки, м")]
        [SerializeField, Min(0f)] private float _eyeBelowTop = 0.12f;

        [Header("Третье лицо (отладка и эмоции)")]
        [SerializeField] private bool _startInThirdPerson;
        /// <summary>
        /// The 0.5 m floor keeps the third-person camera from sitting inside the character.
        /// </summary>
        [SerializeField, Min(0.5f)] private float _thirdPersonDistance = 3.5f;
        [Tooltip("Смещение вправо от центра — вид «через плечо»")]
        [SerializeField] private float _thirdPersonShoulder = 0.4f;
        [Tooltip("Подъём камеры над уровнем глаз")]
        [SerializeField] private float _thirdPersonHeight = 0.3f;

        [Header("Камера за машиной (водитель, 10.8e)")]
        [Tooltip("Расстояние сзади, м")]
        [SerializeField, Min(2f)] private float _chaseDistance = 6.5f;
        [Tooltip("Наклон вниз, °")]
        [SerializeField, Range(0f, 40f)] private float _chasePitch = 12f;
        [Tooltip("Куда смотрит камера: над центром машины, м")]
        [SerializeField, Min(0f)] private float _chaseLookHeight = 1.2f;
        [Tooltip("Как быстро камера разворачивается за машиной, 1/с (меньше — плавнее, виден занос)")]
        [SerializeField, Min(0.5f)] private float _chaseHeadingRate = 3.5f;
        [Tooltip("Насколько камера смотрит по направлению движения, а не носа машины (0..1): в заносе видно, куда летишь")]
        [SerializeField, Range(0f, 1f)] private float _chaseVelocityBlend = 0.4f;
        [Tooltip("На эталонной скорости камера отъезжает ещё на столько, м")]
        [SerializeField, Min(0f)] private float _chaseSpeedDistance = 2.5f;
        [Tooltip("Скорость, на которой эффекты скорости максимальны, м/с")]
        [SerializeField, Min(1f)] private float _chaseSpeedReference = 26f;
        [Tooltip("Расширение угла обзора на эталонной скорости, °")]
        [SerializeField, Min(0f)] private float _chaseFovBoost = 16f;

        [Header("Предметы и руки перед глазами")]
        [SerializeField, Min(0.01f)] private float _firstPersonNearClip = 0.05f;

        [Tooltip("Радиус сферы, которой камера проверяет стены")]
        [SerializeField, Min(0.01f)] private float _collisionRadius = 0.2f;
        /// <summary>
        /// ~0 sets every bit, so by default the collision probe checks all layers.
        /// </summary>
        [SerializeField] private LayerMask _collisionMask = ~0;
        [Tooltip("Минимальная высота камеры над землёй под ней, м: при взгляде вверх камера не должна уходить под карту")]
        [SerializeField, Min(0.05f)] private float _groundClearance = 0.3f;

        /// <summary>
        /// The properties are getters only, so code reading the asset cannot change its values
        /// through them.
        /// </summary>
        public float ChaseDistance => _chaseDistance;
        public float ChasePitch => _chasePitch;
        public float ChaseLookHeight => _chaseLookHeight;
        public float ChaseHeadingRate => _chaseHeadingRate;
        public float ChaseVelocityBlend => _chaseVelocityBlend;
        public float ChaseSpeedDistance => _chaseSpeedDistance;
        public float ChaseSpeedReference => _chaseSpeedReference;
        public float ChaseFovBoost => _chaseFovBoost;
        public float FirstPersonNearClip => _firstPersonNearClip;
        public float MouseSensitivity => _mouseSensitivity;
        public float GamepadSensitivity => _gamepadSensitivity;
        public bool InvertY => _invertY;
        public float MinPitch => _minPitch;
        public float MaxPitch => _maxPitch;
        public float FieldOfView => _fieldOfView;
        public float EyeBelowTop => _eyeBelowTop;
        public bool StartInThirdPerson => _startInThirdPerson;
        public float ThirdPersonDistance => _thirdPersonDistance;
        public float ThirdPersonShoulder => _thirdPersonShoulder;
        public float ThirdPersonHeight => _thirdPersonHeight;
        public float CollisionRadius => _collisionRadius;
        public LayerMask CollisionMask => _collisionMask;
        public float GroundClearance => _groundClearance;
    }
}
