using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Бутылка или рог на столе ресторана. Разбитый в сети напиток через RestockSeconds секунд
    /// восстанавливается сервером на том месте, где стоял изначально.
    /// </summary>
    [RequireComponent(typeof(GrabbableProp))]
    public sealed class DrinkProp : MonoBehaviour
    {
        private const float RestockSeconds = 10f;

        [SerializeField] private DrinkKind _kind;

        /// <summary>
        /// Captured in Awake, so this is the spawn pose. Configure does not change it.
        /// </summary>
        private Vector3 _home;
        private Quaternion _homeRotation;
        private NetworkedPhysicsProp _network;
        private float _brokenFor;

        public DrinkKind Kind => _kind;

        /// <summary>
        /// Где предмет стоял при появлении.
        /// </summary>
        public Vector3 Home => _home;

        public Quaternion HomeRotation => _homeRotation;

        public void Configure(DrinkKind kind)
        {
            _kind = kind;
        }

        private void Awake()
        {
            _home = transform.position;
            _homeRotation = transform.rotation;
            TryGetComponent(out _network);
        }

        private void Update()
        {
            // Only the server counts. Any frame that is not broken resets the timer, so each break
            // waits a full RestockSeconds.
            if (_network == null || !_network.IsNetworkSpawned || !_network.IsServerInitialized || !_network.IsBrokenNetworked)
            {
                _brokenFor = 0f;
                return;
            }

            _brokenFor += Time.deltaTime;

            if (_brokenFor >= RestockSeconds)
            {
                _brokenFor = 0f;
                // Returns to the spawn pose, not to where the drink broke.
                _network.ServerRestore(_home, _homeRotation);
            }
        }
    }
}
