/*
 * Stateless vehicle-handling formulas: each takes current speeds, inputs and a VehicleConfig and
 * returns an angle, rate, acceleration or force for the caller to apply. Several blend between
 * low- and high-speed tuning through HandlingBlend, which is zero whenever SteerReferenceSpeed is
 * not positive, so those methods then use only the low-speed values. Throttle and speed thresholds
 * of 0.05 and 0.5 split driving, reversing, braking and coasting between DriveAcceleration and
 * BrakeAcceleration.
 */
using MineRex.Core;
using UnityEngine;

namespace MineRex.Vehicles
{
    public static class CarMath
    {
        public static float SteerAngle(float speed, float steerInput, VehicleConfig config)
        {
            // Falls back to MaxSpeed as the speed where the angle reaches SteerAngleHigh; e.g.
            // with low 30° and high 10°, half that speed gives 20°, and input 0.5 turns it into
            // 10°.
            float reference = config.SteerReferenceSpeed > 0f ? config.SteerReferenceSpeed : config.MaxSpeed;
            float normalizedSpeed = Mathf.Clamp01(Mathf.Abs(speed) / reference);
            float angle = Mathf.Lerp(config.SteerAngleLow, config.SteerAngleHigh, normalizedSpeed);
            return Mathf.Clamp(steerInput, -1f, 1f) * angle;
        }

        public static float SteerStep(float current, float target, VehicleConfig config, float deltaTime, float speed = 0f)
        {
            // Moving toward a smaller magnitude, including through centre to the other side, goes
            // at twice the rate, so the wheel recentres faster than it turns in.
            bool returning = Mathf.Abs(target) < Mathf.Abs(current);
            float highSpeed = HandlingBlend(speed, config);
            float rate = Mathf.Lerp(config.SteerSpeed, config.SteerSpeedHigh, highSpeed) * (returning ? 2f : 1f);
            return Mathf.MoveTowards(current, target, rate * deltaTime);
        }

        public static bool IsCounterSteering(float steerInput, float signedSlipDegrees, float yawRate, float speed, VehicleConfig config)
        {
            // True only when the steering has the same sign as the slip while the yaw rate has the
            // opposite sign, above the minimum speed and slip.
            return config.CounterSteerAssist &&
                speed >= config.CounterSteerMinSpeed &&
                Mathf.Abs(signedSlipDegrees) >= config.CounterSteerMinSlip &&
                Mathf.Abs(steerInput) > .05f &&
                steerInput * signedSlipDegrees > 0f &&
                steerInput * yawRate < 0f;
        }

        public static float DriftRecoveryYawAcceleration(float signedSlipRadians, float yawRate, VehicleConfig config)
        {
            if (!config.CounterSteerAssist) return 0f;
            // Aims to remove the slip over DriftRecoverySeconds; the yaw-rate error times damping
            // is clamped to the configured maximum either way.
            float desiredRate = signedSlipRadians / config.DriftRecoverySeconds;
            return Mathf.Clamp((desiredRate - yawRate) * config.DriftRecoveryYawDamping,
                -config.DriftRecoveryMaxYawAcceleration, config.DriftRecoveryMaxYawAcceleration);
        }

        public static float LateralAcceleration(float lateralSpeed, float maxGrip, float stiffness)
        {
            // Opposes the sideways speed linearly until capped: lateral speed 2, stiffness 5 and
            // grip 8 give -8.
            return -Mathf.Clamp(lateralSpeed * stiffness, -maxGrip, maxGrip);
        }

        public static float DriveAcceleration(float forwardSpeed, float throttle, VehicleConfig config)
        {
            if (throttle > .05f)
                return config.Acceleration * throttle * Mathf.Clamp01(1f - Mathf.Max(0f, forwardSpeed) / config.MaxSpeed);
            // Reverse drive starts only once forward speed is at or below 0.5; above that,
            // negative throttle yields zero here and BrakeAcceleration brakes instead.
            if (throttle < -.05f && forwardSpeed <= .5f)
                return config.Acceleration * config.ReverseAccelerationMultiplier * throttle *
                    Mathf.Clamp01(1f - Mathf.Max(0f, -forwardSpeed) / config.MaxReverseSpeed);
            return 0f;
        }

        public static float DriveDampingCompensation(float forwardSpeed, float throttle, bool handbrake,
            float damping, float deltaTime, VehicleConfig config)
        {
            if (!config.CompensateDriveDamping || throttle <= .05f || forwardSpeed <= 0f || handbrake)
                return 0f;
            float currentDamping = Mathf.Max(0f, damping);
            float capped = Mathf.Min(forwardSpeed, config.MaxSpeed);
            // Speed is capped at MaxSpeed and the divisor floored at 0.001; damping 0.1, speed 20
            // and step 0.02 give 2 / 0.998, about 2.004.
            return currentDamping * capped / Mathf.Max(.001f, 1f - currentDamping * deltaTime);
        }

        public static float BrakeAcceleration(float forwardSpeed, float throttle, bool handbrake, VehicleConfig config, float deltaTime)
        {
            float magnitude;
            if (handbrake)
                magnitude = config.Braking;
            else if (throttle * forwardSpeed < 0f && Mathf.Abs(forwardSpeed) > .5f)
                magnitude = config.Braking;
            else if (Mathf.Abs(throttle) < .05f)
                magnitude = config.RollingDrag;
            else
                return 0f;

            if (Mathf.Abs(forwardSpeed) < 0.01f) return 0f;

            // Limits braking to what stops the car within this step, so it cannot push the speed
            // past zero: speed 0.2 over 0.02 s allows at most 10.
            float maxBrakeForSpeed = deltaTime > 0f ? Mathf.Abs(forwardSpeed) / deltaTime : magnitude;
            float clampedMagnitude = Mathf.Min(magnitude, maxBrakeForSpeed);
            return -Mathf.Sign(forwardSpeed) * clampedMagnitude;
        }

        public static float RearGrip(float driveAcceleration, bool handbrake, VehicleConfig config, float speed = 0f)
        {
            float highSpeed = handbrake ? 0f : HandlingBlend(speed, config);
            float maxGrip = Mathf.Lerp(config.RearGrip, config.RearGripHighSpeed, highSpeed);
            float lossPerFullThrottle = Mathf.Lerp(config.DriveGripLoss, config.DriveGripLossHighSpeed, highSpeed);
            float driveUsage = Mathf.Clamp01(Mathf.Abs(driveAcceleration) / maxGrip);
            // The 0.05 floor keeps at least about 22% of grip; grip 10, drive 6 and loss 1 give
            // usage 0.6 and sqrt(0.64) × 10 = 8.
            float remaining = Mathf.Sqrt(Mathf.Max(.05f, 1f - driveUsage * driveUsage * lossPerFullThrottle));
            float grip = maxGrip * remaining;
            return handbrake ? grip * config.HandbrakeGripFactor : grip;
        }

        private static float HandlingBlend(float speed, VehicleConfig config)
        {
            if (config.SteerReferenceSpeed <= 0f) return 0f;
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(config.StabilityStartSpeed, config.StabilityFullSpeed, Mathf.Abs(speed)));
        }

        public static float SpringForce(float compression, float compressionVelocity, VehicleConfig config)
        {
            // Clamped at zero so the spring only pushes and never pulls the wheel down.
            return Mathf.Max(0f, compression * config.SpringStiffness + compressionVelocity * config.SpringDamping);
        }
    }
}
