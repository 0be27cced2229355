/*
 * Names the five music console buttons as one enum, from playback control to volume steps.
 */
using UnityEngine;
using UnityEngine.Networking;
using FishNet.CodeGenerating;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using MineRex.Core;
using MineRex.Interaction;

namespace MineRex.Stadium
{

/// <summary>Buttons on the music console.</summary>
public enum StadiumAction
{
    /// <summary>
    /// Values are implicit, so PlayPause is 0 and VolumeDown is 4; reordering members renumbers
    /// them.
    /// </summary>
    PlayPause,
    Next,
    Previous,
    VolumeUp,
    VolumeDown,
}
}
