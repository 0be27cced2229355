/*
 * Contract for an avatar that sits and stands locally, supplies drive input and brake state,
 * tracks its vehicle role and seated flag, and raises ExitRequested; SeatingArea subscribes to
 * that event while the local player holds one of its seats.
 */
using System;
using UnityEngine;

namespace MineRex.Interaction
{
    public interface ISeatOccupant
    {
        bool IsSeated { get; }
        void SitLocal(Transform seat);
        void SitPoseLocal(Transform seat);
        void StandLocal(Vector3 exitPosition);
        void SetChaseCamera(Transform vehicle, bool startInCabin = false);
        Vector2 DriveInput { get; }
        bool BrakeHeld { get; }
        bool InVehicle { get; }
        bool IsVehicleDriver { get; }
        void SetVehicleContext(bool inVehicle, bool driver);
        event Action ExitRequested;
        void ServerSetSeated(bool seated);
        void SetRemoteVehicleSeat(Transform seat);
    }
}
