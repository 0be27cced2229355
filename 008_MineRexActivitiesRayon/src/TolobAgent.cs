using UnityEngine;

namespace MineRex.Activities.Rayon
{

/// <summary>
/// Одна фигура без тела: сидит на месте, идёт к цели, убегает и возвращается домой.
/// </summary>
public sealed class TolobAgent
{
    public enum Mode : byte
    {
        /// <summary>На месте.</summary>
        Sitting,
        /// <summary>Идёт к цели.</summary>
        Walking,
        /// <summary>Возвращается на своё место.</summary>
        Returning,
        /// <summary>Убегает к заданной точке.</summary>
        Fleeing
    }

    /// <summary>
    /// Fleeing stops looser than returning home, which must end almost exactly on the spot.
    /// </summary>
    private const float FleeReach = 0.2f, SittingReach = 0.05f;

    private Vector3 _fleeTo;

    /// <param name="home">Где посадили; сюда же возвращается.</param>
    public TolobAgent(Vector3 home)
    {
        Home = home;
        Position = home;
        Yaw = 0f;
    }

    /// <summary>
    /// -1 means no target; Recall, Flee and arrival all reset it to this.
    /// </summary>
    public int Target { get; private set; } = -1;

    public Vector3 Home { get; }
    public Vector3 Position { get; private set; }
    public float Yaw { get; private set; }
    public Mode State { get; private set; }

    /// <summary>Свободен — сидит на месте.</summary>
    public bool IsFree => State == Mode.Sitting;

    /// <summary>Отправить к цели.</summary>
    public void Send(int target)
    {
        Target = target;
        State = Mode.Walking;
    }

    /// <summary>Отменить цель: идущий или убегающий возвращается домой.</summary>
    public void Recall()
    {
        Target = -1;
        // Recalling while sitting or already returning only clears the target.
        if (State == Mode.Walking || State == Mode.Fleeing) State = Mode.Returning;
    }

    /// <summary>Убегает к заданной точке.</summary>
    public void Flee(Vector3 point)
    {
        _fleeTo = point;
        Target = -1;
        State = Mode.Fleeing;
    }

    /// <param name="reach">Насколько близко подходит к цели.</param>
    /// <returns>Подошёл к цели вплотную.</returns>
    public bool Step(float deltaTime, Vector3? targetPosition, float speed, float reach)
    {
        switch (State)
        {
            case Mode.Walking when targetPosition.HasValue:
                // Arriving clears the target and turns the agent back home in the same step; true
                // is returned only on this frame.
                if (MoveTowards(targetPosition.Value, speed * deltaTime, reach))
                {
                    Target = -1;
                    State = Mode.Returning;
                    return true;
                }
                return false;

            // Walking with no target position means the target vanished; it goes home without
            // moving this frame.
            case Mode.Walking:
                // Цель пропала — возвращаемся.
                Recall();
                return false;

            case Mode.Fleeing:
                if (MoveTowards(_fleeTo, speed * deltaTime, FleeReach)) State = Mode.Returning;
                return false;

            case Mode.Returning:
                if (MoveTowards(Home, speed * deltaTime, SittingReach))
                {
                    // Snaps exactly onto home so small offsets do not build up over repeated
                    // trips.
                    Position = Home;
                    State = Mode.Sitting;
                }
                return false;

            default:
                return false;
        }
    }

    /// <returns>Пришёл, дальше идти не надо.</returns>
    private bool MoveTowards(Vector3 point, float step, float reach)
    {
        var delta = point - Position;
        // Height is ignored, so targets above or below count by ground distance only.
        delta.y = 0f;
        var distance = delta.magnitude;
        if (distance <= reach) return true;

        // Yaw faces the walking direction; it is left unchanged once the point is reached.
        Yaw = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        // Stops half the reach short of the point, so the next step lands inside reach; e.g.
        // distance 1, reach 0.2 moves at most 0.9.
        Position += delta / distance * Mathf.Min(step, distance - reach * 0.5f);
        return false;
    }
}
}
