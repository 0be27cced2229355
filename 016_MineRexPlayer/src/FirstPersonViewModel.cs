using MineRex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineRex.Player
{
    /// <summary>
    /// What the arms are like in first person. Every number is in this one file's <c>SerializeField</c>s, so a designer
    /// retunes the view without code: where the hands sit, how far the knife reaches, how heavy a punch feels.
    /// </summary>
    [CreateAssetMenu(fileName = "FirstPersonViewConfig", menuName = "MineRex/Player/First Person View Config")]
    public sealed class FirstPersonViewConfig : ScriptableObject
    {
        [Header("Стойка (кулаки перед собой, локоть — в координатах камеры)")]
        [SerializeField] private ArmPose _guard = new ArmPose(new Vector3(0.17f, -0.29f, 0f), new Vector3(-20f, -10f, -60f));
        [Tooltip("Правая рука с ножом")]
        [SerializeField] private ArmPose _knifeGuard = new ArmPose(new Vector3(0.17f, -0.27f, -0.02f), new Vector3(-24f, -4f, -35f));

        [Header("Удар кулаком (замах → удар → возврат)")]
        [SerializeField] private ArmPose _punchWind = new ArmPose(new Vector3(0.20f, -0.32f, -0.06f), new Vector3(-26f, 0f, -66f));
        [SerializeField] private ArmPose _punchStrike = new ArmPose(new Vector3(0.06f, -0.20f, 0.16f), new Vector3(-8f, -8f, -80f));
        [SerializeField, Min(0.1f)] private float _punchSeconds = 0.34f;

        [Header("Удар ножом")]
        [SerializeField] private ArmPose _stabWind = new ArmPose(new Vector3(0.26f, -0.22f, -0.08f), new Vector3(-38f, 8f, -30f));
        [SerializeField] private ArmPose _stabStrike = new ArmPose(new Vector3(0.10f, -0.18f, 0.20f), new Vector3(-6f, -14f, -34f));
        [SerializeField, Min(0.1f)] private float _stabSeconds = 0.46f;

        [Tooltip("Доля времени на замах и на удар (остальное — возврат)")]
        [SerializeField, Range(0.05f, 0.6f)] private float _windFraction = 0.28f;
        [SerializeField, Range(0.1f, 0.8f)] private float _strikeFraction = 0.50f;

        [Header("Нож в руке")]
        [Tooltip("Положение ножа в правой кисти (локальные координаты руки: кулак на конце предплечья вдоль +Z)")]
        [SerializeField] private Vector3 _knifeGripPosition = new Vector3(0f, -0.02f, 0.445f);
        [SerializeField] private Vector3 _knifeGripEuler = new Vector3(-8f, -32f, 0f);
        [Tooltip("Размер ножа от первого лица: чуть крупнее настоящего, чтобы его было хорошо видно")]
        [SerializeField, Min(0.5f)] private float _knifeScale = 1.30f;
        [Tooltip("Руки опускаются и поднимаются, пока достаёшь нож, с"), SerializeField, Min(0.05f)] private float _drawSeconds = 0.30f;
        [Tooltip("Насколько руки уходят вниз при доставании ножа, м"), SerializeField, Min(0f)] private float _drawDip = 0.25f;

        [Header("Появление и покой")]
        [Tooltip("Руки уходят вниз за кадр, пока не нужны (в руках предмет, сел, упал)")]
        [SerializeField] private ArmPose _lowered = new ArmPose(new Vector3(0.20f, -0.62f, -0.20f), new Vector3(-10f, -14f, -62f));
        [SerializeField, Min(0.05f)] private float _raiseSeconds = 0.22f;
        [Tooltip("Дыхание: амплитуда качания рук, м"), SerializeField, Min(0f)] private float _breathAmplitude = 0.004f;
        [Tooltip("Покачивание при ходьбе: амплитуда, м, и частота шага на скорость 1 м/с")]
        [SerializeField, Min(0f)] private float _bobAmplitude = 0.012f;
        [SerializeField, Min(0f)] private float _bobPerMeter = 1.35f;

        [Header("Стена перед лицом")]
        [Tooltip("Дальше этого препятствия нет — руки не отодвигаем, м"), SerializeField, Min(0.1f)] private float _wallProbe = 0.75f;
        [SerializeField, Min(0f)] private float _maxPullBack = 0.40f;

        [Header("Попадание по тебе")]
        [SerializeField, Min(0f)] private float _hitKick = 0.06f;
        [SerializeField, Min(0.05f)] private float _hitSeconds = 0.25f;

        public ArmPose Guard { get { return _guard; } }
        public ArmPose KnifeGuard { get { return _knifeGuard; } }
        public ArmPose PunchWind { get { return _punchWind; } }
        public ArmPose PunchStrike { get { return _punchStrike; } }
        public float PunchSeconds { get { return _punchSeconds; } }
        public ArmPose StabWind { get { return _stabWind; } }
        public ArmPose StabStrike { get { return _stabStrike; } }
        public float StabSeconds { get { return _stabSeconds; } }
        public float WindFraction { get { return _windFraction; } }
        public float StrikeFraction { get { return _strikeFraction; } }
        public Vector3 KnifeGripPosition { get { return _knifeGripPosition; } }
        public Vector3 KnifeGripEuler { get { return _knifeGripEuler; } }
        public float KnifeScale { get { return _knifeScale; } }
        public float DrawSeconds { get { return _drawSeconds; } }
        public float DrawDip { get { return _drawDip; } }
        public ArmPose Lowered { get { return _lowered; } }
        public float RaiseSeconds { get { return _raiseSeconds; } }
        public float BreathAmplitude { get { return _breathAmplitude; } }
        public float BobAmplitude { get { return _bobAmplitude; } }
        public float BobPerMeter { get { return _bobPerMeter; } }
        public float WallProbe { get { return _wallProbe; } }
        public float MaxPullBack { get { return _maxPullBack; } }
        public float HitKick { get { return _hitKick; } }
        public float HitSeconds { get { return _hitSeconds; } }
    }

    /// <summary>
    /// The pure part of <see cref="FirstPersonViewModel"/> — no objects, so the tests drive every phase.
    /// </summary>
    public static class FirstPersonViewMath
    {
        /// <summary>
        /// How much of the wind-up and of the strike a moment of an action shows: 0..1 each.
        /// </summary>
        public static void StrikeWeights(float t, float windEnd, float strikeEnd, out float wind, out float strike)
        {
            t = Mathf.Clamp01(t);
            // The inspector ranges let the strike end fall before the wind-up ends, so the strike
            // segment is kept at least 0.01 long to avoid dividing by zero. Example: windEnd 0.28,
            // strikeEnd 0.50, t 0.39 gives a segment position of 0.5, which makes wind 0.5 and
            // strike 0.5.
            strikeEnd = Mathf.Max(strikeEnd, windEnd + 0.01f);
            // t is clamped to 0 or more, so t below windEnd can only hold when windEnd is above 0.
            // The division never sees a zero windEnd.
            if (t < windEnd) { wind = Smooth(t / windEnd); strike = 0f; return; }
            if (t < strikeEnd) { float k = Smooth((t - windEnd) / (strikeEnd - windEnd)); wind = 1f - k; strike = k; return; }
            wind = 0f;
            // The return phase ends at strike 0 when t is 1, so a finished action lands exactly on
            // the guard. The 0.01 floor covers a strike end at or near 1.
            strike = 1f - Smooth((t - strikeEnd) / Mathf.Max(0.01f, 1f - strikeEnd));
        }

        public static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0 gives 0, 0.5 gives 0.5 and 1 gives 1, with zero slope at both ends.
            // This makes each phase ease in and out instead of snapping.
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// The guard blended with a wind-up pose and a strike pose — each pulls only its own share.
        /// </summary>
        public static ArmPose Blend(ArmPose rest, ArmPose wind, ArmPose strike, float windWeight, float strikeWeight)
        {
            // Each weight pulls only its own offset from rest. With both weights at 0 the result
            // is exactly the rest pose. Euler angles blend per component, not as rotations.
            return new ArmPose(
                rest.Position + (wind.Position - rest.Position) * windWeight + (strike.Position - rest.Position) * strikeWeight,
                rest.Euler + (wind.Euler - rest.Euler) * windWeight + (strike.Euler - rest.Euler) * strikeWeight);
        }

        public static ArmPose Lerp(ArmPose a, ArmPose b, float t)
        {
            return new ArmPose(Vector3.Lerp(a.Position, b.Position, t), Vector3.Lerp(a.Euler, b.Euler, t));
        }

        /// <summary>
        /// How far to pull the arms back toward the body: what is left of the wall distance, clamped.
        /// </summary>
        public static float PullBack(float distance, float probe, float max)
        {
            // With probe 0.75 and max 0.40, a wall at 0.5 m gives 0.25 and a wall at 0.2 m gives
            // 0.55, clamped to 0.40. No hit (float.MaxValue) goes negative and clamps to 0.
            return Mathf.Clamp(probe - distance, 0f, max);
        }

        /// <summary>
        /// A step bob that grows with the walking speed and vanishes when standing still.
        /// </summary>
        public static Vector2 Bob(float phase, float speedFactor, float amplitude)
        {
            // Phase advances 2π per step. The halved phase gives the sideways sway one cycle per
            // two steps, at 60% of the amplitude. The absolute sine gives one downward dip per
            // step. The speed factor is clamped, so the bob stops growing at 1.
            return new Vector2(Mathf.Cos(phase * 0.5f) * amplitude * 0.6f,
                -Mathf.Abs(Mathf.Sin(phase * 0.5f)) * amplitude) * Mathf.Clamp01(speedFactor);
        }
    }

    /// <summary>
    /// The arms and the knife in first person.
    ///
    /// Nothing here is an animation asset. A pose is a position and a rotation for each arm, and the view adds up where it
    /// wants the hands to be: the guard, a punch that winds one arm up and throws it through, a stab with the right arm,
    /// the knife being drawn, and a hit that knocks both arms back. Raising and lowering, breathing, the step bob and
    /// pulling back from a wall in front of the face are mixed in on top.
    ///
    /// The arms are drawn only by the player's own camera.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class FirstPersonViewModel : MonoBehaviour
    {
        [SerializeField] private FirstPersonViewConfig _config;
        [SerializeField] private Transform _leftArm;
        [SerializeField] private Transform _rightArm;
        [SerializeField] private Transform _knife;

        private Camera _camera;
        private Rigidbody _body;
        private Renderer[] _renderers;
        /// <summary>
        /// A single buffer is shared by every instance. Hits beyond 8 colliders along the ray are
        /// not reported.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[8];

        private bool _wanted;
        private bool _knifeOut;
        private bool _knifeShown;
        private float _raise;
        /// <summary>
        /// Infinity means no draw is running. SetKnife restarts it from 0.
        /// </summary>
        private float _drawTime = float.PositiveInfinity;
        private Action _action;
        private bool _actionRight;
        private float _actionTime;
        /// <summary>
        /// Infinity means no hit reaction is running. PlayHit restarts it from 0.
        /// </summary>
        private float _hitTime = float.PositiveInfinity;
        private float _bobPhase;
        private float _pullBack;
        private float _clock;
        private bool _renderersOn;

        /// <summary>Whether the arms are up, as opposed to lowered out of sight.</summary>
        public bool Visible { get { return _raise > 0.02f; } }
        public bool KnifeShown { get { return _knifeShown; } }
        public bool IsStriking { get { return _action != Action.None; } }
        public FirstPersonViewConfig Config { get { return _config; } }

        public void Configure(FirstPersonViewConfig config, Transform leftArm, Transform rightArm, Transform knife)
        {
            _config = config;
            _leftArm = leftArm;
            _rightArm = rightArm;
            _knife = knife;
        }

        public void Bind(Camera camera, Rigidbody body)
        {
            _camera = camera;
            _body = body;
        }

        private void Awake()
        {
            // Passing true includes inactive children, so the hidden knife's renderers are
            // collected too. Everything starts disabled and only OnBeginCamera enables it. With
            // shadows off, the arms cast none into the world.
            _renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in _renderers)
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.enabled = false;
            }

            if (_knife != null) { _knife.gameObject.SetActive(false); }
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            RenderPipelineManager.endCameraRendering += OnEndCamera;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
        }

        /// <summary>
        /// On for the whole render of the player's own camera while the arms are up, off for every other camera.
        /// </summary>
        private void OnBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Renderers are on only between the begin and end of this camera's render. Any other
            // camera rendering in the same frame finds them off.
            SetRenderers(camera == _camera && Visible);
        }

        private void OnEndCamera(ScriptableRenderContext context, Camera camera)
        {
            SetRenderers(false);
        }

        private void SetRenderers(bool on)
        {
            // The cached state skips the loop when nothing changes. Renderers destroyed since they
            // were collected are skipped.
            if (_renderersOn == on || _renderers == null) { return; }
            _renderersOn = on;
            foreach (Renderer r in _renderers)
            {
                if (r != null) { r.enabled = on; }
            }
        }

        /// <summary>Whether the arms should be up in the guard or lowered out of sight.</summary>
        public void SetWanted(bool wanted)
        {
            _wanted = wanted;
        }

        /// <summary>A knife comes out or goes away. Ignored while nothing changes.</summary>
        public void SetKnife(bool knifeOut)
        {
            // A repeated call does not restart the dip. A real change restarts it from 0, even in
            // the middle of a draw.
            if (_knifeOut == knifeOut) { return; }
            _knifeOut = knifeOut;
            _drawTime = 0f;
        }

        /// <summary>One swing with the fist. <c>rightHand</c> is the arm that throws it; the other stays in the guard.</summary>
        public void PlayPunch(bool rightHand)
        {
            // A new action replaces any running one and starts from its beginning.
            _action = Action.Punch;
            _actionRight = rightHand;
            _actionTime = 0f;
        }

        /// <summary>One thrust with the knife, with the right arm.</summary>
        public void PlayStab()
        {
            _action = Action.Stab;
            _actionRight = true;
            _actionTime = 0f;
        }

        /// <summary>Something hit this player: both arms are knocked back and settle again.</summary>
        public void PlayHit()
        {
            _hitTime = 0f;
        }

        /// <summary>Tests drive the strike from a phase instead of a clock.</summary>
        public void EvaluateForTests(bool knifeOut, int action, bool rightHand, float t)
        {
            _wanted = true;
            _raise = 1f;
            _knifeOut = knifeOut;
            _drawTime = float.PositiveInfinity;
            _action = (Action)action;
            _actionRight = rightHand;
            // t is a 0..1 phase turned into seconds. Apply with instant never advances the action
            // clock, so the pose is evaluated exactly at t. The int casts as 0 None, 1 Punch, 2
            // Stab.
            _actionTime = _action == Action.None ? 0f : t * (_action == Action.Stab ? _config.StabSeconds : _config.PunchSeconds);
            Apply(0f, true);
        }

        /// <summary>
        /// Execution order 250 puts this LateUpdate after scripts at the default order. Nothing
        /// moves until the config and both arms are set.
        /// </summary>
        private void LateUpdate()
        {
            if (_config == null || _leftArm == null || _rightArm == null) { return; }
            Apply(Time.deltaTime, false);
        }

        private void Apply(float deltaTime, bool instant)
        {
            _clock += deltaTime;

            float wantedRaise = _wanted ? 1f : 0f;
            // Raise moves 1/RaiseSeconds per second: 0.22 s from lowered to up.
            _raise = instant ? wantedRaise : Mathf.MoveTowards(_raise, wantedRaise, deltaTime / _config.RaiseSeconds);

            float duration = _action == Action.Stab ? _config.StabSeconds : _config.PunchSeconds;
            if (_action != Action.None && !instant)
            {
                _actionTime += deltaTime;
                // Once cleared, the call below passes phase 0, which gives both weights 0: the
                // plain guard.
                if (_actionTime >= duration) { _action = Action.None; }
            }

            float windWeight, strikeWeight;
            FirstPersonViewMath.StrikeWeights(_action == Action.None ? 0f : _actionTime / duration, _config.WindFraction, _config.StrikeFraction, out windWeight, out strikeWeight);

            ArmPose right = _knifeOut ? _config.KnifeGuard : _config.Guard;
            // The left arm always starts from the fist guard. Only the right arm takes the knife
            // guard.
            ArmPose left = _config.Guard.Mirrored();

            if (_action == Action.Punch)
            {
                if (_actionRight)
                {
                    right = FirstPersonViewMath.Blend(right, _config.PunchWind, _config.PunchStrike, windWeight, strikeWeight);
                }
                else
                {
                    left = FirstPersonViewMath.Blend(left, _config.PunchWind.Mirrored(), _config.PunchStrike.Mirrored(), windWeight, strikeWeight);
                }
            }
            else if (_action == Action.Stab)
            {
                right = FirstPersonViewMath.Blend(right, _config.StabWind, _config.StabStrike, windWeight, strikeWeight);
            }

            // A knife coming out or going away: the hands dip and rise again, and the knife switches at the lowest point.
            float draw = 0f;
            // With 0.30 s and a 0.25 m dip, the hands are lowest at half time. The knife switches
            // there, so before 0.5 KnifeShown still reports the old state.
            if (_drawTime < _config.DrawSeconds)
            {
                _drawTime += instant ? 0f : deltaTime;
                float phase = Mathf.Clamp01(_drawTime / _config.DrawSeconds);
                draw = Mathf.Sin(phase * Mathf.PI) * _config.DrawDip;
                if (phase >= 0.5f) { ShowKnife(_knifeOut); }
            }
            else
            {
                // Once no draw is running, this runs every frame so the knife always matches
                // _knifeOut.
                ShowKnife(_knifeOut);
            }

            float hit = 0f;
            if (_hitTime < _config.HitSeconds)
            {
                _hitTime += instant ? 0f : deltaTime;
                // The kick peaks at half of HitSeconds (0.06 m at 0.125 s). It pushes both arms
                // down and back through the shared offset.
                hit = Mathf.Sin(Mathf.Clamp01(_hitTime / _config.HitSeconds) * Mathf.PI) * _config.HitKick;
            }

            ArmPose lowered = _config.Lowered;
            // Raising is applied after the strike blend, so an action started while lowered plays
            // scaled toward the lowered pose.
            right = FirstPersonViewMath.Lerp(lowered, right, FirstPersonViewMath.Smooth(_raise));
            left = FirstPersonViewMath.Lerp(lowered.Mirrored(), left, FirstPersonViewMath.Smooth(_raise));

            // Only horizontal speed counts, so falling or jumping does not bob.
            float speed = _body != null ? new Vector3(_body.linearVelocity.x, 0f, _body.linearVelocity.z).magnitude : 0f;
            // One step per 1/BobPerMeter metres: at 1.35, about every 0.74 m walked.
            _bobPhase += deltaTime * speed * _config.BobPerMeter * Mathf.PI * 2f;
            // Dividing by 4 gives the full bob amplitude from 4 m/s upward.
            Vector2 bob = FirstPersonViewMath.Bob(_bobPhase, speed / 4f, _config.BobAmplitude);
            // At 1.7 rad/s one breath lasts about 3.7 s.
            float breath = Mathf.Sin(_clock * 1.7f) * _config.BreathAmplitude;

            float pull = FirstPersonViewMath.PullBack(WallDistance(), _config.WallProbe, _config.MaxPullBack);
            // The pull eases at 2.5 m/s, so the full 0.40 m takes 0.16 s.
            _pullBack = instant ? pull : Mathf.MoveTowards(_pullBack, pull, deltaTime * 2.5f);

            // The hit kick enters both y and z. The left arm negates x so the sway mirrors.
            Vector3 shared = new Vector3(bob.x, bob.y + breath - draw - hit, -_pullBack - hit);
            _rightArm.localPosition = right.Position + shared;
            // The arms tilt 60° per metre of pull back: 0.40 m gives 24°.
            _rightArm.localRotation = Quaternion.Euler(right.Euler + new Vector3(_pullBack * 60f, 0f, 0f));
            _leftArm.localPosition = left.Position + new Vector3(-shared.x, shared.y, shared.z);
            _leftArm.localRotation = Quaternion.Euler(left.Euler + new Vector3(_pullBack * 60f, 0f, 0f));
        }

        private void ShowKnife(bool shown)
        {
            _knifeShown = shown;
            if (_knife == null) { return; }
            // Grip placement and the renderer refresh run only when visibility actually changes.
            if (_knife.gameObject.activeSelf != shown)
            {
                _knife.gameObject.SetActive(shown);
                if (shown)
                {
                    _knife.localPosition = _config.KnifeGripPosition;
                    _knife.localRotation = Quaternion.Euler(_config.KnifeGripEuler);
                    _knife.localScale = Vector3.one * _config.KnifeScale;
                    // The renderers are collected again to pick up any added under the arms since
                    // Awake. They take the current on/off state, so a knife appearing mid-render
                    // matches.
                    _renderers = GetComponentsInChildren<Renderer>(true);
                    foreach (Renderer r in _renderers)
                    {
                        r.shadowCastingMode = ShadowCastingMode.Off;
                        r.receiveShadows = false;
                        r.enabled = _renderersOn;
                    }
                }
            }
        }

        private float WallDistance()
        {
            // Without a bound camera, the parent transform is used as the eye.
            Transform eye = _camera != null ? _camera.transform : transform.parent;
            // No eye returns float.MaxValue, which PullBack turns into no pull.
            if (eye == null) { return float.MaxValue; }
            int n = Physics.RaycastNonAlloc(eye.position, eye.forward, Hits, _config.WallProbe, ~0, QueryTriggerInteraction.Ignore);
            float closest = float.MaxValue;
            Transform root = eye.root;
            for (int i = 0; i < n; i++)
            {
                // Hits under the player's own root are ignored, so its own colliders never count
                // as a wall. The results are not sorted, so the nearest one is searched for.
                if (Hits[i].collider.transform.root != root && Hits[i].distance < closest) { closest = Hits[i].distance; }
            }

            return closest;
        }

        private enum Action { None, Punch, Stab }
    }
}
