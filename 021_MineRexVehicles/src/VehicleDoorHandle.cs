/*
 * Makes one door handle an interaction target and routes it by index. Handles 0 and 1 pass
 * prompts, checks and use on to the Vehicle on the same object as the linked VehicleDoors. Higher
 * indices toggle their own door through VehicleDoors. Until Configure links the doors, CanInteract
 * returns false and the prompt is empty.
 */
using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Vehicles
{
/// <summary>Ручка двери. Полноценный якорь взаимодействия.</summary>
public sealed class VehicleDoorHandle : MonoBehaviour, IInteractable, IInteractionFeedback
{
    /// <summary>
    /// Indices below this count are the seat doors and go to the Vehicle; all others are plain
    /// doors.
    /// </summary>
    private const int SeatDoorCount = 2;

    [SerializeField] private VehicleDoors _doors;
    [SerializeField] private int _index;

    public int Index => _index;

    /// <summary>
    /// Looked up with GetComponent on every access. It is null when no doors are linked or no
    /// Vehicle sits beside them.
    /// </summary>
    private Vehicle Vehicle => _doors == null ? null : _doors.GetComponent<Vehicle>();

    public string Prompt
    {
        get
        {
            // 14.1: посадка и выход из кресла идут через корпус машины.
            var vehicle = Vehicle;
            if (_index < SeatDoorCount && vehicle != null)
            {
                return vehicle.Prompt;
            }
            return _doors == null ? string.Empty : _doors.Prompt(_index);
        }
    }

    public bool CanInteract(InteractionContext context)
    {
        return _doors != null && _doors.IsReady &&
               (_index >= SeatDoorCount || (Vehicle != null && Vehicle.CanInteract(context)));
    }

    public string UnavailableReason(InteractionContext context)
    {
        // Without a Vehicle, even plain door handles return the generic localized unavailable
        // text.
        return Vehicle != null ? Vehicle.UnavailableReason(context) : Loc.T("interaction.unavailable");
    }

    public bool PreserveHeldItem =>
        _index < SeatDoorCount && Vehicle != null && Vehicle.PreserveHeldItem;

    public void Interact(InteractionContext context)
    {
        // This check already requires a Vehicle for the seat indices, so the seat branch below
        // never reaches a null Vehicle.
        if (!CanInteract(context))
        {
            return;
        }
        if (_index < SeatDoorCount)
        {
            Vehicle.Interact(context);
            return;
        }
        _doors.RequestToggle(_index);
    }

    /// <summary>Подключение во время сборки машины.</summary>
    public void Configure(VehicleDoors doors, int index)
    {
        _doors = doors;
        _index = index;
    }
}
}
