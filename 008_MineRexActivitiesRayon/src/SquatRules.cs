namespace MineRex.Activities.Rayon
{

/// <summary>
/// Во что превратилось приседание одного участника за кадр.
/// </summary>
public static class SquatRules
{
    /// <summary>Один шаг: упал — упал, вышел за фанеру — соскочил, иначе — отстоял или нет.</summary>
    public static SquatOut Judge(bool fell, float distanceFromCardboard, float cardboardRadius,
        float standingFor, float standTolerance)
    {
        // A fall outranks everything, so a participant who fell outside the cardboard still counts
        // as fallen, not as having left.
        if (fell) return SquatOut.Fell;
        if (distanceFromCardboard > cardboardRadius) return SquatOut.LeftCardboard;
        // Strictly greater: standing exactly the tolerance is still None.
        return standingFor > standTolerance ? SquatOut.Stood : SquatOut.None;
    }

    /// <summary>
    /// Игра окончена, когда сидящих не осталось или, если участников больше одного, сидит не больше одного.
    /// </summary>
    public static bool IsOver(int participants, int stillSitting)
        => stillSitting == 0 || participants > 1 && stillSitting <= 1;
}
}
