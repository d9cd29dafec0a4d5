// Esempio: fa la parte dell'host (GTA V con ScriptHookVDotNet) sul mondo di ripiego di stubs/ScriptHookVDotNet3
// e stampa ciò che la mod fa nel mondo. I frame tranquilli non stampano nulla.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Runs the mod against the stub world as a scripted scene and narrates the results on the console.
/// Main builds a flat world with one east-west road, the player ped, a car, a motorbike and two
/// parked cars, and labels them in names. It then loads the mod's scripts and alternates runs of
/// frames with wrecking the bike and later the car. After every frame, Frames compares
/// Host.Entities with names to report arrivals and removals. It then hands each new Host.Log entry
/// to Describe, which turns chosen native calls into lines timed by Say and measured by Where from
/// the last wreck.
/// </summary>
internal static class Program
{
    private static readonly Dictionary<Entity, string> names = new Dictionary<Entity, string>();
    private static readonly string[] Roles = { "driver", "reporter", "cameraman 1", "cameraman 2" };
    /// <summary>
    /// Index into Host.Log of the next entry to narrate; it only grows, so each native call is
    /// described once across all Frames calls.
    /// </summary>
    private static int logged;
    private static Vehicle wreck;

    private static void Main()
    {
        // mondo piatto, una strada est-ovest, il giocatore a bordo strada
        Host.Reset(30f, 100f);
        // Nodes every 10 m along 1200 m of road: 1200 / 10 gives 120 spacings, so 121 nodes on y =
        // 0.
        Host.LayRoad(new Vector3(-600f, 0f, 30f), new Vector3(600f, 0f, 30f), 10f);
        Host.PlayerPed = (Ped)Host.Spawn("player_zero", new Vector3(0f, 15f, 31f), 0f);
        Vehicle car = (Vehicle)Host.Spawn("blista", new Vector3(40f, 4f, 30f), 270f);
        Host.Spawn("blista", new Vector3(-80f, -4f, 30f), 90f);
        Host.Spawn("blista", new Vector3(150f, 4f, 30f), 270f);
        Vehicle bike = (Vehicle)Host.Spawn("bati", new Vector3(20f, 6f, 30f), 0f);
        foreach (Entity e in Host.Entities) names[e] = e == car ? "car" : e == bike ? "motorbike" : "parked";

        Host.LoadScripts(typeof(NewsCrewMod).Assembly);
        Frames(2000);
        Wreck(bike);
        Frames(10000);
        Wreck(car);
        Frames(180000);
    }

    private static void Wreck(Vehicle v)
    {
        v.Health = 0;
        wreck = v;
        Say($"the {names[v]} is wrecked at {v.Position}");
    }

    private static void Say(string what) => Console.WriteLine($"{Game.GameTime / 1000f,7:0.00} s  {what}");

    private static string Where(Entity e) => $"{e.Position.DistanceTo2D(wreck.Position):0.0} m from the wreck";

    private static void Frames(int ms)
    {
        for (int t = 0; t < ms; t += Host.FrameMs)
        {
            Host.Run(Host.FrameMs);
            foreach (Entity e in Host.Entities.Where(e => !names.ContainsKey(e)).ToList()) Appears(e);
            foreach (Entity e in names.Keys.Where(e => !e.Exists()).ToList())
            {
                Say($"{names[e]} removed");
                names.Remove(e);
            }
            for (; logged < Host.Log.Count; logged++) Describe(Host.Log[logged].Native, Host.Log[logged].Args);
        }
    }

    private static void Appears(Entity e)
    {
        if (e is Vehicle v)
        {
            Blip blip = Host.Blips.First(b => b.Entity == v);
            names[v] = "van";
            Say($"Weazel News van appears at {v.Position}, {Where(v)}, heading {v.Heading:0}; "
                + $"blip {(int)blip.Sprite} {blip.Color} \"{blip.Name}\"");
            return;
        }
        Ped p = (Ped)e;
        Vehicle van = p.CurrentVehicle;
        // Seats -1 to 2 are Driver, Passenger, LeftRear and RightRear, and Roles is indexed by
        // seat + 1: the ped on Driver (-1) gets "driver", one on RightRear (2) gets "cameraman 2".
        int seat = Enumerable.Range(-1, 4).First(s => van.GetPedOnSeat((VehicleSeat)s) == p);
        names[p] = Roles[seat + 1];
        Say($"{names[p]} sits on seat {(VehicleSeat)seat}");
    }

    private static void Describe(Hash native, object[] a)
    {
        string who = a.Length > 0 && a[0] is Entity e && names.ContainsKey(e) ? names[e] : "";
        switch (native)
        {
            // Only turning the handbrake on is narrated; a call that releases it matches no case
            // and prints nothing.
            case Hash.SET_VEHICLE_HANDBRAKE when (bool)a[1]: Say($"van stops {Where((Entity)a[0])}, handbrake on"); break;
            case Hash.TASK_VEHICLE_DRIVE_TO_COORD:
                // The vehicle is the second argument, where Host.Native also reads it, so the
                // distance is measured from a[1].
                Say($"van drives to the road node by the wreck, {Where((Entity)a[1])}");
                break;
            case Hash.TASK_LEAVE_VEHICLE: Say($"{who} gets out"); break;
            case Hash.TASK_START_SCENARIO_IN_PLACE: Say($"{who} films, {Where((Entity)a[0])}"); break;
            case Hash.TASK_STAND_STILL: Say($"{who} stands still, {Where((Entity)a[0])}"); break;
            case Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE: Say($"{who} says {a[1]}"); break;
            case Hash.TASK_PLAY_ANIM: Say($"{who} gestures {a[2]}"); break;
            case Hash.TASK_ENTER_VEHICLE: Say($"{who} gets back in, seat {(VehicleSeat)(int)a[3]}"); break;
            case Hash.TASK_VEHICLE_DRIVE_WANDER: Say("van drives off"); break;
        }
    }
}
