/// <summary>
/// Decides whether an active, landed, unpacked, unsplashed vehicle may be flipped: up-dot in
/// [-1.001, -0.5], speed 0 to 0.5, angular speed 0 to 0.2; any NaN fails.
/// </summary>
public static class FlipRecoveryCore {
    public static bool Eligible(
        bool active,
        bool landed,
        bool packed,
        bool splashed,
        double upDot,
        double speed,
        double angularSpeed) =>
        active && landed && !packed && !splashed &&
        !double.IsNaN(upDot) && !double.IsNaN(speed) && !double.IsNaN(angularSpeed) &&
        upDot <= -0.5 && upDot >= -1.001 &&
        speed >= 0.0 && speed <= 0.5 &&
        angularSpeed >= 0.0 && angularSpeed <= 0.2;
}
