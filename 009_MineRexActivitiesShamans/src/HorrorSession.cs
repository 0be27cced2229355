/*
 * Runs one round's threat cycle and sealing ritual as plain state advanced by the caller. Tick
 * moves the clock, regenerates probe charges and raises or lowers Pressure. Once Pressure reaches
 * 60 after 25 seconds, exposure or noise starts the cycle Warning, Hunting, Recovering, then
 * Watching again. Use and HoldIncense drive progress: flour and mirror at the lair set the two
 * evidence bits, holding incense with both sets SealStep 1, and timed bell then drum beats raise
 * it to 3, which seals and triggers a warning.
 */
using System;

namespace MineRex.Activities.Shamans
{
    public sealed class HorrorSession
    {
        public const float WarningSeconds = 6f;
        public const float HuntSeconds = 24f;
        public const int ProbeCharges = 3;
        public const float RitualShieldSeconds = 2.5f;

        private readonly HorrorTuning _tuning;
        /// <summary>
        /// Session clock summed from Tick. _lastBeat and _repelReady are times on this clock.
        /// </summary>
        private float _time;
        /// <summary>
        /// Counts down only during Warning, Hunting and Recovering. Watching ignores it.
        /// </summary>
        private float _phaseLeft;
        private float _repelReady;
        public const float ProbeRegenSeconds = 25f;

        public const float BeatMin = 0.7f;
        public const float BeatMax = 1.4f;

        public int FlourLeft { get; private set; } = ProbeCharges;
        public int MirrorLeft { get; private set; } = ProbeCharges;
        private float _flourRegen;
        private float _mirrorRegen;

        public HorrorSession() : this(HorrorTuning.Neutral)
        {
        }

        public HorrorSession(HorrorTuning tuning)
        {
            _tuning = tuning;
        }

        public HorrorThreat Threat { get; private set; }
        public float Pressure { get; private set; }
        public int Evidence { get; private set; }
        public int SealStep { get; private set; }
        public int Beats { get; private set; }
        public float IncenseProgress { get; private set; }
        public float RepelledLeft { get; private set; }

        /// <summary>
        /// For 2.5 seconds after a counted beat, exposure leaves Pressure unchanged instead of
        /// raising it.
        /// </summary>
        public bool RitualShielded { get { return Beats > 0 && _time - _lastBeat < RitualShieldSeconds; } }
        public bool Sealed { get { return SealStep >= 3; } }
        public bool HasTrace { get { return (Evidence & 1) != 0; } }
        public bool HasReflection { get { return (Evidence & 2) != 0; } }

        /// <summary>
        /// Starting at negative infinity makes the first beat's gap infinite, which restarts the
        /// streak and is accepted because Beats is then 0.
        /// </summary>
        private float _lastBeat = float.NegativeInfinity;

        public void Tick(float seconds, bool someoneExposed)
        {
            // Zero, negative, NaN or infinite deltas are ignored, so they cannot corrupt the clock
            // or timers.
            if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
            {
                return;
            }

            _time += seconds;
            RepelledLeft = Math.Max(0f, RepelledLeft - seconds);
            Regen(ref _flourRegen, FlourLeft, seconds, v => FlourLeft = v);
            Regen(ref _mirrorRegen, MirrorLeft, seconds, v => MirrorLeft = v);

            if (!someoneExposed || !RitualShielded)
            {
                // The result is clamped to 0..100. Example: 2 seconds exposed with a PressureScale
                // of 1.2 adds 1.92, and 2 seconds unexposed removes 1.2.
                Pressure = Clamp(Pressure + seconds * (someoneExposed ? 0.8f * _tuning.PressureScale : -0.6f));
            }

            if (Threat == HorrorThreat.Watching)
            {
                // The 25-second grace reuses ProbeRegenSeconds as its threshold.
                if (someoneExposed && _time >= ProbeRegenSeconds && Pressure >= 60f)
                {
                    BeginWarning();
                }

                return;
            }

            _phaseLeft -= seconds;
            if (_phaseLeft > 0f)
            {
                return;
            }

            if (Threat == HorrorThreat.Warning)
            {
                Threat = HorrorThreat.Hunting;
                _phaseLeft = HuntSeconds * _tuning.HuntScale;
                return;
            }

            if (Threat == HorrorThreat.Hunting)
            {
                Threat = HorrorThreat.Recovering;
                // Recovering lasts a fixed, unscaled 22 seconds. Capping Pressure at 42 means it
                // must climb back to 60 before the next warning.
                _phaseLeft = 22f;
                Pressure = Math.Min(Pressure, 42f);
                return;
            }

            Threat = HorrorThreat.Watching;
        }

        /// <summary>
        /// Regen takes the count by value and writes it back through set, because properties cannot
        /// be passed by ref. One charge returns per 25 seconds while below the cap, and time beyond
        /// 25 is dropped.
        /// </summary>
        private static void Regen(ref float timer, int left, float seconds, Action<int> set)
        {
            if (left >= ProbeCharges)
            {
                timer = 0f;
                return;
            }

            timer += seconds;
            if (timer >= ProbeRegenSeconds)
            {
                timer = 0f;
                set(left + 1);
            }
        }

        /// <summary>
        /// Refills probes and clears evidence and the beat streak. SealStep is untouched, and
        /// incense progress is kept once the first seal step is reached.
        /// </summary>
        public void ResetEvidence()
        {
            Evidence = 0;
            FlourLeft = ProbeCharges;
            MirrorLeft = ProbeCharges;
            _flourRegen = 0f;
            _mirrorRegen = 0f;
            if (SealStep == 0)
            {
                IncenseProgress = 0f;
            }

            Beats = 0;
            _lastBeat = float.NegativeInfinity;
        }

        /// <summary>
        /// Negative amounts count as 0. Unlike Tick, the warning gate here does not require
        /// exposure.
        /// </summary>
        public void AddNoise(float amount)
        {
            Pressure = Clamp(Pressure + Math.Max(amount, 0f) * _tuning.NoiseScale);
            if (_time >= ProbeRegenSeconds && Pressure >= 60f && Threat == HorrorThreat.Watching)
            {
                BeginWarning();
            }
        }

        public void Calm(float amount)
        {
            Pressure = Clamp(Pressure - Math.Max(0f, amount));
        }

        private void BeginWarning()
        {
            Threat = HorrorThreat.Warning;
            _phaseLeft = WarningSeconds;
        }

        /// <summary>
        /// Incense is the only tool that works during a hunt. It repels for 5 seconds with a
        /// 25-second cooldown. Outside that case, hunting or a sealed session blocks every tool.
        /// </summary>
        public HorrorUse Use(string tool, bool atLair)
        {
            if (tool == "incense" && Threat == HorrorThreat.Hunting && _time >= _repelReady)
            {
                _repelReady = _time + ProbeRegenSeconds;
                RepelledLeft = 5f;
                return HorrorUse.Repelled;
            }

            if (Threat == HorrorThreat.Hunting || Sealed)
            {
                return HorrorUse.None;
            }

            // Flour used after its evidence is already found falls past every later check and
            // returns None. Mirror behaves the same way.
            if (tool == "flour" && !HasTrace)
            {
                if (FlourLeft <= 0)
                {
                    return HorrorUse.Empty;
                }

                // A charge is spent even away from the lair, where the use gives Wasted and 5
                // noise instead of 8.
                FlourLeft--;
                if (atLair)
                {
                    Evidence |= 1;
                    AddNoise(8f);
                    return HorrorUse.Trace;
                }

                AddNoise(5f);
                return HorrorUse.Wasted;
            }

            if (tool == "mirror" && !HasReflection)
            {
                if (MirrorLeft <= 0)
                {
                    return HorrorUse.Empty;
                }

                MirrorLeft--;
                if (atLair)
                {
                    Evidence |= 2;
                    AddNoise(8f);
                    return HorrorUse.Reflection;
                }

                AddNoise(5f);
                return HorrorUse.Wasted;
            }

            if (tool == "bell" || tool == "drum")
            {
                // Outside the lair, or with the wrong instrument, a strike only adds 12 noise.
                // Step 1 needs bell, step 2 needs drum, and step 0 accepts neither.
                if (!atLair || (SealStep == 1 ? tool != "bell" : SealStep == 2 ? tool != "drum" : true))
                {
                    AddNoise(12f);
                    return HorrorUse.Noise;
                }

                var since = _time - _lastBeat;
                // A pause longer than 3 seconds restarts the streak without penalty.
                if (since > 3f)
                {
                    Beats = 0;
                }

                // Within a streak, gaps must be 0.7 to 1.4 seconds. Too fast costs 14 noise and
                // too slow costs 10, and this strike begins a new streak of 1.
                if (Beats > 0 && (since < BeatMin || since > BeatMax))
                {
                    AddNoise(since < BeatMin ? 14f : 10f);
                    Beats = 1;
                    _lastBeat = _time;
                    return HorrorUse.OffBeat;
                }

                _lastBeat = _time;
                Beats++;
                // Example: bell strikes at t=10, 11 and 12 on step 1 give Beats 1, 2, 3 and
                // advance to SealStep 2. Step 2 needs 4 drum beats.
                if (Beats >= (SealStep == 1 ? 3 : 4))
                {
                    SealStep++;
                    Beats = 0;
                    // Resetting _lastBeat ends the ritual shield at once, so the next step starts
                    // fresh.
                    _lastBeat = float.NegativeInfinity;
                    if (Sealed)
                    {
                        // Sealing restarts the Warning phase with the full 6 seconds.
                        BeginWarning();
                        return HorrorUse.Sealed;
                    }
                }

                return HorrorUse.Beat;
            }

            return HorrorUse.None;
        }

        /// <summary>
        /// Requires both evidence bits and SealStep 0. Returns true only on the call that brings
        /// progress to 4 and sets SealStep 1.
        /// </summary>
        public bool HoldIncense(float seconds, bool valid)
        {
            if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
            {
                return false;
            }

            if (SealStep != 0 || Evidence != 3)
            {
                return false;
            }

            // Progress is kept within 0..4. Valid holding outside a hunt adds 1 per second, and
            // anything else drains 0.5 per second. So 3 valid seconds followed by 2 invalid ones
            // leave 2.
            IncenseProgress = Math.Max(0f, Math.Min(4f, IncenseProgress + seconds * (valid && Threat != HorrorThreat.Hunting ? 1f : -0.5f)));
            if (IncenseProgress < 4f)
            {
                return false;
            }

            SealStep = 1;
            AddNoise(10f);
            return true;
        }

        private static float Clamp(float value)
        {
            return Math.Max(0f, Math.Min(100f, value));
        }
    }
}
