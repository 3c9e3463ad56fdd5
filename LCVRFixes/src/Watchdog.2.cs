using System;
using UnityEngine;

namespace LCVRFixes;

// One object, ticking at ~2 Hz: the checks below act on state owned by LCVR / the game, so
// there is no Harmony hook to hang them on.
class Watchdog : MonoBehaviour
{
    /// <summary>
    /// Set by the fixes when applied; until then the matching checks never run.
    /// </summary>
    internal static bool CheckLeversAndGearSticks;

    internal static bool AnnounceVR;
    float nextCheck, nextAnnounce;

    /// <summary>
    /// Unscaled time keeps both timers running while the game is paused or time scale is zero.
    /// </summary>
    void Update()
    {
        if (AnnounceVR && Time.unscaledTime >= nextAnnounce)
        {
            // The next time is set before the call, so a throwing announce is retried only after 5
            // s and not every frame.
            nextAnnounce = Time.unscaledTime + 5f;
            try
            {
                EveryoneFixes.AnnounceInVR();
            }
            catch (Exception exception)
            {
                Plugin.ReportOnce("announcing VR to other players", exception);
            }
        }

        if (!CheckLeversAndGearSticks || Time.unscaledTime < nextCheck)
        {
            return;
        }
        // Checks run at most every 0.5 s, so a lever freed by a leaving player is released within
        // about half a second.
        nextCheck = Time.unscaledTime + 0.5f;
        try
        {
            EveryoneFixes.ReleaseAbandonedLeversAndGearSticks();
        }
        catch (Exception exception)
        {
            Plugin.ReportOnce("lever/gear stick watchdog", exception);
        }
    }
}
