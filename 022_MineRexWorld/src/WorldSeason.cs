/*
 * Keeps one replicated winter flag and turns it into scene state: snow and ice materials on
 * renderers, opposite winter and summer collider sets, winter-only objects, and a snowfall emitter
 * that follows the main camera. A toggle request goes through a server RPC, the server flips the
 * flag, and the change callback runs Apply on each peer. Apply remembers the season it last
 * showed, so repeated calls for the same season do nothing. While networked, the component
 * registers itself as the season service unless another live instance already holds that slot.
 */
using System;
using MineRex.Core;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Смена сезонов для всех: зима / лето. Зимой земля получает снежный материал, вода — лёд,
    /// включаются зимние коллайдеры и лунки, вокруг камеры идёт снегопад; летом всё возвращается.
    /// </summary>
    public sealed class WorldSeason : NetworkBehaviour, ISeasonService
    {
        [Tooltip("Земля: зимой — снежный материал")]
        [SerializeField] private Renderer[] _snowRenderers = Array.Empty<Renderer>();
        [SerializeField] private Material _snowMaterial;

        [Tooltip("Вода: зимой — лёд")]
        [SerializeField] private Renderer[] _iceRenderers = Array.Empty<Renderer>();
        [SerializeField] private Material _iceMaterial;

        [Tooltip("Работают только зимой (лёд под ногами)")]
        [SerializeField] private Collider[] _winterColliders = Array.Empty<Collider>();

        [Tooltip("Работают только летом (стенки берега — зимой на лёд можно выйти)")]
        [SerializeField] private Collider[] _summerColliders = Array.Empty<Collider>();

        [Tooltip("Видны только зимой (лунки)")]
        [SerializeField] private GameObject[] _winterObjects = Array.Empty<GameObject>();

        [Tooltip("Снегопад вокруг своей камеры")]
        [SerializeField] private ParticleSystem _snowfall;

        /// <summary>
        /// Only the server writes this, in ServerToggleRpc; OnWinterChanged applies each change
        /// locally.
        /// </summary>
        public readonly SyncVar<bool> _winter = new SyncVar<bool>();
        /// <summary>
        /// Index-aligned with _snowRenderers and _iceRenderers: Swap reads summer[i] for renderer
        /// i, so these are recaptured whenever the renderer arrays are replaced.
        /// </summary>
        private Material[] _summerSnow = Array.Empty<Material>();
        private Material[] _summerIce = Array.Empty<Material>();
        /// <summary>
        /// Unregister clears the locator only when this is set and the locator still points at this
        /// instance.
        /// </summary>
        private bool _registered;
        /// <summary>
        /// _applied makes the first Apply always run; after that _appliedWinter is the season
        /// currently shown, and it also gates the snowfall follow in LateUpdate.
        /// </summary>
        private bool _applied;
        private bool _appliedWinter;

        public bool IsWinter => _winter.Value;

        /// <summary>Задаёт раскладку снега/льда/коллайдеров.</summary>
        public void Configure(
            Renderer[] snow, Material snowMaterial,
            Renderer[] ice, Material iceMaterial,
            Collider[] winterColliders, Collider[] summerColliders,
            GameObject[] winterObjects, ParticleSystem snowfall)
        {
            _snowRenderers = snow;
            _snowMaterial = snowMaterial;
            _iceRenderers = ice;
            _iceMaterial = iceMaterial;
            _summerSnow = Remember(_snowRenderers);
            _summerIce = Remember(_iceRenderers);
            _winterColliders = winterColliders;
            _summerColliders = summerColliders;
            _winterObjects = winterObjects;
            _snowfall = snowfall;
        }

        public override void Awake()
        {
            base.Awake();
            // Summer materials are captured before the first Apply, so the originals are whatever
            // the renderers hold at Awake; Configure captures them again for a new renderer set.
            _summerSnow = Remember(_snowRenderers);
            _summerIce = Remember(_iceRenderers);
            _winter.OnChange += OnWinterChanged;
            // Forces the summer look before networking starts; this runs even for false because
            // _applied is not yet set.
            Apply(false);
        }

        private void OnDestroy()
        {
            _winter.OnChange -= OnWinterChanged;
            Unregister();
        }

        public override void OnStartNetwork()
        {
            base.OnStartNetwork();
            // Живой чужой сервис не подменяем; уничтоженный (Unity-'==', не голый null)
            // снимаем и регистрируемся вместо него.
            if (ServiceLocator.TryGet<ISeasonService>(out ISeasonService existing) &&
                !ReferenceEquals(existing, this))
            {
                // A live Unity object blocks registration: _registered stays false and Apply is
                // skipped here, though OnWinterChanged still updates visuals. A destroyed Unity
                // object, or any non-Unity registration, is removed and replaced.
                if (existing is UnityEngine.Object unityObject && unityObject != null)
                {
                    return;
                }
                ServiceLocator.Unregister<ISeasonService>();
            }
            // If TryGet found nothing, existing is null and this registers; if this instance is
            // already registered it is not added twice, but _registered is still set so it is
            // removed later.
            if (!ReferenceEquals(existing, this))
            {
                ServiceLocator.Register<ISeasonService>(this);
            }
            _registered = true;
            // Matches visuals to the synced value present at network start, such as a client
            // joining in winter.
            Apply(_winter.Value);
        }

        public override void OnStopNetwork()
        {
            base.OnStopNetwork();
            Unregister();
            Apply(false);
        }

        private void Unregister()
        {
            if (_registered &&
                ServiceLocator.TryGet<ISeasonService>(out ISeasonService current) &&
                ReferenceEquals(current, this))
            {
                ServiceLocator.Unregister<ISeasonService>();
            }
            _registered = false;
        }

        // --- ISeasonService ---

        public bool CanToggle => IsServerInitialized;

        /// <summary>Переключает сезон; сервер принимает запрос только от локального клиента (хоста).</summary>
        public void RequestToggle()
        {
            ServerToggleRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ServerToggleRpc(NetworkConnection caller = null)
        {
            // RequireOwnership is off, so any client can call this, but only the host's own
            // connection gets through; remote and null callers are ignored.
            if (caller == null || !caller.IsLocalClient)
            {
                return;
            }
            // On a host the change callback can arrive for both server and client sides; Apply's
            // season check turns the second call into a no-op.
            _winter.Value = !_winter.Value;
            Debug.Log($"[Season] {(_winter.Value ? "Зима" : "Лето")}.");
        }

        private void OnWinterChanged(bool previous, bool next, bool asServer)
        {
            Apply(next);
        }

        private void Apply(bool winter)
        {
            if (_applied && _appliedWinter == winter)
            {
                return;
            }
            _applied = true;
            _appliedWinter = winter;

            // A null winter material makes Swap restore the remembered summer materials, so summer
            // and a missing snow or ice material both show the originals.
            Swap(_snowRenderers, _summerSnow, winter ? _snowMaterial : null);
            Swap(_iceRenderers, _summerIce, winter ? _iceMaterial : null);
            foreach (Collider collider in _winterColliders)
            {
                if (collider != null)
                {
                    collider.enabled = winter;
                }
            }
            foreach (Collider collider in _summerColliders)
            {
                if (collider != null)
                {
                    collider.enabled = !winter;
                }
            }
            foreach (GameObject obj in _winterObjects)
            {
                if (obj != null)
                {
                    obj.SetActive(winter);
                }
            }
            if (_snowfall != null)
            {
                if (winter)
                {
                    _snowfall.Play();
                }
                else
                {
                    _snowfall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            Changed?.Invoke();
        }

        private void LateUpdate()
        {
            if (_snowfall != null && _appliedWinter)
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    // Example: a camera at (10, 2, -5) puts the emitter at (10, 8, -5), so snow
                    // falls around the viewer.
                    _snowfall.transform.position = cam.transform.position + Vector3.up * 6f;
                }
            }
        }

        private static Material[] Remember(Renderer[] renderers)
        {
            var materials = new Material[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                materials[i] = renderers[i] != null ? renderers[i].sharedMaterial : null;
            }
            return materials;
        }

        private static void Swap(Renderer[] renderers, Material[] summer, Material winter)
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    // The summer array must have at least as many entries as renderers; Remember
                    // builds it from the same array.
                    renderers[i].sharedMaterial = winter != null ? winter : summer[i];
                }
            }
        }

        public event Action Changed;
    }
}
