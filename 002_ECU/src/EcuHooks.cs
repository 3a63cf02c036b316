/*
 * Routes the game's wheel update calls to the EcuWheel registered for each wheel controller, using
 * Harmony prefixes, postfixes and finalizers. Register and Unregister keep two lookup tables:
 * controller to EcuWheel for the steering and physics hooks, and steering module to EcuWheel for
 * saving. Around each native block update the brake state is captured in a Frame, overwritten by
 * Before and put back by After. If a prefix throws, the owner is released, ECU is switched off and
 * the error is logged.
 */
using HarmonyLib;
using UnityEngine;

internal static class EcuHooks
{
    internal static bool Ready;

    internal static void Register(EcuWheel wheel)
    {
        // A later registration for the same controller replaces the earlier one, and Unregister
        // only removes entries that still point at the wheel being removed, so it never drops a
        // replacement.
        Wheels[wheel.Wheel] = wheel;
        // ReferenceEquals tests for a true null reference, because NativeModules holds the
        // steering module even when the part has none.
        foreach (PartModule module in wheel.NativeModules)
            if (!ReferenceEquals(module, null)) Modules[module] = wheel;
    }

    internal static void Unregister(EcuWheel wheel)
    {
        EcuWheel current;
        if (Wheels.TryGetValue(wheel.Wheel, out current) && current == wheel)
            Wheels.Remove(wheel.Wheel);
        foreach (PartModule module in wheel.NativeModules)
            if (!ReferenceEquals(module, null) && Modules.TryGetValue(module, out current) && current == wheel)
                Modules.Remove(module);
    }

    internal static readonly System.Collections.Generic.Dictionary<KSPWheelController, EcuWheel> Wheels =
        new System.Collections.Generic.Dictionary<KSPWheelController, EcuWheel>();
    static readonly System.Collections.Generic.Dictionary<PartModule, EcuWheel> Modules =
        new System.Collections.Generic.Dictionary<PartModule, EcuWheel>();

    [HarmonyPatch(typeof(KSPWheelController), "OnUpdate")]
    internal static class SteeringPatch
    {
        [HarmonyPrefix]
        static void Prefix(KSPWheelController __instance)
        {
            EcuWheel wheel;
            // Wheels with no registration run the native update untouched.
            if (!EcuHooks.Wheels.TryGetValue(__instance, out wheel)) return;
            try
            {
                wheel.ApplySteering();
            }
            catch (System.Exception e)
            {
                // The prefix returns void, so the native OnUpdate still runs after control is
                // handed back.
                wheel.Owner.Release();
                wheel.Owner.ecuEnabled = false;
                wheel.Owner.ecuStatus = "ECU steering error - native rover restored";
                Debug.LogError("[KDA ECU] " + e);
            }
        }
    }

    [HarmonyPatch(typeof(KSPWheelController), "DoUpdateBlocks")]
    internal static class PhysicsPatch
    {
        [HarmonyPrefix]
        static void Prefix(KSPWheelController __instance, out EcuWheel.Frame __state)
        {
            // __state must be set on every path; a default Frame has Applied false, so After
            // ignores it.
            __state = default(EcuWheel.Frame);
            EcuWheel wheel;
            if (!EcuHooks.Wheels.TryGetValue(__instance, out wheel)) return;
            try
            {
                __state = wheel.CaptureFrame();
                wheel.Before(__state);
            }
            catch (System.Exception e)
            {
                // If CaptureFrame itself threw, __state is still default and After does nothing;
                // otherwise the player's brake values are put back.
                wheel.After(__state);
                wheel.Owner.Release();
                wheel.Owner.ecuEnabled = false;
                wheel.Owner.ecuStatus = "ECU error - native rover restored";
                Debug.LogError("[KDA ECU] " + e);
            }
        }

        [HarmonyPostfix]
        static void Postfix(KSPWheelController __instance, EcuWheel.Frame __state)
        {
            EcuWheel wheel;
            // Limits the ECU's brake overrides to the duration of the native block update.
            if (EcuHooks.Wheels.TryGetValue(__instance, out wheel)) wheel.After(__state);
        }

        [HarmonyFinalizer]
        static System.Exception Finalizer(KSPWheelController __instance, EcuWheel.Frame __state,
                                          System.Exception __exception)
        {
            EcuWheel wheel;
            // Runs only when the native update threw; returning the exception lets it propagate
            // unchanged.
            if (__exception != null && EcuHooks.Wheels.TryGetValue(__instance, out wheel))
            {
                wheel.After(__state);
                wheel.Owner.Release();
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PartModule), "Save")]
    internal static class SavePatch
    {
        [HarmonyPostfix]
        static void Postfix(PartModule __instance, ConfigNode __0)
        {
            EcuWheel wheel;
            // __0 is the node Save just wrote; SaveNative overwrites the steering fields so saves
            // keep the pre-ECU setup.
            if (EcuHooks.Modules.TryGetValue(__instance, out wheel)) wheel.SaveNative(__instance, __0);
        }
    }
}
