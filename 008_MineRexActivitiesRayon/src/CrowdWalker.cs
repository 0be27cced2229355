using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>
    /// Ходок без Unity: идёт к цели <see cref="Goal"/> или, без цели, возвращается домой и стоит там
    /// лицом в сторону <see cref="FaceYaw"/> (или <see cref="HomeYaw"/>).
    /// </summary>
    public sealed class CrowdWalker {
        private const float ArriveDistance = 0.1f;

        public CrowdWalker(Vector3 home, float yaw) {
            Home = home;
            Position = home;
            Yaw = yaw;
            HomeYaw = yaw;
        }

        public Vector3 Home { get; private set; }
        public float HomeYaw { get; private set; }
        public Vector3 Position { get; private set; }
        public float Yaw { get; private set; }

        /// <summary>Куда идти; null — вернуться домой.</summary>
        public Vector3? Goal { get; set; }

        /// <summary>Куда смотреть, вернувшись домой; null — <see cref="HomeYaw"/>.</summary>
        public float? FaceYaw { get; set; }

        /// <summary>В покое: цели нет и он дома.</summary>
        public bool IsSitting => Goal == null && Flat(Home - Position) <= ArriveDistance;

        /// <summary>Сделать шаг за deltaTime со скоростью speed.</summary>
        public void Step(float deltaTime, float speed) {
            // A null Goal means walk home; the arrival check is flat, so Y differences never block
            // arrival.
            Vector3 offset = (Goal ?? Home) - Position;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance <= ArriveDistance) {
                if (Goal == null) {
                    // The home position and facing are applied only when arriving without a goal;
                    // reaching a Goal leaves the walker where he stopped.
                    Position = Home;
                    Yaw = FaceYaw ?? HomeYaw;
                }
                return;
            }
            Yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            // Min prevents overshoot: 0.3 m left at speed 2 and dt 0.2 moves 0.3, not 0.4.
            Position += offset / distance * Mathf.Min(speed * deltaTime, distance);
        }

        /// <summary>Новый дом и направление взгляда в нём; <see cref="FaceYaw"/> сбрасывается.</summary>
        public void SetHome(Vector3 home, float yaw) {
            Home = home;
            HomeYaw = yaw;
            // Clearing FaceYaw makes the new HomeYaw win on arrival.
            FaceYaw = null;
        }

        /// <summary>Поставить на место вручную, например при посадке в машину.</summary>
        public void Place(Vector3 position, float yaw) {
            Position = position;
            Yaw = yaw;
        }

        /// <summary>Посмотреть на точку.</summary>
        public void Face(Vector3 point) {
            Vector3 offset = point - Position;
            // Under 1 cm the angle is unstable, so the yaw is kept.
            if (Flat(offset) > 0.01f) Yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
        }

        private static float Flat(Vector3 offset)
            => new Vector2(offset.x, offset.z).magnitude;
    }
}
