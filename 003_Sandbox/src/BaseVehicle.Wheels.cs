using System;
using Sandbox;

public sealed partial class BaseVehicle
{
    /// <summary>
    /// One wheel: ray of RestLength + WheelRadius down the body's up axis (the vehicle itself ignored), spring + damper
    /// on compression, then the tyre forces at the patch (lateral slip, braquage, longitudinal) capped by μ·Fn.
    /// Returns false when the wheel is in the air (no force).
    /// </summary>
    private bool TrySimulateWheel(VehicleWheel wheel, Vector3 forward, Vector3 up, Vector3 bodyOrigin, Vector3 velocity, Vector3 angularVelocity,
        float steerAngle, out Vector3 rayStart, out Vector3 springForce, out Vector3 friction)
    {
        rayStart = wheel.WorldPosition;
        springForce = Vector3.Zero;
        friction = Vector3.Zero;

        float reach = RestLength + WheelRadius;
        var hit = Scene.Trace.Ray(rayStart, rayStart - up * reach).IgnoreGameObjectHierarchy(GameObject).Run();
        wheel.PrevCompression = wheel.Compression;
        wheel.Compression = hit.Hit ? MathF.Max(0f, reach - hit.Distance) : 0f;
        wheel.IsGrounded = hit.Hit;
        if (!hit.Hit)
            return false;

        // Suspension: spring + damper, never pulling the body down.
        float compressionSpeed = (wheel.Compression - wheel.PrevCompression) / MathF.Max(Time.Delta, 0.0001f);
        float load = MathF.Max(0f, wheel.Compression * SpringStrength + compressionSpeed * DamperStrength);
        springForce = up * load;
        float minLoad = MinNormalLoadPerWheel > 0f ? MinNormalLoadPerWheel : SimulationMass * 50f / MathF.Max(1, _wheels.Length);
        float normalLoad = MathF.Max(load, minLoad);

        // Patch frame: steering wheels (every wheel when none is marked) turn by the steer angle about up.
        bool steers = wheel.IsSteeringWheel || _steeringWheelCount == 0;
        Vector3 heading = steers ? Rotation.FromAxis(up, steerAngle * RadToDeg) * forward : forward;
        Vector3 side = Vector3.Cross(up, heading).Normal;
        Vector3 patchVelocity = velocity + Vector3.Cross(angularVelocity, rayStart - bodyOrigin);
        float vLong = Vector3.Dot(patchVelocity, heading);
        float vLat = Vector3.Dot(patchVelocity, side);

        float steer = MathF.Abs(SteerInput);
        float throttle = MathF.Abs(ThrottleInput);
        float speedBlend = SpeedForFullSteerAssist > 1f ? MathF.Min(1f, velocity.WithZ(0f).Length / SpeedForFullSteerAssist) : 0f;

        // Lateral: oppose the side slip; steering wheels grip more and pull toward the braquage with patch speed.
        float fLat = -vLat * WheelGripStrength;
        if (steers)
        {
            fLat *= SteeringWheelGripMultiplier * (1f + SpeedSteerLateralBoost * steer * speedBlend);
            float patchSpeed = ClampF(vLong / MathF.Max(1f, SpeedForFullSteerAssist), -1f, 1f);
            fLat -= SteerInput * SteerInducedCornering * (1f + SpeedSteerInducedBoost * speedBlend) * normalLoad * patchSpeed;
        }

        // Longitudinal: drive wheels keep SteeringPowerWhileTurning of the motor at full steer + full throttle.
        float fLong = ComputeLongitudinalForce(wheel, vLong, normalLoad);
        if ((wheel.IsDriveWheel || _driveWheelCount == 0) && throttle > ThrottleDeadzone)
            fLong *= 1f + (SteeringPowerWhileTurning - 1f) * steer * throttle;

        // Friction circle: μ·Fn, opened up while steering (with throttle, at speed).
        float mu = TireFriction * (1f + SteerFrictionBonus * steer + AccelSteerGripBonus * steer * throttle + HighSpeedSteerFrictionBoost * steer * speedBlend);
        float limit = mu * normalLoad;
        float total = MathF.Sqrt(fLong * fLong + fLat * fLat);
        if (total > limit)
        {
            fLong *= limit / total;
            fLat *= limit / total;
        }

        friction = heading * fLong + side * fLat;
        return true;
    }

    /// <summary>Every <see cref="SteeringDebugInterval"/> s while <see cref="LogSteeringPhysics"/>: braquage, lacet, vitesses.</summary>
    private void TryLogSteeringPhysics(float steerAngle, Vector3 forward, Vector3 up, Vector3 velocity, Vector3 angularVelocity,
        float horizontalSpeed, string tag)
    {
        if (!LogSteeringPhysics || _steeringDebugTimer < SteeringDebugInterval)
            return;
        _steeringDebugTimer = 0;

        float yawRate = Vector3.Dot(angularVelocity, up) * RadToDeg;
        float forwardSpeed = Vector3.Dot(velocity, forward);
        Log.Info($"[Vehicle:{tag}] steer={SteerInput:0.00} ({steerAngle * RadToDeg:0.0}°) throttle={ThrottleInput:0.00} yaw={yawRate:0.0}°/s speed={horizontalSpeed:0.0} fwd={forwardSpeed:0.0} wheels={_steeringWheelCount} steer/{_driveWheelCount} drive");
    }
}
