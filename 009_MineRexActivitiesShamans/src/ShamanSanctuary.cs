using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>
    /// Безопасная зона: границы в локальных координатах и её двери.
    /// </summary>
    public sealed class ShamanSanctuary : MonoBehaviour
    {
        public ShamanHuntDoor[] Doors => _doors;

        /// <summary>
        /// The point is turned into this object's local space, so the bounds move, rotate and scale
        /// with the zone.
        /// </summary>
        public bool Contains(Vector3 world) => _safeBounds.Contains(transform.InverseTransformPoint(world));

        public void Configure(Bounds bounds, ShamanHuntDoor[] doors)
        {
            _safeBounds = bounds;
            _doors = doors;
        }

        /// <summary>Пока зона активна, открыты только двери из маски; иначе открыты все.</summary>
        public void Present(uint openMask, bool active)
        {
            foreach (ShamanHuntDoor door in _doors)
                if (door != null) door.Apply(!active || (openMask & (1u << door.Index)) != 0, false);
        }

        /// <summary>
        /// By default the box is 8 by 4 by 7 units, centred 1.6 units above the origin, so it spans
        /// y from -0.4 to 3.6.
        /// </summary>
        [SerializeField] private Bounds _safeBounds = new Bounds(new Vector3(0f, 1.6f, 0f), new Vector3(8f, 4f, 7f));
        [SerializeField] private ShamanHuntDoor[] _doors = new ShamanHuntDoor[0];
    }
}
