/*
 * Drives the world's time of day and everything lit by it. The server stores the tick and hour at
 * which the day began in two synced variables, and each client turns its own TimeManager tick into
 * an hour; an unspawned object instead counts from Time.time since Awake. Every frame Update turns
 * that hour into daylight and golden factors and feeds them to the sun light, ambient colour and
 * probe, fog, a private copy of the skybox material, the stars, the post-processing child and two
 * synthesized audio loops. Awake must find both config and sun for any of this to run, and the
 * instance registers itself as IWorldClock only when no clock is registered yet.
 */
using MineRex.Core;
using MineRex.Data;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineRex.World
{
    /// <summary>
    /// День и ночь на Центре Азии. Один на мир и на всех: начавший сервер фиксирует
    /// свой тик, и время у клиента вычисляется из локального TimeManager. Любой
    /// обратившийся получает IWorldClock. В оффлайне без FishNet-объектов работает по Time.time.
    /// </summary>
    public sealed class DayNightCycle : NetworkBehaviour, IWorldClock
    {
        /// <summary>
        /// Awake disables the component when this or _sun is missing, so Update can rely on both;
        /// the public properties fall back to noon and full daylight instead.
        /// </summary>
        [SerializeField] private DayCycleConfig _config;

        [Tooltip("Направленный свет сцены (солнце)")]
        [SerializeField] private Light _sun;

        [SerializeField] private AudioSource _wind;
        [SerializeField] private AudioSource _crickets;

        /// <summary>
        /// Written only by the server in OnStartServer; clients read them to place the start of the
        /// day on their own tick timeline.
        /// </summary>
        public readonly SyncVar<uint> _startTick = new();
        public readonly SyncVar<float> _startHour = new();

        private NetworkObject _networkObject;
        private AudioClip _windClip;
        private AudioClip _cricketsClip;

        /// <summary>
        /// Probe captured while outdoors, used as the base for indoor dimming and to restore the
        /// light; _skyDimmed says whether the scene currently holds a dimmed version of it.
        /// </summary>
        private SphericalHarmonicsL2 _skyProbe;
        private bool _skyDimmed;

        /// <summary>
        /// Time.time at Awake; the offline clock counts from here.
        /// </summary>
        private float _offlineStart;
        /// <summary>
        /// True only when this instance did the registration, so OnDestroy never removes a clock
        /// registered by another object.
        /// </summary>
        private bool _registeredClock;

        /// <summary>
        /// Skybox that was active when the copy was made; put back on destroy if the copy is still
        /// in use.
        /// </summary>
        private Material _originalSkybox;
        private Material _skyMaterial;
        private SkyStars _stars;
        private HubPostFx _postFx;

        /// <summary>Час 0..24: синхронизированное время, либо оверрайд.</summary>
        public float Hour
        {
            // Priority order: override, then noon without config, then the offline clock, then the
            // networked clock.
            get
            {
                if (HourOverride.HasValue)
                {
                    return HourOverride.Value;
                }

                if (_config == null)
                {
                    return 12f;
                }

                if (!IsNetworkSpawned)
                {
                    return DayCycleMath.HourAt(Time.time - _offlineStart,
                        _config.DayLengthSeconds, _config.StartHour);
                }

                uint tick = TimeManager.Tick;
                // Ticks are unsigned, so a tick at or before the start tick counts as zero elapsed
                // seconds instead of letting the subtraction wrap to a huge value.
                float seconds = tick <= _startTick.Value ? 0f
                    : (float)TimeManager.TicksToTime(tick - _startTick.Value);
                return DayCycleMath.HourAt(seconds, _config.DayLengthSeconds, _startHour.Value);
            }
        }

        public float? HourOverride { get; set; }
        /// <summary>
        /// Derived from Hour on every read, so HourOverride moves it too; without config Daylight
        /// reports full day (1) and NightFactor reports 0.
        /// </summary>
        public float Daylight => _config == null ? 1f
            : DayCycleMath.Daylight(Hour, _config.TwilightDegrees);
        public float NightFactor => _config == null ? 0f : SkyMath.NightFactor(_config, Daylight);
        public DayCycleConfig Config => _config;

        /// <summary>Материал неба, собранный циклом.</summary>
        public Material SkyMaterialForTests => _skyMaterial;
        public SkyStars StarsForTests => _stars;
        public HubPostFx PostFxForTests => _postFx;

        /// <summary>В оффлайне NetworkObject спавнен не бывает: берём локальные часы.</summary>
        private bool IsNetworkSpawned => _networkObject != null && _networkObject.IsSpawned;

        private void Awake()
        {
            // May be null; IsNetworkSpawned then stays false and Hour uses the offline clock.
            _networkObject = GetComponent<NetworkObject>();
            _offlineStart = Time.time;

            // Returning here also skips the audio, sky objects and clock registration below, so a
            // misconfigured cycle never becomes the world clock.
            if (_config == null || _sun == null)
            {
                Debug.LogError("DayNightCycle: не заданы конфиг или солнце.", this);
                enabled = false;
                return;
            }

            // Each loop starts playing silently and Update sets its volume every frame; a null
            // source yields a null clip, which OnDestroy skips.
            _windClip = SetupLoop(_wind, "Wind", AmbientSynth.WindSamples(1));
            _cricketsClip = SetupLoop(_crickets, "Crickets", AmbientSynth.CricketSamples(2));

            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.sun = _sun;

            // Both are created as children of this object, so they go away with it.
            _stars = SkyStars.Create(transform);
            _postFx = HubPostFx.Create(transform);

            // The first cycle wins: a second instance still lights the scene but is not the clock
            // other components receive.
            if (!ServiceLocator.TryGet<IWorldClock>(out _))
            {
                ServiceLocator.Register<IWorldClock>(this);
                _registeredClock = true;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Clients receive both values through the SyncVars and subtract the start tick from
            // their own tick.
            _startTick.Value = TimeManager.Tick;
            _startHour.Value = _config != null ? _config.StartHour : 12f;
        }

        private void Update()
        {
            float hour = Hour;
            float daylight = DayCycleMath.Daylight(hour, _config.TwilightDegrees);
            float golden = DayCycleMath.Golden(hour, _config.GoldenDegrees);

            // Солнце ходит по небу, ночью светит «луна»: тот же DirectionalLight.
            Quaternion sunRot = DayCycleMath.SunRotation(hour, _config.SunAzimuth);
            // The moon is the same light turned as the sun would be twelve hours later: at hour 20
            // it uses the sun rotation for hour 8, since Repeat(32, 24) is 8.
            Quaternion moonRot = DayCycleMath.SunRotation(Mathf.Repeat(hour + 12f, 24f), _config.SunAzimuth);
            // Switches at daylight 0.5, so the light jumps from the sun's position to the moon's
            // in one frame at dusk and dawn.
            _sun.transform.rotation = daylight > 0.5f ? sunRot : moonRot;

            // Colour blends in two steps: golden moves the noon colour toward the sunset colour,
            // then daylight moves the moon colour toward that result; at daylight 0 the light is
            // pure MoonColor whatever golden is.
            Color toward = Color.Lerp(_config.NoonColor, _config.SunsetColor, golden);
            _sun.color = Color.Lerp(_config.MoonColor, toward, daylight);

            // The indoor multiplier scales sun intensity, ambient colour, reflections and the
            // ambient probe together.
            float indoor = IndoorLighting.Multiplier;
            _sun.intensity = Mathf.Lerp(_config.MoonIntensity, _config.NoonIntensity, daylight) * indoor;
            RenderSettings.ambientLight = Color.Lerp(_config.NightAmbient, _config.DayAmbient, daylight) * indoor;
            RenderSettings.reflectionIntensity = indoor;
            DimSkyAmbient(indoor);

            SkyState sky = SkyMath.Evaluate(_config, daylight, golden);
            ApplySky(sky, hour);
            _postFx.Apply(PostFxMath.Evaluate(_config, daylight, golden));

            // Without settings the ambient volume counts as full.
            float ambient = SettingsService.CurrentOrNull()?.AmbientVolume ?? 1f;
            if (_wind != null)
            {
                // Wind never goes silent: at night it plays at half of the configured volume, at
                // full day at all of it.
                _wind.volume = _config.WindVolume * Mathf.Lerp(0.5f, 1f, daylight) * ambient;
            }

            if (_crickets != null)
            {
                // Crickets follow the inverse of daylight: silent at full day, at the configured
                // volume in deep night.
                _crickets.volume = _config.CricketsVolume * (1f - daylight) * ambient;
            }
        }

        /// <summary>
        /// Небесный свод: своя копия материала системного скайбокса, чтобы цикл не
        /// трогал чужой ассет. Перехватывает свежий скайбокс, если его сменили.
        /// </summary>
        private void ApplySky(SkyState sky, float hour)
        {
            // Runs first so the values below go to the current copy and never to a shared skybox
            // asset.
            EnsureSky();

            RenderSettings.fogColor = sky.Horizon;
            // A scene using Linear fog keeps its own fog settings and only gets the horizon
            // colour; any other mode is switched on as exponential squared with the sky's density.
            if (RenderSettings.fogMode != FogMode.Linear)
            {
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogDensity = sky.FogDensity;
            }

            if (_skyMaterial != null)
            {
                // A skybox shader lacking any of these properties is simply left unchanged for it
                // by SetColor and SetFloat.
                SetColor(_skyMaterial, "_SkyTint", sky.SkyTint);
                SetColor(_skyMaterial, "_GroundColor", sky.Horizon);
                SetFloat(_skyMaterial, "_Exposure", sky.Exposure);
                SetFloat(_skyMaterial, "_AtmosphereThickness", sky.Atmosphere);
                SetFloat(_skyMaterial, "_SunSize", sky.SunSize);
            }

            if (_stars != null)
            {
                _stars.Apply(sky.StarAlpha, hour);
            }
        }

        private void EnsureSky()
        {
            Material current = RenderSettings.skybox;
            // Nothing to do without a skybox or while our copy is active; any other material means
            // the skybox was replaced since the last frame and gets copied in turn.
            if (current == null || current == _skyMaterial)
            {
                return;
            }

            if (_skyMaterial != null)
            {
                // The previous copy is no longer used once a new skybox is adopted.
                Destroy(_skyMaterial);
            }

            _originalSkybox = current;
            _skyMaterial = new Material(current) { name = "DayNightSky" };
            RenderSettings.skybox = _skyMaterial;
        }

        private static void SetColor(Material material, string name, Color color)
        {
            if (material.HasProperty(name))
            {
                material.SetColor(name, color);
            }
        }

        private static void SetFloat(Material material, string name, float value)
        {
            if (material.HasProperty(name))
            {
                material.SetFloat(name, value);
            }
        }

        /// <summary>
        /// Ambient-probe — глобальная SH-картина неба. В интерьере она гасится
        /// множителем indoor; снаружи запоминается свежая.
        /// </summary>
        private void DimSkyAmbient(float indoor)
        {
            // At indoor 0.999 or more the scene counts as outdoors: a saved probe is put back
            // first, so the fresh capture below is never a dimmed one.
            if (indoor >= 0.999f)
            {
                if (_skyDimmed)
                {
                    RenderSettings.ambientProbe = _skyProbe;
                    _skyDimmed = false;
                }
                _skyProbe = RenderSettings.ambientProbe;
                return;
            }

            // The base is saved only on the first dimmed frame; rereading the already dimmed probe
            // would compound it, so indoor 0.5 would give 0.5, 0.25, 0.125 instead of a steady
            // 0.5.
            if (!_skyDimmed)
            {
                _skyProbe = RenderSettings.ambientProbe;
            }
            RenderSettings.ambientProbe = _skyProbe * indoor;
            _skyDimmed = true;
        }

        private static AudioClip SetupLoop(AudioSource source, string name, float[] samples)
        {
            if (source == null)
            {
                return null;
            }

            AudioClip clip = AmbientSynth.CreateClip(name, samples);
            source.clip = clip;
            source.loop = true;
            // Spatial blend 0 makes the loop 2D, heard the same wherever the listener is.
            source.spatialBlend = 0f;
            source.playOnAwake = false;
            source.volume = 0f;
            source.Play();
            return clip;
        }

        /// <summary>
        /// Undoes the global changes: the clock registration, the skybox copy, the synthesized
        /// clips and a dimmed probe.
        /// </summary>
        private void OnDestroy()
        {
            if (_registeredClock)
            {
                ServiceLocator.Unregister<IWorldClock>();
            }

            if (_skyMaterial != null)
            {
                // если скайбокс уже заменили, его не трогаем
                if (RenderSettings.skybox == _skyMaterial)
                {
                    RenderSettings.skybox = _originalSkybox;
                }
                Destroy(_skyMaterial);
            }

            if (_windClip != null)
            {
                Destroy(_windClip);
            }

            if (_cricketsClip != null)
            {
                Destroy(_cricketsClip);
            }

            if (_skyDimmed)
            {
                RenderSettings.ambientProbe = _skyProbe; // сцена разобрана — вернём свет
            }
        }
    }
}
