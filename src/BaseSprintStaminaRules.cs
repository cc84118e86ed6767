/*
 * Scales the player's sprint time by a clamped multiplier while keeping any amount that other code
 * has added on top of it. ReconcileSprintTime is called repeatedly with three values the caller
 * owns: initialized, externalAdditive and lastWritten. The first call records how far the current
 * value sits from the vanilla 11 s as an external additive. Each later call compares the current
 * value with what was last written and adds any difference to that additive. The Reset overloads
 * clear this state, and ComposeWithBiggerLungs stacks a separate additive on the rendered result.
 */
using System;

namespace MelvoDex;

internal static class BaseSprintStaminaRules
{
    internal const float VanillaBaseSprintSeconds = 11f;
    internal const float VanillaSprintSeconds = 11f;
    internal const float DefaultMultiplier = 1f;
    internal const float MinMultiplier = 0.5f;
    internal const float MaxMultiplier = 3f;
    internal const float MinSprintSeconds = 0.1f;

    private const float Epsilon = 0.0001f;

    /// <summary>
    /// A non-finite input falls back to 1, and a finite input is clamped to [0.5, 3]; for example 5
    /// gives 3 and 0.2 gives 0.5.
    /// </summary>
    internal static float ClampMultiplier(float raw)
    {
        if (float.IsNaN(raw) || float.IsInfinity(raw)) return DefaultMultiplier;
        if (raw < MinMultiplier) return MinMultiplier;
        if (raw > MaxMultiplier) return MaxMultiplier;
        return raw;
    }

    /// <summary>
    /// Same rules as the float overload, returning a double; for example NaN gives 1 and 2.5 stays
    /// 2.5.
    /// </summary>
    internal static double ClampMultiplier(double raw)
    {
        if (double.IsNaN(raw) || double.IsInfinity(raw)) return DefaultMultiplier;
        if (raw < MinMultiplier) return MinMultiplier;
        if (raw > MaxMultiplier) return MaxMultiplier;
        return raw;
    }

    /// <summary>
    /// Multiplies the 11 s base by the clamped multiplier, so 1.5 gives 16.5 s; unlike
    /// ReconcileSprintTime it adds no external additive and applies no floor.
    /// </summary>
    internal static float EffectiveBaseSeconds(float multiplier)
    {
        return VanillaBaseSprintSeconds * ClampMultiplier(multiplier);
    }

    /// <summary>
    /// Reconciles the engine-owned PlayerControllerB.sprintTime against our scaled value.
    /// </summary>
    internal static float ReconcileSprintTime(
        ref bool initialized,
        ref float externalAdditive,
        ref float lastWritten,
        float currentSprintTime,
        float multiplier,
        bool reconcileExternalWrites = true)
    {
        var sanitized = ClampMultiplier(multiplier);

        if (!initialized)
        {
            initialized = true;

            // First call: a finite, positive reading that differs from 11 counts as another
            // writer's contribution, so 13 records an additive of 2. A zero, negative, non-finite
            // or vanilla reading records 0, and so does any reading when reconciliation is off.
            if (reconcileExternalWrites
                && currentSprintTime > 0f
                && !float.IsNaN(currentSprintTime)
                && !float.IsInfinity(currentSprintTime)
                && Math.Abs(currentSprintTime - VanillaSprintSeconds) > Epsilon)
            {
                externalAdditive = currentSprintTime - VanillaSprintSeconds;
            }
            else
            {
                externalAdditive = 0f;
            }
        }
        else
        {
            // On later calls a non-finite reading leaves the additive unchanged.
            if (!float.IsNaN(currentSprintTime) && !float.IsInfinity(currentSprintTime))
            {
                var delta = currentSprintTime - lastWritten;
                // A reading within Epsilon of the last written value is our own write and not an
                // external change.
                if (Math.Abs(delta) > Epsilon)
                {
                    // A reading back at vanilla means the value was reset elsewhere, so the
                    // additive is dropped instead of absorbing a large negative delta.
                    if (Math.Abs(currentSprintTime - VanillaSprintSeconds) <= Epsilon)
                    {
                        externalAdditive = 0f;
                    }
                    else if (reconcileExternalWrites)
                    {
                        // Any other change is credited to an external writer; with 16.5 last
                        // written and a reading of 17.5, the additive grows by 1. When
                        // reconciliation is off, the change is not kept and is overwritten below.
                        externalAdditive += delta;
                    }
                }
            }
        }

        // Multiplier 1.5 with an additive of 2 gives 18.5. The floor keeps a large negative
        // additive from producing a zero or negative sprint time.
        var result = VanillaSprintSeconds * sanitized + externalAdditive;
        if (result < MinSprintSeconds) result = MinSprintSeconds;
        // Stored so that the next call can tell this write apart from another writer's.
        lastWritten = result;
        return result;
    }

    internal static void Reset(
        ref bool initialized,
        ref float externalAdditive,
        ref float lastWritten,
        ref float playerSprintTime)
    {
        // The player is restored only if this state had been driving it, so a reset that was never
        // initialized leaves the player's value alone.
        if (initialized)
        {
            playerSprintTime = VanillaSprintSeconds;
        }

        initialized = false;
        externalAdditive = 0f;
        lastWritten = 0f;
    }

    /// <summary>
    /// Bookkeeping-only reset (scene transition etc.). Does not touch the player.
    /// </summary>
    internal static void Reset(ref bool initialized, ref float externalAdditive, ref float lastWritten)
    {
        // After this, the next ReconcileSprintTime call records the additive again as a first
        // call.
        initialized = false;
        externalAdditive = 0f;
        lastWritten = 0f;
    }

    /// <summary>
    /// Adds the Bigger Lungs additive on top of a rendered base, never going below that base.
    /// </summary>
    internal static float ComposeWithBiggerLungs(float playerSprintTime, float biggerLungsAdditiveSeconds)
    {
        // A negative additive would lower the result, so it is clamped back to the base: 16.5 plus
        // 3 gives 19.5, and 16.5 plus -2 stays 16.5.
        var composed = playerSprintTime + biggerLungsAdditiveSeconds;
        return composed < playerSprintTime ? playerSprintTime : composed;
    }
}
