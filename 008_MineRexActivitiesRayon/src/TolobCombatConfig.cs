/*
 * Holds the combat tuning values for tolobs as an asset created from the asset menu. Each
 * serialized field is exposed through a read-only property, and the Min and Range attributes bound
 * what the inspector accepts.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{

/// <summary>
/// Боевые правила толобов.
/// </summary>
[CreateAssetMenu(menuName = "MineRex/Activities/Tolob Combat Config", fileName = "TolobCombatConfig")]
public sealed class TolobCombatConfig : ScriptableObject
{
    [Tooltip("Здоровье толоба (у игрока 100)"), SerializeField, Min(1)] float _health = 100f;
    [Tooltip("Урон кулака (у игрока 14 — семь ударов до нокаута)"), SerializeField, Min(1)] float _punchDamage = 20f;
    /// <summary>
    /// With the defaults, two knife hits sum to 110 against 100 health, while punches need five (5
    /// × 20).
    /// </summary>
    [Tooltip("Урон ножа: два удара валят толоба"), SerializeField, Min(1)] float _knifeDamage = 55f;
    /// <summary>
    /// The inspector lower bound of 1 keeps this from reducing damage. With the defaults a drunk
    /// punch is 20 × 1.5 = 30.
    /// </summary>
    [Tooltip("Множитель урона пьяного бойца"), SerializeField, Min(1)] float _drunkBonus = 1.5f;
    [Tooltip("Сколько лежит после нокаута кулаком, с"), SerializeField, Min(1)] float _downSeconds = 12f;

    [Tooltip("Помощь товарища не сокращает лежание после падения ниже этого времени, с"), SerializeField, Min(0)]
    float _minimumDownSeconds = 6f;

    [Tooltip("Сколько лежит «убитый» ножом, с (потом встаёт и снова как новый)"), SerializeField, Min(1)]
    float _deadSeconds = 15f;

    /// <summary>
    /// Range(0, 1) keeps the value a valid probability.
    /// </summary>
    [Tooltip("Как часто толоб лезет драться вместо «убежать» (0 — всегда убегает, 1 — всегда драться)"),
     SerializeField, Range(0, 1)] float _fightBackChance = 0.5f;
    [Tooltip("Как далеко убегает, м"), SerializeField, Min(1)] float _fleeDistance = 9f;
    [Tooltip("Бежит быстрее, чем ходит, м/с"), SerializeField, Min(1)] float _fleeSpeed = 4.5f;
    [Tooltip("Сколько бежит, с — потом возвращается на место"), SerializeField, Min(1)] float _fleeSeconds = 4f;

    [Tooltip("Сколько гонится за тем, кто зарезал их товарища, с"), SerializeField, Min(3)]
    float _mobSeconds = 25f;

    public float Health => _health;
    public float PunchDamage => _punchDamage;
    public float KnifeDamage => _knifeDamage;
    public float DrunkBonus => _drunkBonus;
    public float DownSeconds => _downSeconds;
    public float MinimumDownSeconds => _minimumDownSeconds;
    public float DeadSeconds => _deadSeconds;
    public float FightBackChance => _fightBackChance;
    public float FleeDistance => _fleeDistance;
    public float FleeSpeed => _fleeSpeed;
    public float FleeSeconds => _fleeSeconds;
    public float MobSeconds => _mobSeconds;
    /// <summary>
    /// Returns the same field as FleeSpeed, so run speed and flee speed cannot be tuned separately.
    /// </summary>
    public float RunSpeed => _fleeSpeed;
}
}
