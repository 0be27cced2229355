using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>
    /// Перемещение NPC по земле: по поверхности, не сквозь стены и не на уступы выше шага.
    /// </summary>
    public static class NpcGroundMotion {
        /// <summary>
        /// Место для шага с центром ног <paramref name="from"/> в <paramref name="desired"/>:
        /// по поверхности земли и с упором в стены по дороге. Без поверхности под точкой
        /// назначения или с подъёмом выше шага возвращает <paramref name="from"/>.
        /// </summary>
        public static Vector3 Resolve(Transform actor, Vector3 from, Vector3 desired,
            float radius, float height, float step) {
            if (!Ground(actor, from, step, out var fromGround)) return from;
            // Lifts the feet 2.5 cm above the ground so the capsule and the next ray start above
            // the surface.
            from.y = fromGround.y + 0.025f;
            var flat = desired - from;
            flat.y = 0f;
            float distance = flat.magnitude;
            if (distance > 0.0001f) {
                var direction = flat / distance;
                // The capsule bottom starts a step higher, so ledges up to step height do not stop
                // it; the height check follows below.
                var bottom = from + Vector3.up * (radius + step);
                var top = from + Vector3.up * (height - radius);
                // The cast reaches 3 cm farther than the move, and each hit is backed off by 3 cm,
                // keeping a gap from walls.
                var hits = Physics.CapsuleCastAll(bottom, top, radius, direction,
                    distance + 0.03f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++) {
                    // Distance 0 means the capsule already overlaps at the start; such hits are
                    // skipped so the NPC can walk free.
                    if (hits[i].distance <= 0f || !Solid(actor, hits[i].collider)) continue;
                    distance = Mathf.Min(distance, Mathf.Max(0f, hits[i].distance - 0.03f));
                }
                desired = from + direction * distance;
            } else desired = from;
            if (!Ground(actor, desired, step, out var ground)
                || ground.y > from.y + step + 0.05f) return from;
            desired.y = ground.y + 0.025f;
            return desired;
        }

        /// <summary>Дойдёт ли NPC из <paramref name="from"/> к <paramref name="to"/> по прямой, шагами по 0.4 м.</summary>
        public static bool CanWalk(Transform actor, Vector3 from, Vector3 to,
            float radius, float height, float step) {
            var flatOffset = to - from;
            flatOffset.y = 0f;
            float total = flatOffset.magnitude;
            if (total < 0.1f) return true;
            var direction = flatOffset / total;
            var position = from;
            float moved = 0f;
            while (moved < total - 0.05f) {
                // The last segment is shortened to the remainder; the loop stops within 5 cm of
                // the total.
                float part = Mathf.Min(0.4f, total - moved);
                var desired = position + direction * part;
                var reached = Resolve(actor, position, desired, radius, height, step);
                var actual = reached - position;
                actual.y = 0f;
                // A segment counts as blocked when it covers less than 60% of its length; partial
                // slides along walls still pass.
                if (actual.magnitude < part * 0.6f) return false;
                position = reached;
                moved += part;
            }
            return true;
        }

        private static bool Solid(Transform actor, Collider c)
            => !c.transform.IsChildOf(actor) && c.GetComponentInParent<TolobNpc>() == null;

        /// <summary>Ближайшая сверху пологая поверхность земли под точкой в пределах шага (без тел с Rigidbody).</summary>
        private static bool Ground(Transform actor, Vector3 point, float step, out Vector3 ground) {
            ground = default;
            float best = float.MaxValue;
            // The ray starts step + 0.5 m above the point and is step + 1 m long, so ground up to
            // 0.5 m below is found.
            var hits = Physics.RaycastAll(point + Vector3.up * (step + 0.5f), Vector3.down, step + 1f,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                if (!Solid(actor, hits[i].collider) || hits[i].collider.attachedRigidbody != null
                    || hits[i].normal.y < 0.7f || hits[i].distance >= best) continue;
                best = hits[i].distance;
                ground = hits[i].point;
            }
            return best < float.MaxValue;
        }
    }
}
