/*
 * Asset-stored tuning for the mechanic's special vehicle: a cooldown, a delivery distance, and a
 * search step with ring count and a clearance box for finding a free spot. Inspector attributes
 * enforce the minimums and the ring range, and read-only properties expose each value.
 */
using UnityEngine;

namespace MineRex.Vehicles
{

/// <summary>Спец-автомобиль механика: кулдаун, расстояние доставки, безопасный поиск.</summary>
[CreateAssetMenu(menuName = "MineRex/Mechanic Config")]
public sealed class MechanicConfig : ScriptableObject
{
    [SerializeField, Min(1f)] private float _cooldown = 20f;
    [SerializeField, Min(5f)] private float _distance = 8f;
    [SerializeField, Min(1f)] private float _searchStep = 6f;
    [SerializeField, Range(1, 8)] private int _searchRings = 5;
    [SerializeField] private Vector3 _clearance = new Vector3(1.15f, 0.85f, 2.6f);

    public float Cooldown => _cooldown;
    public float Distance => _distance;
    public float SearchStep => _searchStep;
    public int SearchRings => _searchRings;
    public Vector3 Clearance => _clearance;
}
}
