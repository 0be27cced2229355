/*
 * Marks a world spot of a given TolobPlaceKind with a spread radius, drawn as a yellow wire sphere
 * when selected in the editor.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Точка мира, к которой тянет толобов: площадь, подворотня, клуб, бульвар.
    /// </summary>
    public sealed class TolobPlaceMarker : MonoBehaviour
    {
        [SerializeField] private TolobPlaceKind _kind = TolobPlaceKind.Club;
        [Tooltip("Насколько далеко от метки толобы расходятся, м"), Min(0.5f)]
        [SerializeField] private float _radius = 4f;

        public TolobPlaceKind Kind => _kind;
        public float Radius => _radius;

        public void Configure(TolobPlaceKind kind, float radius)
        {
            _kind = kind;
            // Keeps the same 0.5 floor that the Min attribute keeps in the inspector.
            _radius = Mathf.Max(0.5f, radius);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, _radius);
        }
    }
}
