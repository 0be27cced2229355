/*
 * Breaks a physics prop when a collision's relative speed reaches the configured threshold and
 * spawns short-lived cube shards in its place. Collisions are ignored until an arming time passes,
 * and on a networked prop only the authority side checks them. Without networking, Break destroys
 * the object itself. With networking, Break hands off to RequestBreak, and BreakNetworked then
 * hides renderers and colliders instead of destroying them. RestoreNetworked turns back on the
 * parts that Awake captured as enabled.
 */
using System;
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Предмет, разбивающийся от сильного удара: исчезает и рассыпается на осколки.
    ///
    /// В сети удар считает только тот, у кого авторитет над предметом; сам разлом идёт через сетевой компонент
    /// (RequestBreak), и на всех клиентах предмет прячется, а не уничтожается, чтобы его можно было восстановить.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class BreakableProp : MonoBehaviour
    {
        [SerializeField] private BreakableConfig _config;

        private Rigidbody _body;
        private Renderer _renderer;
        /// <summary>
        /// Collisions before this Time.time are ignored; it is set to now plus ArmDelay in Awake
        /// and again on restore.
        /// </summary>
        private float _armedTime;
        private NetworkedPhysicsProp _network;

        /// <summary>
        /// These hold the parts that were enabled at Awake, so a restore brings back only those and
        /// leaves any initially disabled renderer or collider off.
        /// </summary>
        private Renderer[] _visibleRenderers = new Renderer[0];
        private Collider[] _activeColliders = new Collider[0];

        public bool IsBroken { get; private set; }
        public event Action<BreakableProp> Broken;

        public void Break()
        {
            if (IsBroken) return;

            // On a spawned networked prop, IsBroken is not set here; it changes only when
            // BreakNetworked runs.
            if (_network != null && _network.IsNetworkSpawned)
            {
                _network.RequestBreak();
                return;
            }

            IsBroken = true;
            SpawnFragments();
            Broken?.Invoke(this);

            // Shards are separate objects with their own timed destroy, so they outlive the
            // destroyed prop.
            Destroy(gameObject);
        }

        internal void BreakNetworked()
        {
            if (IsBroken) return;
            IsBroken = true;

            SpawnFragments();
            Broken?.Invoke(this);

            // Holders let go before the prop is hidden, so no one stays attached to an invisible
            // body.
            if (TryGetComponent<GrabbableProp>(out var grabbable))
                grabbable.ReleaseAllHolders();

            foreach (var r in GetComponentsInChildren<Renderer>())
                r.enabled = false;

            foreach (var c in GetComponentsInChildren<Collider>())
                c.enabled = false;

            // Kinematic, so the hidden body is no longer moved by physics.
            _body.isKinematic = true;
        }

        internal void RestoreNetworked()
        {
            if (!IsBroken) return;
            IsBroken = false;

            foreach (var r in _visibleRenderers)
                if (r != null) r.enabled = true;

            foreach (var c in _activeColliders)
                if (c != null) c.enabled = true;

            // Non-authority clients keep the body kinematic, while the authority, or a prop
            // without a network component, gets dynamic physics back; the arm delay restarts so
            // landing after a restore is not counted as a hit.
            _body.isKinematic = _network != null && !_network.HasAuthority;
            _armedTime = Time.time + _config.ArmDelay;
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            _renderer = GetComponentInChildren<Renderer>();
            _visibleRenderers = Array.FindAll(GetComponentsInChildren<Renderer>(), r => r.enabled);
            _activeColliders = Array.FindAll(GetComponentsInChildren<Collider>(), c => c.enabled);
            TryGetComponent(out _network);

            // Without a config the component disables itself, and OnCollisionEnter checks enabled,
            // so collisions then never break the prop.
            if (_config == null)
            {
                Debug.LogError($"{nameof(BreakableProp)}: не задан конфиг.", this);
                enabled = false;
                return;
            }

            _armedTime = Time.time + _config.ArmDelay;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (!enabled || IsBroken || Time.time < _armedTime) return;

            if (_network != null && !_network.HasAuthority) return;

            // Relative speed is used, so a resting prop struck by a fast object breaks too; a drop
            // at about 5 m/s against the default 4 m/s breaks it.
            if (collision.relativeVelocity.magnitude >= _config.BreakSpeed)
                Break();
        }

        private void SpawnFragments()
        {
            // Without a renderer the bounds default to a 0.3 m cube at the object's position.
            var bounds = _renderer != null ? _renderer.bounds : new Bounds(transform.position, Vector3.one * 0.3f);
            var shardSize = bounds.size * _config.FragmentScale;
            var shardMass = _body.mass / _config.FragmentCount;
            var material = _renderer != null ? _renderer.sharedMaterial : null;

            for (var i = 0; i < _config.FragmentCount; i++)
            {
                var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                piece.name = name + "_Shard";

                // Each axis offset is within ±half the leftover space, so shards stay inside the
                // bounds: a 1 m side with scale 0.35 gives 0.35 m shards offset by up to ±0.325 m.
                var offset = new Vector3(
                    UnityEngine.Random.Range(-0.5f, 0.5f) * (bounds.size.x - shardSize.x),
                    UnityEngine.Random.Range(-0.5f, 0.5f) * (bounds.size.y - shardSize.y),
                    UnityEngine.Random.Range(-0.5f, 0.5f) * (bounds.size.z - shardSize.z));

                piece.transform.SetPositionAndRotation(bounds.center + offset, UnityEngine.Random.rotation);
                piece.transform.localScale = shardSize;

                if (material != null)
                    piece.GetComponent<Renderer>().sharedMaterial = material;

                var body = piece.AddComponent<Rigidbody>();
                body.mass = shardMass;
                // Shards keep the prop's own velocity plus a random push of up to ScatterSpeed in
                // any direction.
                body.linearVelocity = _body.linearVelocity + UnityEngine.Random.insideUnitSphere * _config.ScatterSpeed;
                body.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;

                Destroy(piece, _config.FragmentLifetime);
            }
        }
    }
}
