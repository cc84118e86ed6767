/*
 * Eases a weight from one value to another along a smoothstep curve, with all inputs clamped to
 * 0..1.
 */
namespace MelvoDex.Patches {
    // Pure evaluator for the Ping point fade. No Unity object, RPC, timer or mutable state is
    // involved, so all callers and prediction listeners can share the same curve.
    internal static class ForemanPingGestureMath {
        internal static float Evaluate(
            float from,
            float target,
            float elapsedSeconds,
            float durationSeconds) {
            from = Clamp01(from);
            target = Clamp01(target);
            // A zero, negative, NaN or infinite duration jumps straight to target; a NaN or
            // negative elapsed time clamps to 0 and returns from.
            if (durationSeconds <= 0f || float.IsNaN(durationSeconds) || float.IsInfinity(durationSeconds)) {
                return target;
            }

            var normalized = Clamp01(elapsedSeconds / durationSeconds);
            // Smoothstep 3n² − 2n³: with from 0, target 1, elapsed 0.035 and duration 0.14, n =
            // 0.25 and eased = 0.15625; at n = 0.5 it gives exactly 0.5.
            var eased = normalized * normalized * (3f - 2f * normalized);
            return from + (target - from) * eased;
        }

        private static float Clamp01(float value) {
            return float.IsNaN(value) || value <= 0f
                ? 0f
                : value >= 1f || float.IsInfinity(value)
                    ? 1f
                    : value;
        }
    }
}
