/*
 * Pure combat and movement formulas for NPCs, deterministic for a given seed.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>Игровые формулы поведения NPC без трансформов, видимости и таймеров.</summary>
    public static class NpcRules {
        public enum Outcome : byte {
            Hurt,
            Down,
            Dead
        }

        /// <summary>
        /// A drunk punch is PunchDamage times DrunkBonus; a knife ignores drunkenness.
        /// </summary>
        public static float Damage(bool knife, bool drunk, TolobCombatConfig config)
            => drunk && !knife ? config.PunchDamage * config.DrunkBonus
            : knife ? config.KnifeDamage : config.PunchDamage;

        /// <summary>
        /// Health floors at zero; anything above zero is Hurt, and zero is Dead by knife or Down
        /// otherwise: health 10 hit by a punch of 15 gives 0 and Down.
        /// </summary>
        public static Outcome Apply(float health, float damage, bool knife, out float healthAfter) {
            healthAfter = Mathf.Max(0f, health - damage);
            return healthAfter > 0f ? Outcome.Hurt : knife ? Outcome.Dead : Outcome.Down;
        }

        public static float DownTime(Outcome outcome, TolobCombatConfig config)
            => outcome == Outcome.Dead ? config.DeadSeconds : config.DownSeconds;

        public static bool IsUp(float now, float upAt) => now >= upAt;

        public static bool BlocksHits(Outcome outcome) => outcome != Outcome.Hurt;

        /// <summary>
        /// The product is taken in long; its remainder mod 1000, made non-negative, maps to 0 to
        /// 0.999 and is compared with the chance, so a seed always gets the same answer.
        /// </summary>
        public static bool FightsBack(int seed, TolobCombatConfig config)
            => Mathf.Abs(seed * 2654435761L % 1000) / 1000f < config.FightBackChance;

        public static bool FightsBack(int seed, float chance)
            => Mathf.Abs(seed * 2654435761L % 1000) / 1000f < chance;

        public static Vector3 FleePoint(Vector3 from, Vector3 threat, int seed, float distance) {
            var away = from - threat;
            away.y = 0f;
            if (away.sqrMagnitude < .01f) away = Vector3.forward;
            // Spread runs from -60 to 59 degrees around the straight-away direction.
            float spread = Mathf.Abs(seed * 1103515245L % 120) - 60f;
            return from + Quaternion.Euler(0f, spread, 0f) * away.normalized * distance;
        }

        public static Vector3 WanderPoint(Vector3 home, int seed, int step, float radius) {
            uint n = (uint)(seed * 73856093 ^ step * 19349663);
            // Distance spans 0.35 to 0.9835 of the radius: strength 50 with radius 10 gives 6.75.
            uint angle = n % 360, strength = n / 360 % 100;
            return home + Quaternion.Euler(0f, angle, 0f) * Vector3.forward
                * (radius * (.35f + .65f * strength / 100f));
        }
    }
}
