/*
 * Holds the server-side fight state of a tolob, which registers itself in NpcRegistry while
 * enabled. ServerTakeHit asks NpcRules for damage and an outcome. An outcome that blocks hits puts
 * the tolob down until _upAt. ServerTick, called repeatedly by its owner, stands it back up with
 * full health. ServerKnockDown and ServerHelpUp move the same down timer from outside. The other
 * members read values from TolobCombatConfig and fall back to fixed defaults when no config is
 * assigned.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Толоб как цель для драки: падает, ложится, поднимается. Состояние живёт на сервере.
    /// </summary>
    public sealed class TolobNpc : MonoBehaviour, INpcTarget
    {
        [SerializeField] private TolobCombatConfig _config;

        /// <summary>
        /// Current health, reset to the configured value (100 without a config) by Configure and
        /// again on standing up.
        /// </summary>
        private float _health;
        private float _upAt;
        private float _downAt;
        private NpcRules.Outcome _outcome;
        private bool _down;
        /// <summary>
        /// Set only by Configure; passed into NpcRules.FightsBack and NpcRules.FleePoint.
        /// </summary>
        private int _seed;

        public event System.Action<TolobNpc, NpcHit> ServerHit;

        public int AttackerId { get; private set; } = -1;
        public bool IsHittable => !_down;
        public bool IsDown => _down;
        /// <summary>
        /// 0 standing, 1 down, 2 down with a Dead outcome.
        /// </summary>
        public byte ShownState => (byte)(_down ? _outcome == NpcRules.Outcome.Dead ? 2 : 1 : 0);
        public float Health => _health;
        public int Seed => _seed;
        public NpcRules.Outcome Outcome => _outcome;

        public void Configure(TolobCombatConfig config, int seed)
        {
            _config = config;
            _seed = seed;
            _health = config != null ? config.Health : 100f;
        }

        private void OnEnable() => NpcRegistry.Register(this);

        private void OnDisable() => NpcRegistry.Unregister(this);

        public void ServerTakeHit(NpcHit hit)
        {
            // A down tolob, or one with no config, ignores the hit entirely and raises no
            // ServerHit.
            if (_down || _config == null)
                return;
            // The attacker is recorded on every accepted hit, even one that doesn't put the tolob
            // down.
            AttackerId = hit.AttackerId;
            var damage = NpcRules.Damage(hit.Knife, hit.Drunk, _config);
            // Apply returns the outcome and writes the reduced health back through the out
            // parameter.
            _outcome = NpcRules.Apply(_health, damage, hit.Knife, out _health);
            if (NpcRules.BlocksHits(_outcome))
            {
                _down = true;
                _downAt = Time.time;
                _upAt = Time.time + NpcRules.DownTime(_outcome, _config);
                Tell(hit, _outcome);
            }
            // Raised after every accepted hit, whether or not it downed the tolob, and after the
            // chat message.
            ServerHit?.Invoke(this, hit);
        }

        public bool ServerKnockDown(float seconds)
        {
            // An already-down tolob is left alone, so its current timer and outcome are not
            // overwritten.
            if (_down)
                return false;
            _down = true;
            _downAt = Time.time;
            // A knockdown sets outcome Down but leaves health untouched.
            _outcome = NpcRules.Outcome.Down;
            _upAt = Time.time + seconds;
            return true;
        }

        public bool ServerHelpUp(float seconds)
        {
            // Fails when standing or when the outcome is Dead.
            if (!_down || _outcome == NpcRules.Outcome.Dead)
                return false;
            var earliest = _downAt + (_config != null ? _config.MinimumDownSeconds : 0f);
            // Help can only bring standing up sooner, never earlier than downAt plus the minimum.
            // Down at 10 with a minimum of 3 and upAt 20, help at 11 with seconds 1: Max(13, 12)
            // is 13, Min(20, 13) is 13.
            _upAt = Mathf.Min(_upAt, Mathf.Max(earliest, Time.time + Mathf.Max(0f, seconds)));
            return true;
        }

        public bool ServerTick()
        {
            if (!_down || !NpcRules.IsUp(Time.time, _upAt))
                return false;
            _down = false;
            // After standing the outcome is Hurt, so ShownState reads 0 again.
            _outcome = NpcRules.Outcome.Hurt;
            _health = _config != null ? _config.Health : 100f;
            return true;
        }

        public bool FightsBack() => _config != null && NpcRules.FightsBack(_seed, _config);

        public float FightBackChance => _config != null ? _config.FightBackChance : 0.5f;

        /// <summary>Драка по ролям: робкий огрызнётся вряд ли, горячий — почти всегда.</summary>
        public bool FightsBack(TolobTraits traits) =>
            _config != null && NpcRules.FightsBack(_seed, TolobRoleRules.FightBackChance(_config.FightBackChance, traits));

        public float FleeSpeed => _config != null ? _config.FleeSpeed : 4.5f;

        public float MobSeconds => _config != null ? _config.MobSeconds : 25f;

        public float RunSpeed => _config != null ? _config.RunSpeed : 4.5f;

        /// <summary>
        /// Нож добивает: удар ножом или смертельный исход считаются убийством.
        /// </summary>
        public static bool IsKilling(NpcHit hit, NpcRules.Outcome outcome) =>
            hit.Knife || outcome == NpcRules.Outcome.Dead;

        public Vector3 FleePoint(Vector3 threat) =>
            NpcRules.FleePoint(transform.position, threat, _seed, _config != null ? _config.FleeDistance : 8f);

        private void Tell(NpcHit hit, NpcRules.Outcome outcome)
        {
            // Without a registered chat service the message is skipped and the hit still proceeds.
            if (!ServiceLocator.TryGet<ITextChat>(out var chat))
                return;
            chat.ServerSystem(outcome == NpcRules.Outcome.Dead ? "fight.npcKilled" : "fight.npcKo", hit.AttackerName, "@npc.tolob");
        }
    }
}
