using MineRex.Core;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>
    /// Дверь комнаты. В хабе она ведёт в комнату <see cref="_room"/>. В сцене комнаты она ведёт
    /// наружу, а комнату находит сама по своей сцене (<see cref="ActivityRoom.TryFind"/>).
    /// </summary>
    public sealed class ActivityRoomDoor : MonoBehaviour, IInteractable
    {
        [Tooltip("Комната (у двери в хабе); пусто — дверь стоит в сцене комнаты и ведёт наружу")]
        [SerializeField] private ActivityRoom _room;

        private ActivityRoom Room
        {
            get
            {
                // Without an assigned room, the door looks one up by its own scene. A found room
                // is cached in _room from then on.
                if (_room == null)
                {
                    ActivityRoom.TryFind(gameObject.scene.name, out _room);
                }

                return _room;
            }
        }

        /// <summary>
        /// The door is an exit only when it stands in its room's own scene. A hub door with an
        /// assigned room always leads in.
        /// </summary>
        public bool IsExit => Room != null && Room.RoomScene == gameObject.scene.name;

        public string Prompt => IsExit
            ? Loc.T("room.door.exit")
            : Loc.T("room.door.enter", Room != null && Room.Runner != null ? Room.Runner.DisplayName : string.Empty);

        /// <summary>Задаётся до её спавна.</summary>
        public void Configure(ActivityRoom room) => _room = room;

        public bool CanInteract(InteractionContext context)
        {
            var room = Room;
            // The door is offered only once the room's runner is spawned. Until then, requests
            // would reach an unspawned object.
            return room != null && room.Runner != null && room.Runner.IsNetworkSpawned;
        }

        public void Interact(InteractionContext context)
        {
            if (IsExit)
            {
                Room.RequestExit();
            }
            else
            {
                Room.RequestEnter();
            }
        }
    }
}
