/*
 * Runs two throttled tasks each frame, gated by static flags the EveryoneFixes Apply methods set:
 * announcing VR every five seconds and releasing abandoned levers and gear sticks every half
 * second.
 */
using System;
using UnityEngine;

namespace LCVRFixes
{
internal class Watchdog : MonoBehaviour
{
    internal static bool CheckLeversAndGearSticks;
    internal static bool AnnounceVR;

    float nextCheck;
    float nextAnnounce;

    void Update()
    {
        // Timers use unscaledTime and start at zero, so each task runs on the first frame after
        // its flag is set; a failure is reported once and retried at the next interval.
        if (AnnounceVR && Time.unscaledTime >= nextAnnounce)
        {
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
            return;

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
}
