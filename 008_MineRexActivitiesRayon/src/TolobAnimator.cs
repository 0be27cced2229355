/*
 * Drives the Animator components under a child named "Body" from per-frame pose input, using the
 * table of variant ids and clip names in TolobAnimIds. The caller invokes Show every frame. Show
 * runs the inputs through a pose filter, blends float parameters toward their targets, picks an
 * idle or run variant, and fades in an upper layer for talking, gestures and walking spits.
 * PlaySpit, PlaySneakHit and SetVariant are one-off requests, and Show picks up their effect on
 * later frames through shared timers and the held variant. A parameter is written only when the
 * name set collected by Refresh contains it, so a controller lacking a parameter is skipped
 * quietly.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Rayon
{

/// <summary>
/// Индексы вариантов аниматора и имена клипов.
/// </summary>
public static class TolobAnimIds
{
    /// <summary>
    /// Layer looked up by name on each animator. Animators without it get no layer weight and no
    /// cross-fades.
    /// </summary>
    public const string UpperLayer = "Upper";

    /// <summary>
    /// Ids are grouped by tens: stand and emotion poses from 1, squats from 30, bench from 40,
    /// movement from 50. ChooseVariant compares against Bench (40) to decide what survives while
    /// talking.
    /// </summary>
    public const int Pockets = 1, LookAround = 2, AdjustTrousers = 3, Bored = 4, Phone = 5, Smoke = 6,
                     Drink = 7, DrunkIdle = 8, WallLean = 9, Wave = 10, Whistle = 11, Cheer = 12,
                     Dance = 13, Flinch = 14, LaughPoint = 15, Provoke = 16, Handshake = 17, Punch = 18,
                     KnifeIdle = 19, AskSmoke = 20, Disappointed = 21;
    public const int SquatHang = 30, SquatGround = 31, SquatSmoke = 32, SquatPush = 33;
    public const int Bench = 40, BenchTalk = 41, BenchDrink = 42, BenchCheer = 43;
    public const int DrunkWalk = 50, RunChase = 51, RunFlee = 52;

    public const string StandTalkIdle    = "Talk_Idle_Loop";
    public const string SquatTalkIdle    = "SquatTalk_Idle_Loop";
    public const string SpitWalkClip     = "Stand_SpitWalk";

    /// <summary>Длительность варианта стоя или сидя; -1, если такого нет.</summary>
    public static float SecondsOf(int id)
    {
        // Linear search over the stand table, then the squat table. Bench and movement ids, and 0,
        // fall through to -1. An entry with zero Seconds returns 0, which ChooseVariant treats as
        // having no fixed length.
        foreach (var (variant, _, seconds) in StandVariants) if (variant == id) return seconds;
        foreach (var (variant, _, seconds) in SquatVariants) if (variant == id) return seconds;
        return -1f;
    }

    // Длительность указана только у некоторых; у остальных 0.
    public static readonly (int Id, string Clip, float Seconds)[] StandVariants =
    {
        (Pockets, "Stand_Pockets_Loop", 0f), (LookAround, "Stand_LookAround_Loop", 0f), (AdjustTrousers, "Stand_AdjustTrousers_Loop", 0f),
        (Bored, "Stand_Bored_Loop", 0f), (Phone, "Stand_Phone_Loop", 0f), (Smoke, "Stand_Smoke_Loop", 0f),
        (Drink, "Stand_Drink", 2.5f), (DrunkIdle, "Stand_DrunkIdle_Loop", 0f), (WallLean, "Stand_WallLean_Loop", 0f),
        (Wave, "Emotion_Wave", 1.5f), (Whistle, "Emotion_Whistle", 2f), (Cheer, "Emotion_Cheer_Loop", 0f),
        (Dance, "Emotion_Dance_Loop", 0f), (Flinch, "Emotion_Flinch", 0.6f), (LaughPoint, "Emotion_LaughPoint_Loop", 0f),
        (Provoke, "Emotion_Provoke_Loop", 0f), (Handshake, "Emotion_Handshake_Loop", 0f), (Punch, "Fight_Punch", 0.65f),
        (KnifeIdle, "Fight_KnifeIdle_Loop", 0f), (AskSmoke, "Smoke_Ask_Loop", 2.4f), (Disappointed, "Smoke_Disappointed_Loop", 2.4f),
    };
    public static readonly (int Id, string Clip, float Seconds)[] SquatVariants =
    {
        (SquatHang, "Squat_Hang_Loop", 0f), (SquatGround, "Squat_Ground_Loop", 0f), (SquatSmoke, "Squat_Smoke_Loop", 0f),
        (SquatPush, "Squat_PushReact_Loop", 0.85f),
    };
    /// <summary>
    /// These have no durations, so SecondsOf never matches these ids.
    /// </summary>
    public static readonly (int Id, string Clip)[] BenchVariants =
    {
        (BenchTalk, "Bench_Talk_Loop"), (BenchDrink, "Bench_Drink_Loop"), (BenchCheer, "Bench_Cheer_Loop"),
    };
    public static readonly (int Id, string Clip)[] MoveVariants =
    {
        (DrunkWalk, "Move_DrunkWalk_Loop"), (RunChase, "Move_RunChase_Loop"), (RunFlee, "Move_RunFlee_Loop"),
    };
    /// <summary>
    /// Show picks one of these at random for each animator, choosing this list or SquatGestures by
    /// the current squat state.
    /// </summary>
    public static readonly string[] StandGestures =
    {
        "Talk_PalmsUp_Loop", "Talk_Chop_Loop", "Talk_Point_Loop", "Talk_Show_Loop", "Talk_Beckon_Loop",
        "Talk_Chest_Loop", "Talk_Scratch_Loop", "Talk_Shrug_Loop", "Talk_Nod_Loop", "Talk_ShakeHead_Loop",
        "Talk_PointAside", "Talk_Wave", "Talk_Both", "Talk_HeadLean",
    };
    public static readonly string[] SquatGestures =
    {
        "SquatTalk_PalmsUp_Loop", "SquatTalk_Chop_Loop", "SquatTalk_Point_Loop", "SquatTalk_Show_Loop",
        "SquatTalk_Beckon_Loop", "SquatTalk_Chest_Loop", "SquatTalk_Scratch_Loop", "SquatTalk_Shrug_Loop",
        "SquatTalk_Nod_Loop", "SquatTalk_ShakeHead_Loop", "SquatTalk_PointAside", "SquatTalk_Wave", "SquatTalk_Both",
        "SquatTalk_HeadLean",
    };
    /// <summary>
    /// Every id here and in QuietSquat has 0 seconds in its table, so ChooseVariant holds them for
    /// a random 5–12 s.
    /// </summary>
    public static readonly int[] QuietStand = { Pockets, LookAround, AdjustTrousers, Bored };
    public static readonly int[] QuietSquat = { SquatHang, SquatGround, SquatSmoke };
}

/// <summary>
/// Толоб в том виде, в каком его видно: вариант позы, походка, падение, жесты верхним слоем.
/// </summary>
[RequireComponent(typeof(TolobNpc))]
public sealed class TolobAnimator : MonoBehaviour
{
    /// <summary>
    /// Blend rate per second for Speed, Squat and Talk, so a full 0 to 1 swing takes 1 / 8 = 0.125
    /// s.
    /// </summary>
    private const float Blend = 8f;
    public const string SpeedParam = "Speed", SquatParam = "Squat", TalkParam = "Talk", DownParam = "Down",
                        FallTrigger = "FallTrigger", DeadParam = "Dead", SpitParam = "Spit", VariantParam = "Variant",
                        PhaseParam = "Phase";
    public const string SpitTrigger = "SpitTrigger", SneakHitTrigger = "SneakHitTrigger";
    const float SpitSeconds = 0.9f;
    const float UpperFade = 6f;
    /// <summary>
    /// The smoothed speed must exceed 3.9 to start the run and drop to 3.3 or below to stop it.
    /// </summary>
    const float RunEnterSpeed = 3.9f, RunExitSpeed = 3.3f;
    /// <summary>
    /// Rate of the exponential speed smoothing. At 50 fps the weight per frame is 1 − e^(−2.5 ×
    /// 0.02) ≈ 0.049.
    /// </summary>
    const float SpeedAverage = 2.5f;
    /// <summary>
    /// Values of Show's state byte: 2 sets the Dead parameter, and 3 selects the flee run while
    /// moving.
    /// </summary>
    const byte DeadState = 2, FleeingState = 3;
    /// <summary>
    /// Ranges in seconds for Random.Range: the gap between gestures, the pause after a quiet pose
    /// ends, and how long an untimed quiet pose is held.
    /// </summary>
    static readonly Vector2 GestureEvery = new(1.5f, 4f), QuietBreak = new(4f, 10f), QuietHold = new(5f, 12f);

    Animator[] _animators = new Animator[0];
    /// <summary>
    /// Parameter names of the first animator that has a controller. They are used as the filter for
    /// every animator.
    /// </summary>
    readonly HashSet<string> _params = new();
    /// <summary>
    /// Animators already shown once. Refresh clears this set, so re-collected animators get their
    /// first-show setup again.
    /// </summary>
    readonly HashSet<Animator> _started = new();
    readonly TolobPoseFilter _pose = new();

    Transform _body;
    float _speed, _speedAverage;
    bool _running;
    float _squat, _talk, _upper;
    float _spitUntil, _spitWalkUntil;
    /// <summary>
    /// _quietAt starts at 0, so the first still, non-talking frame picks a quiet pose at once.
    /// </summary>
    float _nextGesture, _quietAt, _holdUntil;
    int _variant;
    bool _moving, _shownDown;

    public int Variant => _variant;
    /// <summary>Вариант, показанный в последнем кадре.</summary>
    public int ShownVariant { get; private set; }

    void Awake() => Refresh();

    /// <summary>Заново собирает аниматоры тела и их параметры.</summary>
    public void Refresh()
    {
        _body = transform.Find("Body");
        // Inactive animators are included here. Active() filters them out each time they are used.
        _animators = _body != null ? _body.GetComponentsInChildren<Animator>(true) : new Animator[0];
        _params.Clear();
        _started.Clear();
        _shownDown = false;
        foreach (var animator in _animators)
        {
            if (animator == null || animator.runtimeAnimatorController == null) continue;
            foreach (var parameter in animator.parameters) _params.Add(parameter.name);
            // Stops after the first animator with a controller, so _params holds only that
            // animator's parameter names.
            return;
        }
    }

    /// <summary>Плевок: на ходу — клипом верхнего слоя, стоя — триггером.</summary>
    public void PlaySpit()
    {
        _spitUntil = Time.time + SpitSeconds;
        // _moving is the filtered value stored by the last Show.
        if (_moving)
        {
            // While this timer runs, Show keeps the upper layer at full weight and holds back
            // gestures.
            _spitWalkUntil = Time.time + SpitSeconds;
            foreach (var animator in Active()) CrossFade(animator, TolobAnimIds.SpitWalkClip);
        }
        else
        {
            // Drops the held pose. The next Show sends Variant 0 unless a new quiet pose is
            // already due.
            _variant = 0;
            foreach (var animator in Active()) SetTrigger(animator, SpitTrigger);
        }
    }

    /// <summary>Удар исподтишка — триггером.</summary>
    public void PlaySneakHit()
    {
        _variant = 0;
        foreach (var animator in Active()) SetTrigger(animator, SneakHitTrigger);
    }

    /// <summary>Задаёт вариант позы на указанное время; не больше нуля — бессрочно.</summary>
    public void SetVariant(int id, float seconds)
    {
        _variant = id;
        // Example: seconds 3 at time 10 holds the pose until 13. A value of zero or less uses
        // float.MaxValue, so only talking (for ids below 40) or another call replaces the pose.
        _holdUntil = seconds > 0 ? Time.time + seconds : float.MaxValue;
    }

    /// <summary>
    /// state is a byte compared against DeadState and FleeingState. A speed of 0 makes the filter
    /// receive 1 or 0 from moving instead.
    /// </summary>
    public void Show(bool moving, bool squat, bool talking, bool down, float deltaTime,
        byte state = 0, float speed = 0f)
    {
        if (_animators.Length == 0) Refresh();

        // The filtered values replace the raw arguments for the rest of the method.
        _pose.Update(speed > 0f ? speed : moving ? 1f : 0f, squat, down, deltaTime);
        moving = _pose.Moving;
        squat = _pose.Squat;
        down = _pose.Down;

        // True only on the frame where down becomes true after being false, so FallTrigger fires
        // once per fall.
        var risen = down && !_shownDown;

        _shownDown = down;
        _moving = moving;
        _speed = Mathf.MoveTowards(_speed, moving ? 1f : 0f, Blend * deltaTime);
        _squat = Mathf.MoveTowards(_squat, squat ? 1f : 0f, Blend * deltaTime);
        // Talk fades to 0 while down, even if talking is requested.
        _talk = Mathf.MoveTowards(_talk, talking && !down ? 1f : 0f, Blend * deltaTime);
        var spit = Time.time < _spitUntil ? 1f : 0f;
        // Moving at 5 from an average of 0 at 50 fps gives about 0.25 after one frame, so short
        // bursts do not switch to running.
        _speedAverage = Mathf.Lerp(_speedAverage, moving ? speed : 0f, 1f - Mathf.Exp(-SpeedAverage * deltaTime));

        // Гистерезис: на границе скорости бег не включается и не выключается каждый кадр.
        _running = _running ? _speedAverage > RunExitSpeed : _speedAverage > RunEnterSpeed;

        var variant = ChooseVariant(moving, squat, talking, down, state);
        ShownVariant = variant;

        var spitWalk = Time.time < _spitWalkUntil;
        // A walking spit forces the upper layer to full weight even without talk, and being down
        // forces it to 0.
        var talk = down ? 0f : Mathf.Max(_talk, spitWalk ? 1f : 0);
        _upper = Mathf.MoveTowards(_upper, talk, UpperFade * deltaTime);

        // Gestures depend on the blended _talk, not the raw flag. They can start about 0.06 s (0.5
        // / 8) after talking begins.
        var gesture = _talk > 0.5f && !spitWalk && Time.time >= _nextGesture;
        // One shared timer drives all animators, but each animator then picks its own random
        // gesture.
        if (gesture) _nextGesture = Time.time + Random.Range(GestureEvery.x, GestureEvery.y);

        foreach (var animator in Active())
        {
            // HashSet.Add returns false for an animator already seen, so this block runs once per
            // animator until the next Refresh.
            var firstShow = _started.Add(animator);
            if (firstShow)
            {
                if (_params.Contains(PhaseParam)) animator.SetFloat(PhaseParam, Random.value);   // не все разом
                if (squat)                        animator.Play(SquatParam, 0, Random.value);     // сразу в сед, без старта стоя
            }

            Set(animator, SpeedParam, _speed);
            Set(animator, SquatParam, _squat);
            Set(animator, TalkParam, _talk);
            Set(animator, DownParam, down ? 1f : 0f);
            if (down && (risen || firstShow) && _params.Contains(FallTrigger)) animator.SetTrigger(FallTrigger);
            Set(animator, DeadParam, state == DeadState ? 1f : 0f);
            Set(animator, SpitParam, spit);
            // Sent every frame, even when unchanged. The value 0 means no variant.
            if (_params.Contains(VariantParam)) animator.SetInteger(VariantParam, variant);

            var upper = animator.GetLayerIndex(TolobAnimIds.UpperLayer);
            // Animators without the upper layer stop here, after the base parameters have been
            // set.
            if (upper < 0) continue;

            animator.SetLayerWeight(upper, _upper);
            if (gesture)
            {
                var gestures = squat ? TolobAnimIds.SquatGestures : TolobAnimIds.StandGestures;
                CrossFade(animator, gestures[Random.Range(0, gestures.Length)]);
            }
            else if (_talk > 0.5f && _upper < 0.05f)
            {
                // Верхний слой ещё не проявился — сразу ставим позу разговора.
                CrossFade(animator, squat ? TolobAnimIds.SquatTalkIdle : TolobAnimIds.StandTalkIdle);
            }
        }
    }

    /// <summary>
    /// Выбор варианта: лёжа — 0, на ходу — бег, на месте — тихие позы по очереди.
    /// </summary>
    int ChooseVariant(bool moving, bool squat, bool talking, bool down, byte state)
    {
        // Lying down shows 0 but leaves _variant untouched, so a held pose resumes after getting
        // up. The same holds while moving.
        if (down) return 0;
        if (moving)
        {
            if (state == FleeingState) return TolobAnimIds.RunFlee;
            // When the smoothed speed is between 3.3 and 3.9, the previous choice is kept through
            // _running.
            return _running ? TolobAnimIds.RunChase : 0;
        }

        // Expiry is checked only while standing still, so a pose that timed out during a walk is
        // cleared on the first still frame.
        if (_variant != 0 && Time.time >= _holdUntil)
        {
            _variant = 0;
            _quietAt = Time.time + Random.Range(QuietBreak.x, QuietBreak.y);
        }
        // Example: a pose ending at 20 s sets _quietAt to between 24 and 30 s. SecondsOf returns 0
        // for every quiet id, so the new pose then holds for 5–12 s.
        if (_variant == 0 && !talking && Time.time >= _quietAt)
        {
            var pool = squat ? TolobAnimIds.QuietSquat : TolobAnimIds.QuietStand;
            _variant = pool[Random.Range(0, pool.Length)];
            var seconds = TolobAnimIds.SecondsOf(_variant);
            _holdUntil = Time.time + (seconds > 0 ? seconds : Random.Range(QuietHold.x, QuietHold.y));
        }

        // В разговоре позы ниже скамеечных сбрасываются.
        if (talking && _variant < TolobAnimIds.Bench) _variant = 0;

        return _variant;
    }

    /// <summary>
    /// Re-filters on every call, so destroyed, controller-less or disabled animators are skipped
    /// without a Refresh.
    /// </summary>
    IEnumerable<Animator> Active()
    {
        foreach (var animator in _animators)
            if (animator != null && animator.runtimeAnimatorController != null && animator.isActiveAndEnabled)
                yield return animator;
    }

    void Set(Animator animator, string name, float value)
    {
        // A parameter missing from the collected names is skipped without error.
        if (_params.Contains(name)) animator.SetFloat(name, value);
    }

    void SetTrigger(Animator animator, string name)
    {
        if (_params.Contains(name))
        {
            animator.SetTrigger(name);
            // The trigger is cleared a second later, so one that no transition consumed does not
            // stay set beyond that second.
            StartCoroutine(ResetTriggerLater(animator, name));
        }
    }

    IEnumerator ResetTriggerLater(Animator animator, string name)
    {
        yield return new WaitForSeconds(1f);
        // The animator may be destroyed during the wait, and Unity's null check covers that.
        if (animator != null) animator.ResetTrigger(name);
    }

    static void CrossFade(Animator animator, string state)
    {
        var layer = animator.GetLayerIndex(TolobAnimIds.UpperLayer);
        // A 0.2 s fixed-time cross-fade on the upper layer only. Nothing happens if the layer is
        // missing.
        if (layer >= 0) animator.CrossFadeInFixedTime(state, 0.2f, layer);
    }
}
}
