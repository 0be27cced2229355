using UnityEngine;
using MineRex.Cinema;
using MineRex.Core;

namespace MineRex.Stadium
{

/// <summary>
/// Keeps the two attractions from talking over each other. Visitors can hear both mediums at the
/// same time, so when someone is physically inside one venue, the stream coming from the other
/// venue is ducked rather than hard-cut. Cutting felt abrupt; ducking preserves both sources while
/// giving theatre visitors the dominant sound.
///
/// Containment is decided against each venue's playback area rather than the whole building
/// collider.
/// </summary>
public sealed class VenueAmbience : MonoBehaviour
{
    /// <summary>How far the secondary source is turned down when its venue is in use elsewhere.</summary>
    public const float DuckedVolume = 0.15f;

    /// <summary>Regular side sconces dim by this factor while a film occupies the indoor venue.</summary>
    public const float CinemaDimmedLight = 0.12f;

    /// <summary>The venue switch turns interior illumination fully off.</summary>
    public const float CinemaLightsOffLevel = 0f;

    /// <summary>Screen light level for the darkened auditorium. Film stays visible without white-out.</summary>
    public const float HallFilmAmbient = 0.45f;

    /// <summary>Ambient level while the film hall is dark.</summary>
    public const float HallDarkAmbient = 0.12f;

    /// <summary>Cinema playback area half extents in local space.</summary>
    public static readonly Vector3 CinemaHalf = new(8f, 8f, 8f);

    /// <summary>Stadium playback area half extents, a 26 × 16 × 18 volume.</summary>
    public static readonly Vector3 StadiumHalf = new(13f, 8f, 9f);

    /// <summary>Whether a point lies within a centre-and-rotation box volume.</summary>
    public static bool IsInside(Vector3 point, Vector3 center, Quaternion rotation, Vector3 half)
    {
        // Works in the box's own frame, so a rotated venue is tested along its own axes rather
        // than world axes.
        var local = Quaternion.Inverse(rotation) * (point - center);
        // The vertical test is one-sided: from 1 below the centre up to half.y, so the centre
        // marks floor level; with StadiumHalf a point 2 below the centre is outside.
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z &&
               local.y >= -1f && local.y <= half.y;
    }

    /// <summary>Volume an emitter should run at, given whether the listener is inside the other, active venue.</summary>
    public static float DuckFor(bool insideOtherVenue, bool otherVenueActive)
    {
        // Only the pair (inside, active) ducks to 0.15; an idle venue never turns the other source
        // down, even with the listener inside it.
        return insideOtherVenue && otherVenueActive ? DuckedVolume : 1f;
    }

    StadiumMusic _music;
    CinemaScreen _cinema;
    AudioListener _listener;
    Transform _cinemaRoot;
    Bounds _cinemaBounds;
    Light[] _cinemaLamps;
    float[] _cinemaLampBase;
    bool[] _hallLamps;
    float _searchTimer;

    void Awake()
    {
        _music = GetComponent<StadiumMusic>();
    }

    void OnDestroy()
    {
        IndoorLighting.Multiplier = 1f;
    }

    /// <summary>Measures the theatre shell once and collects its lamps.</summary>
    void CacheCinemaLayout()
    {
        // An object named "CinemaGameplay" hangs below the shell, so its parent is used as the
        // root for bounds and lamps.
        _cinemaRoot = _cinema.name == "CinemaGameplay" ? _cinema.transform.parent : _cinema.transform;
        var sideLights = _cinema.GetComponent<CinemaSideLights>();
        if (sideLights == null) sideLights = _cinema.gameObject.AddComponent<CinemaSideLights>();
        sideLights.Configure(_cinemaRoot, _cinema.Config);
        // Fallback volume used when no Hall renderer is found.
        _cinemaBounds = new Bounds(Vector3.up * (CinemaHalf.y - 1f) * 0.5f,
            new Vector3(CinemaHalf.x * 2f, CinemaHalf.y + 1f, CinemaHalf.z * 2f));
        // The first Hall corner replaces the fallback rather than growing it, so the fallback only
        // survives when no Hall renderer exists.
        var encapsulated = false;
        // Only the Hall renderer defines the auditorium shell; other renderers under the root would
        // stretch the bounds.
        foreach (var renderer in _cinemaRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.name != "Hall") continue;
            var bounds = renderer.localBounds;
            for (var corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z, covering all
                // eight corners once.
                var local = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                                (corner & 4) == 0 ? -1 : 1));
                // Corners go through the renderer's transform into root space, so scale or
                // rotation on the Hall object is carried into the bounds.
                var point = _cinemaRoot.InverseTransformPoint(renderer.transform.TransformPoint(local));
                if (!encapsulated)
                {
                    _cinemaBounds = new Bounds(point, Vector3.zero);
                    encapsulated = true;
                }
                else _cinemaBounds.Encapsulate(point);
            }
        }
        // Extend the shell to just below the floor so lights at floor level count as inside.
        var min = _cinemaBounds.min;
        // The floor is pinned at -1 even when the Hall shell reaches lower, which trims anything
        // below that.
        min.y = -1f;
        _cinemaBounds.SetMinMax(min, _cinemaBounds.max);

        // Collect the cinema's lamps and remember which of them stand inside the hall.
        var lamps = new System.Collections.Generic.List<Light>();
        foreach (var lamp in _cinemaRoot.GetComponentsInChildren<Light>(true))
        {
            if (lamp.name == "Light" || lamp.name == "CinemaInteriorLight") lamps.Add(lamp);
        }
        _cinemaLamps = lamps.ToArray();
        _cinemaLampBase = new float[_cinemaLamps.Length];
        _hallLamps = new bool[_cinemaLamps.Length];
        for (var index = 0; index < _cinemaLamps.Length; index++)
        {
            // Intensities are read once here; later changes made elsewhere are not picked up and
            // fades aim at these values.
            _cinemaLampBase[index] = _cinemaLamps[index].intensity;
            // Hall membership is fixed at cache time, so a lamp moved afterwards keeps its
            // original classification.
            _hallLamps[index] = IsInsideCinema(_cinemaLamps[index].transform.position);
        }
    }

    /// <summary>Whether a world point is inside the indoor cinema shell.</summary>
    public bool IsInsideCinema(Vector3 point)
        => _cinemaRoot != null && _cinemaBounds.Contains(_cinemaRoot.InverseTransformPoint(point));

    void Update()
    {
        if (_music == null)
        {
            return;
        }
        // The cinema and the audio listener are discovered lazily, and re-checked slowly afterwards
        // in case they were created after this component.
        _searchTimer -= Time.deltaTime;
        if (_searchTimer <= 0f)
        {
            if (_cinema == null || _listener == null)
            {
                // The 2-second wait is set only while something is missing; once both are found,
                // searching stops.
                _searchTimer = 2f;
                if (_cinema == null) _cinema = FindAnyObjectByType<CinemaScreen>();
                if (_listener == null) _listener = FindAnyObjectByType<AudioListener>();
            }
        }
        if (_cinema == null || _listener == null)
        {
            return;
        }
        var listener = _listener.transform.position;
        // Layout is cached only once, on the first frame both cinema and listener exist.
        if (_cinemaRoot == null) CacheCinemaLayout();
        var insideCinema = IsInsideCinema(listener);
        var insideStadium = IsInside(listener, _music.transform.position, _music.transform.rotation,
            StadiumHalf);
        // At 3 per second a full swing from 1 to 0.15 takes about 0.28 s.
        var rate = Time.deltaTime * 3f;
        // Each emitter reduces itself while its counterpart is active and the listener is inside the
        // counterpart's venue.
        _music.Duck = Mathf.MoveTowards(_music.Duck, DuckFor(insideCinema, _cinema.IsActive), rate);
        _cinema.Duck = Mathf.MoveTowards(_cinema.Duck, DuckFor(insideStadium, _music.IsActive), rate);

        // Indoor lighting dims while the listener is in the cinema: to the dark-hall level when the
        // lights are switched off, otherwise to the film level during a showing.
        var lightsOff = SettingsService.CurrentOrNull()?.CinemaLightsOff == true;
        var hallAmbient = _cinema.Config != null ? _cinema.Config.DarkHallAmbient : HallDarkAmbient;
        // Outside the cinema the target is 1, so the multiplier recovers over about 0.6 s from the
        // 0.12 fallback level.
        IndoorLighting.Multiplier = Mathf.MoveTowards(IndoorLighting.Multiplier,
            insideCinema ? lightsOff ? hallAmbient : _cinema.IsActive ? HallFilmAmbient : 1f : 1f,
            Time.deltaTime * 1.5f);
        for (var index = 0; index < _cinemaLamps.Length; index++)
        {
            var lampLightsOff = SettingsService.CurrentOrNull()?.CinemaLightsOff == true;
            var lamp = _cinemaLamps[index];
            if (lamp == null) continue;
            // Lamps outside the hall stay on at full strength; hall lamps dim with a showing or the
            // lights-off setting.
            if (!_hallLamps[index]) lamp.enabled = true;
            var target = _cinemaLampBase[index] * (_hallLamps[index]
                ? lampLightsOff ? CinemaLightsOffLevel : _cinema.IsActive ? CinemaDimmedLight : 1f
                : 1f);
            // The step scales with each lamp's own base, so every lamp needs about 0.67 s for a
            // full fade regardless of brightness.
            lamp.intensity = Mathf.MoveTowards(lamp.intensity, target, Time.deltaTime * _cinemaLampBase[index] * 1.5f);
        }
    }
}
}
