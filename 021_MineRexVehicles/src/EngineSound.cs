/*
 * Drives a vehicle's engine audio from its replicated state. Awake loads clips from Resources
 * under Engine/{voice} and builds one child 3D AudioSource per clip. Each Update maps engine speed
 * to an rpm, splits that rpm into crossfade weights for three looping layers, and scales them by a
 * speed-based level. That level is ducked while the one-shot first-gear or shift-up clip is
 * fading. EngineSoundRules holds the pure math, plus drift, first-gear and shift decision helpers.
 * A source whose clip is missing stays null and is skipped everywhere.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.Vehicles
{

/// <summary>
/// Звук двигателя: три постоянных цикла (холостой/средний/высокий), которые плавно
/// перетекают друг в друга по оборотам — без щелчков на переключении передачи.
/// Слышен всем игрокам поблизости (направленный, на диапазоне слышимости).
/// </summary>
[RequireComponent(typeof(Vehicle))]
public sealed class EngineSound : MonoBehaviour
{
    [Tooltip("Радиус слышимости, м. На улице слышно, в машине — рядом.")]
    [SerializeField, Min(1f)] private float _radius = 45f;
    [SerializeField, Range(0f, 1f)] private float _volume = 0.5f;

    /// <summary>
    /// Any of these may be null when its clip is absent. The first-gear and shift sources have
    /// looping turned off, so they play once.
    /// </summary>
    private AudioSource _idle, _mid, _high, _drift, _firstGear, _shift;
    /// <summary>
    /// This holds the last seen value of the vehicle's shift counter, and a change plays the shift
    /// clip. The initialized flag stays false until the vehicle is network-spawned. Until then the
    /// baseline is re-read every frame, so a counter value taken before spawn does not fire a
    /// shift.
    /// </summary>
    private uint _lastShiftSequence;
    private bool _shiftSequenceInitialized;
    private float _shiftWeight;
    private bool _firstGearWasActive;
    /// <summary>
    /// Each weight moves between 0 and 1 by fadeStep per frame. _stillTime counts seconds spent
    /// driven at an absolute speed below 0.5.
    /// </summary>
    private float _firstGearWeight, _driftWeight, _stillTime;
    private Vehicle _vehicle;
    private VehicleConfig _config;
    private string _voice;
    /// <summary>
    /// This is set once PrepareSources has run with a non-empty voice. It does not depend on any
    /// clip being found.
    /// </summary>
    private bool _ready;

    /// <summary>Текущие обороты (0…1) — для тестов и HUD.</summary>
    public float Speed => _vehicle != null ? _vehicle.EngineSpeed : 0f;

    /// <summary>Папка семпла для этой машины — Resources/Engine/{Voice}/… .</summary>
    public string Voice => _voice;

    /// <summary>Текущая громкость слоёв — для тестов.</summary>
    public void LayerVolumes(out float idle, out float mid, out float high)
    {
        idle = _idle != null ? _idle.volume : 0f;
        mid = _mid != null ? _mid.volume : 0f;
        high = _high != null ? _high.volume : 0f;
    }

    private void Awake()
    {
        _vehicle = GetComponent<Vehicle>();
        _config = _vehicle.Config;
        _voice = _config != null ? _config.EngineVoice : "priora";
        PrepareSources();
    }

    private void PrepareSources()
    {
        // Returning early here keeps sources from being created twice. An empty voice leaves
        // _ready false, so Update retries every frame.
        if (_ready || string.IsNullOrEmpty(_voice)) return;
        // Папка семпла = EngineVoice из конфига машины.
        _idle = MakeSource("EngineIdle", $"Engine/{_voice}/idle");
        _mid = MakeSource("EngineMid", $"Engine/{_voice}/mid");
        _high = MakeSource("EngineHigh", $"Engine/{_voice}/high");
        _drift = MakeSource("Drift", $"Engine/{_voice}/drift");
        _firstGear = MakeSource("FirstGear", $"Engine/{_voice}/first-gear");
        if (_firstGear != null) _firstGear.loop = false;
        _shift = MakeSource("ShiftUp", $"Engine/{_voice}/shift-up");
        if (_shift != null) _shift.loop = false;
        _ready = true;
    }

    /// <summary>
    /// Stops everything and clears the fade state, so re-enabling starts from silence. Clearing the
    /// initialized flag makes Update re-read the shift baseline, so shifts that happened while
    /// disabled do not replay.
    /// </summary>
    private void OnDisable()
    {
        if (_idle != null) _idle.Stop();
        if (_mid != null) _mid.Stop();
        if (_high != null) _high.Stop();
        if (_drift != null) _drift.Stop();
        if (_firstGear != null) _firstGear.Stop();
        if (_shift != null) _shift.Stop();
        _shiftSequenceInitialized = false;
        _shiftWeight = 0f;
        _firstGearWasActive = false;
        _firstGearWeight = _driftWeight = 0f;
        _stillTime = 0f;
    }

    private AudioSource MakeSource(string name, string resourcePath)
    {
        AudioClip clip = Resources.Load<AudioClip>(resourcePath);
        // A null return is treated as "no layer" by every caller.
        if (clip == null) return null;  // семпла нет — этот слой просто молчит

        var go = new GameObject(name);
        go.transform.SetParent(transform, false);  // звук едет с машиной
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        // The sound is fully 3D with linear rolloff, full volume up to 4 m. With the default
        // radius it falls to silence at 45 m.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 4f;
        source.maxDistance = _radius;
        source.volume = 0f;  // до первого кадра update не гремит
        return source;
    }

    private void Update()
    {
        if (!_ready)
        {
            PrepareSources();
            if (!_ready) return;
        }

        // With a config, fadeStep is deltaTime divided by SoundFadeSeconds. For example, 0.25 s at
        // 60 fps gives about 0.067 per frame, which is a 15-frame fade. Without a config the step
        // is 1, an instant switch.
        bool driven = _vehicle != null && _vehicle.HasDriver;
        // скорость нарастания/сброса (секунд до полной/нулевой громкости)
        float fadeStep = _config != null ? Time.deltaTime / _config.SoundFadeSeconds : 1f;
        if (!_shiftSequenceInitialized)
        {
            _lastShiftSequence = _vehicle.GearShiftSequence;
            _shiftSequenceInitialized = _vehicle.IsNetworkSpawned;
        }
        // Any change of the counter updates the baseline. The clip plays only when someone is
        // driving.
        if (_lastShiftSequence != _vehicle.GearShiftSequence)
        {
            _lastShiftSequence = _vehicle.GearShiftSequence;
            if (driven && _shift != null) _shift.Play();
        }
        if (_shift != null)
        {
            if (!driven) _shift.Stop();
            // The weight follows isPlaying, so it ramps up while the one-shot plays and fades back
            // after it ends.
            _shiftWeight = Mathf.MoveTowards(_shiftWeight,
                _shift.isPlaying ? 1f : 0f, fadeStep);
            _shift.volume = _config != null
                ? _shiftWeight * _config.ShiftSoundVolume * Sfx.EffectsVolume : 0f;
        }
        bool firstGearNow = driven && _vehicle.FirstGearSoundActive;
        if (_firstGear != null)
        {
            // The clip plays only on the rising edge of firstGearNow. Holding the state does not
            // restart it.
            if (firstGearNow && !_firstGearWasActive) _firstGear.Play();
            _firstGearWasActive = firstGearNow;
            _firstGearWeight = Mathf.MoveTowards(_firstGearWeight,
                firstGearNow && _firstGear.isPlaying ? 1f : 0f, fadeStep);
            _firstGear.volume = _config != null
                ? _firstGearWeight * _config.FirstGearVolume * Sfx.EffectsVolume : 0f;
            // It stops when nobody drives, or once it is inactive and fully faded, so an inactive
            // clip does not keep running.
            if (!driven || (!firstGearNow && _firstGearWeight <= 0f)) _firstGear.Stop();
        }
        // отдельный эффект дрифта: короткий шорох покрышек, только когда реально уходит
        _driftWeight = Mathf.MoveTowards(_driftWeight,
            driven && _vehicle.DriftSoundActive ? 1f : 0f, fadeStep);
        // The drift loop goes through Apply, which starts and stops it around the 0.001 volume
        // threshold.
        Apply(_drift, _driftWeight, _config != null
            ? _config.DriftSoundVolume * Sfx.EffectsVolume : 0f);

        // обороты — от скорости; после долгой стоянки двигатель затихает
        float speed = driven ? _vehicle.EngineSpeed : 0f;
        // Stillness is counted only while driven. Moving at 0.5 or more in either direction, or
        // losing the driver, resets it.
        if (driven && Mathf.Abs(speed) < 0.5f) _stillTime += Time.deltaTime;
        else _stillTime = 0f;
        float shutoffSeconds = _config != null ? _config.EngineStillShutoffSeconds : 5f;
        // With a 5 s shutoff, the engine goes silent after 5 s below 0.5 speed and comes back once
        // the car moves.
        bool audible = EngineSoundRules.EngineAudible(driven, speed, _stillTime, shutoffSeconds);
        float maxSpeed = _config != null ? _config.MaxSpeed : 26f;
        float idleRpm = _config != null ? _config.EngineIdleRpm : 850f;
        float midRpm = _config != null ? _config.EngineMidRpm : 2200f;
        float topRpm = _config != null ? _config.EngineTopRpm : 4200f;
        // With speed 13, max 26, idle 850 and top 4200, speed01 is 0.5, which gives an rpm of
        // 2525.
        float rpm = EngineSoundRules.RpmForSpeed(speed, maxSpeed, idleRpm, topRpm);
        // For rpm 2525 with mid 2200, the bounds are 1525 and 3200. That rpm falls in the
        // mid-to-high band, so toHigh is 0.325, which gives mid 0.675 and high 0.325.
        EngineSoundRules.LayerVolumes(rpm, idleRpm, midRpm, topRpm,
            out float wIdle, out float wMid, out float wHigh);

        // общая громкость растёт со скоростью
        float level = audible
            ? _volume * EngineSoundRules.VolumeForSpeed(speed,
                maxSpeed, idleRpm, topRpm) * Sfx.EffectsVolume
            : 0f;
        // The loops duck while first gear or shift is audible. A shift weight of 1 silences them
        // entirely.
        level *= (1f - _firstGearWeight) * (1f - _shiftWeight);
        Apply(_idle, wIdle, level);
        Apply(_mid, wMid, level);
        Apply(_high, wHigh, level);
    }

    /// <summary>
    /// Слой получает громкость weight*level; при нулевой громкости
    /// останавливается, при ненулевой — снова запускается.
    /// </summary>
    private void Apply(AudioSource source, float weight, float level)
    {
        if (source == null) return;
        float target = weight * level;
        source.volume = target;

        // The 0.001 threshold decides playback, so a layer with zero weight is stopped rather than
        // left playing muted.
        if (target > 0.001f && !source.isPlaying) source.Play();
        else if (target <= 0.001f && source.isPlaying) source.Stop();
    }
}

/// <summary>
/// Чистые правила двигательных звуков. Здесь нет AudioSource или FishNet: сервер,
/// владелец прибора и наблюдатели применяют одинаковые правила к replicated-данным.
/// </summary>
public static class EngineSoundRules
{
    /// <summary>
    /// An angle of 90 or more never counts as drifting.
    /// </summary>
    public static bool IsDrifting(float speed, float angle, bool grounded, bool hasDriver,
        float minSpeed, float minAngle)
        => hasDriver && grounded && speed >= minSpeed && angle >= minAngle && angle < 90f;

    public static bool FirstGearActive(float forwardSpeed, float acceleration, bool grounded,
        bool driver, bool wasActive, bool armed, float endSpeed, float minAcceleration)
    {
        // Outside the open range (0, endSpeed) the result is false, whatever the previous state.
        if (!driver || !grounded || forwardSpeed <= 0f || forwardSpeed >= endSpeed) return false;
        // Starting needs the armed flag and acceleration of at least minAcceleration. Staying on
        // only needs acceleration of at least -minAcceleration.
        if (!wasActive) return armed && acceleration >= minAcceleration;
        // Событие переднего фронта достаточно активировать один раз; затем для гистерезиса
        // проверяем только, что ускорение не упало ниже -minAcceleration.
        return acceleration >= -minAcceleration;
    }

    /// <summary>
    /// This is true only when the previous frame was in first gear, speed has reached endSpeed, and
    /// the car is still accelerating.
    /// </summary>
    public static bool ShouldShiftUp(bool wasFirstGear, float forwardSpeed, float acceleration,
        bool grounded, bool hasDriver, float endSpeed)
        => wasFirstGear && grounded && hasDriver && forwardSpeed >= endSpeed && acceleration > 0f;

    public static float RpmForSpeed(float speed, float maxSpeed, float idleRpm, float topRpm)
    {
        // Negative speed clamps to 0, so reversing sits at idle rpm. A maxSpeed of 0.01 or less
        // also gives idle rpm.
        float speed01 = maxSpeed > 0.01f ? Mathf.Clamp01(Mathf.Max(0f, speed) / maxSpeed) : 0f;
        return Mathf.Lerp(idleRpm, topRpm, speed01);
    }

    public static void LayerVolumes(float rpm, float idleRpm, float midRpm, float highRpm,
        out float idle, out float mid, out float high)
    {
        // Границы переходов — середины между опорными оборотами трёх тонов.
        float idleHighRpm = (idleRpm + midRpm) * 0.5f;
        float midHighRpm = (midRpm + highRpm) * 0.5f;
        // At or below the idle/mid midpoint only the idle layer sounds. At or above the mid/high
        // midpoint only the high layer sounds.
        if (rpm <= idleHighRpm) { idle = 1f; mid = 0f; high = 0f; return; }
        if (rpm >= midHighRpm) { idle = 0f; mid = 0f; high = 1f; return; }
        if (rpm < midRpm)
        {
            // Between the idle/mid midpoint and midRpm, idle fades into mid. Mid reaches full
            // weight exactly at midRpm.
            float toMid = InverseLerp(idleHighRpm, midRpm, rpm);
            idle = 1f - toMid; mid = toMid; high = 0f;
        }
        else
        {
            float toHigh = InverseLerp(midRpm, midHighRpm, rpm);
            idle = 0f; mid = 1f - toHigh; high = toHigh;
        }
    }

    public static float VolumeForSpeed(float speed, float maxSpeed, float idleRpm, float topRpm)
    {
        float rpm = RpmForSpeed(speed, maxSpeed, idleRpm, topRpm);
        float rpm01 = Mathf.InverseLerp(idleRpm, topRpm, rpm);
        // The level runs from 0.35 at idle rpm to 1 at top rpm. At speed 13 of 26, rpm01 is 0.5,
        // which gives 0.675.
        return Mathf.Lerp(0.35f, 1f, rpm01);
    }

    public static bool EngineAudible(bool driven, float forwardSpeed, float stillTime,
        float shutoffSeconds, float speedEpsilon = 0.5f)
    {
        if (!driven) return false;
        // A shutoff of zero or less means the engine never goes quiet while driven.
        float shutoff = shutoffSeconds <= 0f ? float.PositiveInfinity : shutoffSeconds;
        return Mathf.Abs(forwardSpeed) >= speedEpsilon || stillTime < shutoff;
    }

    private static float InverseLerp(float from, float to, float value)
    {
        // A zero-width range becomes a step at to, which avoids dividing by zero.
        if (Mathf.Abs(to - from) < 0.00001f) return value >= to ? 1f : 0f;
        return Mathf.Clamp01((value - from) / (to - from));
    }
}
}
