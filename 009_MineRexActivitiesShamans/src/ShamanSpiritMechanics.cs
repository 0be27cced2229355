/*
 * Tracks a spirit's anger from 0 to 100 and turns it into a mood and a stream of random
 * misbehaviours. Anger rises with real time at a fixed, non-negative pace and moves by configured
 * amounts for player events, clamped to that range. Mood is read from anger against the configured
 * thresholds. Tick counts down a jittered, mood-dependent interval and picks a weighted action
 * each time it expires, with the spirit's definition zeroing or doubling weights. Reaching 100 is
 * final: every mutator then returns false without changing anything, so true is reported only on
 * the call that crosses into rampage.
 */
using System;
using System.Collections.Generic;

namespace MineRex.Activities.Shamans
{
    public enum SpiritMood
    {
        Calm,
        Mischief,
        Angry,
        Rampage,
    }

    public enum SpiritAction
    {
        Creak,
        Nudge,
        Whistle,
        Hide,
        ThrowLight,
        LightsOut,
        ThrowHeavy,
        PushPlayer,
        SpoilRite,
    }

    public enum SpiritEvent
    {
        CorrectStep,
        WrongStep,
        CorrectOffering,
        WrongRite,
        DislikedTool,
        Noise,
    }

    public sealed class SpiritBrain
    {
        public const float MaxAnger = 100f;

        readonly ShamanConfig _config;
        readonly SpiritDefinition _spirit;
        readonly float _angerPerMinute;
        readonly Random _random;
        /// <summary>
        /// Seconds left until the next action. It can go negative inside Tick until the while loop
        /// refills it.
        /// </summary>
        float _untilMischief;

        public SpiritBrain(ShamanConfig config, SpiritDefinition spirit, float angerPerMinute, int seed)
        {
            _config = config;
            _spirit = spirit;
            _angerPerMinute = UnityEngine.Mathf.Max(0f, angerPerMinute);
            _random = new Random(seed);
            _untilMischief = NextInterval();
        }

        public float Anger { get; private set; }

        public SpiritMood Mood => MoodFor(Anger, _config);

        public bool IsRampage => Mood == SpiritMood.Rampage;

        static readonly (SpiritAction action, float weight)[] CalmActions =
        {
            (SpiritAction.Creak, 4f),
            (SpiritAction.Nudge, 3f),
            (SpiritAction.Whistle, 1f),
        };

        static readonly (SpiritAction action, float weight)[] MischiefActions =
        {
            (SpiritAction.Nudge, 2f),
            (SpiritAction.Whistle, 2f),
            (SpiritAction.Hide, 3f),
            (SpiritAction.ThrowLight, 4f),
            (SpiritAction.LightsOut, 1.5f),
        };

        static readonly (SpiritAction action, float weight)[] AngryActions =
        {
            (SpiritAction.ThrowLight, 2f),
            (SpiritAction.ThrowHeavy, 3f),
            (SpiritAction.PushPlayer, 3f),
            (SpiritAction.SpoilRite, 2f),
            (SpiritAction.LightsOut, 1f),
            (SpiritAction.Hide, 1f),
        };

        /// <summary>
        /// Checks from the top: 100 or more is Rampage whatever the config says, then the Angry and
        /// Mischief thresholds. For example, with AngryFrom 60 and MischiefFrom 30, anger 45 is
        /// Mischief.
        /// </summary>
        public static SpiritMood MoodFor(float anger, ShamanConfig config)
        {
            if (anger >= MaxAnger) return SpiritMood.Rampage;
            if (anger >= config.AngryFrom) return SpiritMood.Angry;
            return anger >= config.MischiefFrom ? SpiritMood.Mischief : SpiritMood.Calm;
        }

        /// <summary>
        /// Moves the anger up over real time. The pace never lets itself fall:
        /// "keep offering gifts and ignore me" has to stay a losing strategy.
        /// Returns true once the spirit has reached rampage.
        /// </summary>
        public bool Tick(float deltaTime, List<SpiritAction> actions)
        {
            if (IsRampage || deltaTime <= 0f) return false;
            AddAnger(_angerPerMinute * deltaTime / 60f);
            // Returns before the timer advances, so the tick that causes rampage queues no action.
            if (IsRampage) return true;

            _untilMischief -= deltaTime;
            // The loop catches up when deltaTime spans several intervals, queuing one action per
            // expiry. Each new interval uses the mood after this tick's anger gain, and a null
            // list still uses up the random rolls.
            while (_untilMischief <= 0f)
            {
                actions?.Add(PickAction());
                _untilMischief += NextInterval();
            }
            return false;
        }

        /// <summary>
        /// Adds the configured delta for the event and returns true only if this call pushes anger
        /// to 100.
        /// </summary>
        public bool Apply(SpiritEvent spiritEvent)
        {
            if (IsRampage) return false;
            AddAnger(DeltaFor(spiritEvent));
            return IsRampage;
        }

        /// <summary>
        /// Works like Apply with an explicit delta. A negative delta can lower anger, but never
        /// below 0 and not after rampage.
        /// </summary>
        public bool Raise(float delta)
        {
            if (IsRampage) return false;
            AddAnger(delta);
            return IsRampage;
        }

        public float DeltaFor(SpiritEvent spiritEvent)
        {
            switch (spiritEvent)
            {
                case SpiritEvent.CorrectStep: return _config.CorrectStep;
                case SpiritEvent.WrongStep: return _config.WrongStep;
                case SpiritEvent.CorrectOffering: return _config.CorrectOffering;
                case SpiritEvent.WrongRite: return _config.WrongRite;
                case SpiritEvent.DislikedTool:
                    // When no dislike is set, the event costs no anger.
                    return string.IsNullOrEmpty(_spirit?.Dislikes) ? 0f : _config.DislikedTool;
                case SpiritEvent.Noise:
                    // Noise-sensitive spirits take the base noise delta times the configured
                    // multiplier.
                    return _spirit != null && _spirit.NoiseSensitive
                        ? _config.Noise * _config.NoiseSensitiveMultiplier
                        : _config.Noise;
            }
            return 0f;
        }

        void AddAnger(float delta) => Anger = UnityEngine.Mathf.Clamp(Anger + delta, 0f, MaxAnger);

        float NextInterval()
        {
            var baseInterval = Mood == SpiritMood.Angry ? _config.AngryInterval
                : Mood == SpiritMood.Mischief ? _config.MischiefInterval
                : _config.CalmInterval;
            // Jitter scales the base by a factor drawn from [1 − IntervalJitter, 1 +
            // IntervalJitter), so a base of 10 with jitter 0.3 gives 7 to 13 seconds. The 0.25
            // floor stops Tick's loop from spinning on zero or negative results.
            var jitter = 1f + ((float)_random.NextDouble() * 2 - 1) * _config.IntervalJitter;
            return UnityEngine.Mathf.Max(0.25f, baseInterval * jitter);
        }

        SpiritAction PickAction()
        {
            // PickAction only runs below rampage, so these three tables cover every mood it can
            // see.
            var table = Mood == SpiritMood.Angry ? AngryActions
                : Mood == SpiritMood.Mischief ? MischiefActions
                : CalmActions;
            var total = 0f;
            foreach (var (action, weight) in table)
            {
                total += WeightFor(action, weight);
            }

            // Walks the cumulative weights. In the calm table (4, 3, 1), a roll of 5 passes Creak
            // (5 − 4 = 1) and lands on Nudge (1 − 3 ≤ 0). The last entry is the fallback when
            // float rounding leaves the roll just above zero.
            var roll = (float)_random.NextDouble() * total;
            foreach (var (action, weight) in table)
            {
                roll -= WeightFor(action, weight);
                if (roll <= 0f) return action;
            }
            return table[table.Length - 1].action;
        }

        const float FavoriteMultiplier = 2f;

        /// <summary>
        /// NeverActions beats FavoriteActions, so an action listed in both gets weight 0. A
        /// favourite alone is doubled, for example ThrowLight goes from 4 to 8 in Mischief.
        /// </summary>
        float WeightFor(SpiritAction action, float weight)
        {
            if (_spirit == null) return weight;
            if (Contains(_spirit.NeverActions, action)) return 0f;
            return Contains(_spirit.FavoriteActions, action) ? weight * FavoriteMultiplier : weight;
        }

        static bool Contains(List<string> names, SpiritAction action)
        {
            if (names == null) return false;
            foreach (var name in names)
            {
                // Names that TryParseAction cannot parse match nothing.
                if (ShamanIds.TryParseAction(name, out var parsed) && parsed == action) return true;
            }
            return false;
        }
    }
}
