/*
 * Hosts the mod's per-frame loop on a single GameObject. Create builds the object and component
 * once and attaches the sound module to its transform. Root exposes that transform to other code
 * and is null before Create. Each Update calls every module's Tick in a fixed order through Step,
 * and destroying the object resets Tablet.
 */
using System;
using UnityEngine;

namespace BrariDex;

internal class Runner : MonoBehaviour
{
    private static Runner _instance;

    internal static Transform Root => _instance != null ? _instance.transform : null;

    internal static void Create()
    {
        // Repeat calls keep the first instance, so no second loop or sound attachment is ever
        // created.
        if (_instance != null)
        {
            return;
        }
        var holder = new GameObject("BrariDex");
        _instance = holder.AddComponent<Runner>();
        DradeBex.Sfx.Attach(_instance.transform);
    }

    private void Update()
    {
        // Host.Tick runs first each frame and the DradeBex effect and sound ticks run last; the
        // order is the same every frame.
        Step(Host.Tick);
        Step(Tracker.Tick);
        Step(ShipLog.Tick);
        Step(Records.Tick);
        Step(Client.Tick);
        Step(CareerScreen.Tick);
        Step(Reviews.Tick);
        Step(CrewList.Tick);
        Step(ReadyCheck.Tick);
        Step(Passives.Tick);
        Step(Abilities.Tick);
        Step(FieldSkills.Tick);
        Step(CrewSkills.Tick);
        Step(OpsConsole.Tick);
        Step(HackerTablet.Tick);
        Step(ScanSkills.Tick);
        Step(JointOps.Tick);
        Step(WorldPerks.Tick);
        Step(FatePerks.Tick);
        Step(Comms.Tick);
        Step(Specialties.Tick);
        Step(Perks.Tick);
        Step(Hud.Tick);
        Step(TabletBadge.Tick);
        Step(Awards.Tick);
        Step(Bets.Tick);
        Step(HudLane.Tick);
        Step(DepartmentGuide.Tick);
        Step(Reticle.Tick);
        Step(Markers.Tick);
        Step(SkillPresence.Tick);
        Step(HackerSkills.Tick);
        Step(Ceremony.Tick);
        Step(DradeBex.Fx.Tick);
        Step(DradeBex.Sfx.Tick);
    }

    private void OnDestroy()
    {
        Tablet.Reset();
    }

    // One module must never stop the others. A failed tick is logged and the
    // order carries on, so a modded moon or a host mid-load can't freeze the
    // whole loop.
    private static void Step(Action step)
    {
        try
        {
            step();
        }
        catch (Exception error)
        {
            // The warning names the failing module by the delegate's declaring type and method,
            // for example "Reviews.Tick failed: ...".
            Plugin.Log.LogWarning(string.Format("{0}.{1} failed: {2}", step.Method.DeclaringType?.Name, step.Method.Name, error));
        }
    }
}
