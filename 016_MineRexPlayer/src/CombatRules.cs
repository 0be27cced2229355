using UnityEngine;
namespace MineRex.Player
{
    public static class CombatRules
    {
        /// <summary>Насколько сильно бьёт удар: нож — урон ножа, пьяного кулак бьёт сильнее.</summary>
        public static float Damage(bool knife, float drunk, CombatConfig config)
        {
            // Knife damage ignores drunkenness; a punch at drunk 0.5 with bonus 1.4 gives 14 × 1.2
            // = 16.8.
            return knife ? config.KnifeDamage
                : config.PunchDamage * Mathf.Lerp(1f, config.DrunkPunchBonus, Mathf.Clamp01(drunk));
        }
        public static HitResult Apply(float health, float damage, bool knife, out float healthAfter)
        {
            // Health never goes below 0; exactly 0 counts as down, a knife gives Killed and a
            // punch KnockedOut.
            healthAfter = Mathf.Max(0f, health - damage);
            if (healthAfter > 0f)
            {
                return HitResult.Hurt;
            }
            return knife ? HitResult.Killed : HitResult.KnockedOut;
        }
        /// <summary>Удар достаёт: в пределах дистанции и в конусе перед бьющим.</summary>
        public static bool InReach(Vector3 attacker, Vector3 aim, Vector3 target, float reach, float angle)
        {
            var toTarget = target - attacker;
            // Height is ignored so that hits on taller or crouching targets still register.
            toTarget.y = 0f;
            aim.y = 0f;
            // An aim vector that is almost zero has no direction, so it never hits.
            if (toTarget.magnitude > reach || aim.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            // Вплотную угол неустойчив — такой удар засчитывается всегда
            return toTarget.sqrMagnitude < 0.04f || Vector3.Angle(aim, toTarget) <= angle;
        }
        /// <summary>Не били достаточно — здоровье возвращается, но не выше максимума.</summary>
        public static float Regen(float health, float sinceHit, float deltaTime, CombatConfig config)
        {
            // RegenDelay is measured from the last hit; the heal step is capped at MaxHealth.
            return sinceHit < config.RegenDelay
                ? health
                : Mathf.Min(config.MaxHealth, health + config.RegenPerSecond * deltaTime);
        }
        /// <summary>Выпивка: прибавляет степень опьянения, не выше единицы.</summary>
        public static float Drink(float drunk, float strength)
        {
            return Mathf.Clamp01(drunk + strength);
        }
        /// <summary>Пьяного легче уронить: множитель порога рэгдолла по опьянению.</summary>
        public static float FallThresholdScale(float drunk, CombatConfig config)
        {
            return Mathf.Lerp(1f, config.DrunkFallThreshold, Mathf.Clamp01(drunk));
        }
    }
}
