// Stand-in for Unity's joints: they hold their settings; the physics step runs a configurable
// joint's position drives, and no other constraint is solved.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum RotationDriveMode { XYAndZ, Slerp }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
        public bool useAcceleration { get; set; }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetPosition { get; set; }

        Vector3? _lastTarget;

        /// <summary>
        /// The position drives, as the physics step runs them: per world axis a spring and damper
        /// (worked implicitly, so a stiff drive on a light body holds) pull the anchor onto the
        /// connected anchor, as it moves, capped at the drive's maximum force. The body is pulled at
        /// its centre; the rotation drive is not solved.
        /// </summary>
        internal void Drive(float dt)
        {
            Rigidbody body = GetComponent<Rigidbody>();
            if (body == null || body.isKinematic) return;
            Vector3 target = connectedBody != null ? connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;
            Vector3 targetVelocity = _lastTarget is Vector3 last ? (target - last) / dt : Vector3.zero;
            _lastTarget = target;
            Vector3 error = target - transform.TransformPoint(anchor), velocity = body.linearVelocity - targetVelocity, force = Vector3.zero;
            JointDrive[] drives = { xDrive, yDrive, zDrive };
            for (int i = 0; i < 3; i++)
            {
                float spring = drives[i].positionSpring * dt / body.mass, damper = drives[i].positionDamper * dt / body.mass;
                float next = (velocity[i] + spring * error[i]) / (1f + damper + spring * dt);
                force[i] = Mathf.Clamp((next - velocity[i]) * body.mass / dt, -drives[i].maximumForce, drives[i].maximumForce);
            }
            body.AddForce(force);
        }
    }
}
