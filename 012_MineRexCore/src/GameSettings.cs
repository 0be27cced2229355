/*
 * Player settings as a JsonUtility-serializable object made of private serialized fields with
 * defaults, plain get/set properties, a per-channel volume lookup and a copy made by JSON round
 * trip. Setters store values as given with no clamping or checks, so ranges such as the "0..1"
 * volume header are only inspector labels.
 */
using System;
using UnityEngine;

namespace MineRex.Core
{
    [Serializable]
    public sealed class GameSettings
    {
        /// <summary>
        /// New objects get this value through the _version initializer; the Version setter can
        /// overwrite it freely.
        /// </summary>
        public const int CurrentVersion = 1;

        [SerializeField] int _version = CurrentVersion;

        [Header("Графика")]
        [SerializeField] private int _qualityLevel = -1;
        [SerializeField] int _resolutionWidth;
        [SerializeField] int _resolutionHeight;
        /// <summary>
        /// Fullscreen, VSync, ambilight, blood and hints start on; fields without an initializer,
        /// such as invert Y, cinema lights-off and the onboarding flag, start false.
        /// </summary>
        [SerializeField] bool _fullscreen = true;
        [SerializeField] int _fpsLimit;
        [SerializeField] bool _vSync = true;

        [Header("Звук, 0..1")]
        [SerializeField] private float _masterVolume = 1f;
        [SerializeField] private float _effectsVolume = 1f;
        [SerializeField] private float _ambientVolume = 1f;
        [SerializeField] private float _voiceVolume = 1f;
        [SerializeField] private float _musicVolume = 1f;
        [SerializeField] float _cinemaVolume = 1f;
        [SerializeField] bool _cinemaLightsOff;
        [SerializeField] bool _cinemaAmbilight = true;
        /// <summary>
        /// Has no initializer, so a new object holds VoiceMode's zero value.
        /// </summary>
        [SerializeField] VoiceMode _voiceMode;

        [Header("Управление")]
        [SerializeField] float _mouseSensitivity = 1f;
        [SerializeField] float _fieldOfView = 75f;
        [SerializeField] bool _invertY;
        /// <summary>
        /// Stored as one string; the property turns null into an empty string on both get and set,
        /// so readers never see null.
        /// </summary>
        [SerializeField] string _bindingOverrides = string.Empty;

        [Header("Прочее")]
        [SerializeField] string _language = "ru";
        [SerializeField] bool _blood = true;
        [SerializeField] bool _showHints = true;
        [SerializeField] float _uiScale = 1f;
        [SerializeField] bool _onboardingDone;

        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public int QualityLevel
        {
            get { return _qualityLevel; }
            set { _qualityLevel = value; }
        }

        public int ResolutionWidth
        {
            get { return _resolutionWidth; }
            set { _resolutionWidth = value; }
        }

        public int ResolutionHeight
        {
            get { return _resolutionHeight; }
            set { _resolutionHeight = value; }
        }

        public bool Fullscreen
        {
            get { return _fullscreen; }
            set { _fullscreen = value; }
        }

        public int FpsLimit
        {
            get { return _fpsLimit; }
            set { _fpsLimit = value; }
        }

        public bool VSync
        {
            get { return _vSync; }
            set { _vSync = value; }
        }

        public float MasterVolume
        {
            get { return _masterVolume; }
            set { _masterVolume = value; }
        }

        public float EffectsVolume
        {
            get { return _effectsVolume; }
            set { _effectsVolume = value; }
        }

        public float AmbientVolume
        {
            get { return _ambientVolume; }
            set { _ambientVolume = value; }
        }

        public float VoiceVolume
        {
            get { return _voiceVolume; }
            set { _voiceVolume = value; }
        }

        public float MusicVolume
        {
            get { return _musicVolume; }
            set { _musicVolume = value; }
        }

        public float CinemaVolume
        {
            get { return _cinemaVolume; }
            set { _cinemaVolume = value; }
        }

        public bool CinemaLightsOff
        {
            get { return _cinemaLightsOff; }
            set { _cinemaLightsOff = value; }
        }

        public bool CinemaAmbilight
        {
            get { return _cinemaAmbilight; }
            set { _cinemaAmbilight = value; }
        }

        public float FieldOfView
        {
            get { return _fieldOfView; }
            set { _fieldOfView = value; }
        }

        public VoiceMode VoiceMode
        {
            get { return _voiceMode; }
            set { _voiceMode = value; }
        }

        public float MouseSensitivity
        {
            get { return _mouseSensitivity; }
            set { _mouseSensitivity = value; }
        }

        public bool InvertY
        {
            get { return _invertY; }
            set { _invertY = value; }
        }

        public string BindingOverrides
        {
            get { return _bindingOverrides ?? string.Empty; }
            set { _bindingOverrides = value ?? string.Empty; }
        }

        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }

        public bool ShowHints
        {
            get { return _showHints; }
            set { _showHints = value; }
        }

        public bool OnboardingDone
        {
            get { return _onboardingDone; }
            set { _onboardingDone = value; }
        }

        public bool Blood
        {
            get { return _blood; }
            set { _blood = value; }
        }

        public float UiScale
        {
            get { return _uiScale; }
            set { _uiScale = value; }
        }

        /// <summary>
        /// Maps four channels to their fields; any other channel gets 1, so MasterVolume and
        /// CinemaVolume are never returned here.
        /// </summary>
        public float VolumeOf(AudioChannel channel)
        {
            switch (channel)
            {
                case AudioChannel.Effects:
                    return _effectsVolume;
                case AudioChannel.Ambient:
                    return _ambientVolume;
                case AudioChannel.Voice:
                    return _voiceVolume;
                case AudioChannel.Music:
                    return _musicVolume;
                default:
                    return 1f;
            }
        }

        public GameSettings Clone()
        {
            // Round-trips through JsonUtility, so the copy holds every serialized field by value
            // and edits to it leave the original unchanged.
            return JsonUtility.FromJson<GameSettings>(JsonUtility.ToJson(this));
        }
    }
}
