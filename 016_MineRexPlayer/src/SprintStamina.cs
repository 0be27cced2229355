/*
 * Tracks a sprint reserve from 0 to 1: Tick drains it while sprint is wanted and refills it
 * otherwise. Once the reserve empties, sprinting stays locked until it climbs back to
 * ResumeFraction. When Enabled is false, every Tick resets the reserve to full and passes the
 * sprint request straight through.
 */
using System;

namespace MineRex.Player
{
    /// <summary>
    /// Запас бега: 2 с спринта, перезарядка 5 с, после обнуления спринт запрещён
    /// до 30%. Пока логика выключена, запас вечный.
    /// </summary>
    public sealed class SprintStamina
    {
        public bool Enabled { get; set; }
        public float MaxSeconds { get; set; } = 2f;
        public float RechargeSeconds { get; set; } = 5f;
        public float ResumeFraction { get; set; } = 0.3f;

        /// <summary>0..1.</summary>
        public float Value { get; private set; } = 1f;

        public bool Exhausted { get; private set; }

        /// <summary>True, когда реально включилось ускорение.</summary>
        public bool Tick(float deltaTime, bool wantsSprint)
        {
            if (!Enabled)
            {
                Value = 1f;
                Exhausted = false;
                return wantsSprint;
            }

            if (deltaTime <= 0f)
                return false;

            if (wantsSprint && !Exhausted && Value > 0f)
            {
                // Drains one full bar per MaxSeconds, and the 0.01 floor prevents division by
                // zero; for example, a deltaTime of 0.5 with MaxSeconds 2 removes 0.25.
                Value -= deltaTime / Math.Max(0.01f, MaxSeconds);
                if (Value <= 0f)
                {
                    Value = 0f;
                    Exhausted = true;
                }
                return true;
            }

            Value = Math.Min(1f, Value + deltaTime / Math.Max(0.01f, RechargeSeconds));
            // With the defaults, an empty bar regains 0.3 after 1.5 s (0.3 × 5 s), and sprinting
            // then unlocks.
            if (Exhausted && Value >= ResumeFraction)
                Exhausted = false;
            return false;
        }

        public void Refill()
        {
            Value = 1f;
            Exhausted = false;
        }
    }
}
