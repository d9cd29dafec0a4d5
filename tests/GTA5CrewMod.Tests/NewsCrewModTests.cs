/*
 * Drives NewsCrewMod inside the stub host: each test rebuilds a flat world with two intact cars,
 * loads the mod's scripts and advances game time frame by frame. A test wrecks a car, waits for
 * the news van and then checks positions, timings, entity flags and the native calls that Host.Log
 * records. Dispatch and Seats fix the crew order as driver, reporter, cameraman 1, cameraman 2,
 * and every test indexes crew arrays in that order. Spots recomputes the expected filming
 * positions from the van's direction, so the checks do not depend on where the van stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

/// <summary>
/// I lavori di shared/jobs.md attraverso NewsCrewMod come la carica l'host (costruita, Tick a ogni frame)
/// sul mondo di ripiego di stubs/ScriptHookVDotNet3; si controlla ciò che il mondo mostra.
/// </summary>
public class NewsCrewModTests
{
    /// <summary>
    /// The point on the laid road (y = 0) closest to car at (40, 4, 30), 4 m away; the van's spawn
    /// distance and stopping point are measured against it.
    /// </summary>
    private static readonly Vector3 Node = new Vector3(40f, 0f, 30f); // nodo stradale accanto a car
    // sedili di autista, reporter, cameraman 1 e 2
    private static readonly VehicleSeat[] Seats = { VehicleSeat.Driver, VehicleSeat.Passenger, VehicleSeat.LeftRear, VehicleSeat.RightRear };
    private Vehicle car, car2;

    /// <summary>
    /// Each xUnit test gets a new instance, so every test starts from a fresh world that has a
    /// road.
    /// </summary>
    public NewsCrewModTests() => Lay(true);

    /// <summary>Terreno piatto, il giocatore a bordo strada, due auto intatte già viste dalla mod.</summary>
    private void Lay(bool road)
    {
        Host.Reset(30f, 100f);
        if (road) LayRoad();
        // The player stands 15 m off the road, with car and car2 40 m to either side, close enough
        // to count as near the player.
        Host.PlayerPed = (Ped)Host.Spawn("player_zero", new Vector3(0f, 15f, 31f), 0f);
        car = (Vehicle)Host.Spawn("blista", new Vector3(40f, 4f, 30f), 270f);
        car2 = (Vehicle)Host.Spawn("blista", new Vector3(-40f, -4f, 30f), 90f);
        Host.LoadScripts(typeof(NewsCrewMod).Assembly);
        // The half second lets the mod see both cars intact first; a car already wrecked at the
        // mod's first look is ignored, as the Detection test shows.
        Host.Run(500);
    }

    private static void LayRoad() => Host.LayRoad(new Vector3(-600f, 0f, 30f), new Vector3(600f, 0f, 30f), 10f);

    /// <summary>
    /// Null when no living Rumpo exists; if there are several, LastOrDefault takes the last one the
    /// host lists.
    /// </summary>
    private static Vehicle Van =>
        Host.Entities.OfType<Vehicle>().LastOrDefault(v => v.Model.Hash == new Model(VehicleHash.Rumpo).Hash && !v.IsDead);

    private static bool RunUntil(Func<bool> done, int maxMs = 120000)
    {
        // Steps one frame at a time and stops as soon as done holds; the final call reports a
        // condition that was met on the last frame. The default limit is 120 s of game time.
        for (int t = 0; t < maxMs && !done(); t += Host.FrameMs) Host.Run(Host.FrameMs);
        return done();
    }

    /// <summary>
    /// The argument arrays of every logged call to one native, in call order.
    /// </summary>
    private static IEnumerable<object[]> Calls(Hash native) => Host.Log.Where(c => c.Native == native).Select(c => c.Args);

    /// <summary>
    /// Filming counts as started at the reporter's first logged speech line.
    /// </summary>
    private static bool Filming() => Calls(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE).Any();

    /// <summary>Distrugge l'auto e attende il furgone; l'equipaggio: autista, reporter, cameraman 1 e 2.</summary>
    private static Ped[] Dispatch(Vehicle wreck)
    {
        wreck.Health = 0;
        Assert.True(RunUntil(() => Van != null, 1000));
        // Reads the van's occupants in Seats order, so index 1 is the reporter and 2 and 3 are the
        // cameramen.
        return Seats.Select(Van.GetPedOnSeat).ToArray();
    }

    /// <summary>I punti attesi attorno al relitto: reporter, cameraman 1, cameraman 2.</summary>
    private Vector3[] Spots(Vehicle van)
    {
        // Unit direction from the wreck to the van on the ground plane. Example: van at (40, 20)
        // and car at (40, 4) give o = (0, 1), so the reporter is at (40, 9.5), cameraman 1 is 4 m
        // out and 3 m to the left at (37, 8), and cameraman 2 is at (40, 13.3), 3.8 m beyond the
        // reporter.
        Vector3 o = new Vector3(van.Position.X - car.Position.X, van.Position.Y - car.Position.Y, 0f);
        o.Normalize();
        return new[] { car.Position + o * 5.5f, car.Position + o * 4f + new Vector3(-o.Y, o.X, 0f) * 3f, car.Position + o * 9.3f };
    }

    private static bool Faces(Ped p, Vector3 target)
    {
        Vector3 d = new Vector3(target.X - p.Position.X, target.Y - p.Position.Y, 0f);
        d.Normalize();
        // A horizontal dot product above 0.9 means the ped faces the target within about 26
        // degrees.
        return p.ForwardVector.X * d.X + p.ForwardVector.Y * d.Y > 0.9f;
    }

    [Fact]
    public void Job1_CarWreckedNearThePlayerBringsOneCrew()
    {
        Dispatch(car);
        Host.Run(2000);
        // Two seconds after dispatch there must still be exactly one van of that model.
        Assert.Single(Host.Entities.OfType<Vehicle>(), v => v.Model.Hash == Van.Model.Hash);
    }

    [Fact]
    public void Job2_ProtectedCrewComeInALockedVanOutOfView()
    {
        Ped[] crew = Dispatch(car);
        Vehicle van = Van;
        Assert.InRange(van.Position.DistanceTo(Node), 120f, 140f);
        Assert.True(van.Position.DistanceTo(Host.PlayerPed.Position) > Host.ViewDistance);
        // Stepping forward from the van by its distance to the node must land within 1 m of the
        // node, so the van spawns pointing straight at it.
        Assert.True((van.Position + van.ForwardVector * van.Position.DistanceTo(Node)).DistanceTo(Node) < 1f);
        Assert.True(van.IsExplosionProof && van.IsFireProof && van.IsPersistent);
        Assert.Contains(Calls(Hash.SET_VEHICLE_LIVERY), a => a[0] == van && (int)a[1] == 0);
        Assert.Contains(Calls(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER), a => a[0] == van && (bool)a[2]);
        Assert.Equal(new[] { "a_m_m_business_01", "a_f_y_business_02", "u_m_y_paparazzi", "u_m_y_paparazzi" }
            .Select(n => new Model(n).Hash), crew.Select(p => p.Model.Hash));
        Assert.All(crew, p => Assert.True(p.IsInvincible && p.IsPersistent && !p.CanRagdoll));
        Blip blip = Assert.Single(Host.Blips);
        // Compared as one tuple, so a failure shows every blip field at once.
        Assert.Equal(((Entity)van, 184, BlipColor.Red, "Weazel News", false),
            (blip.Entity, (int)blip.Sprite, blip.Color, blip.Name, blip.IsShortRange));
    }

    [Fact]
    public void Job3_VanDrivesToTheNodeSlowsAndStopsWithHandbrake()
    {
        Dispatch(car);
        Vehicle van = Van;
        Assert.True(van.IsPositionFrozen); // attende la collisione
        Assert.True(RunUntil(() => Calls(Hash.SET_DRIVE_TASK_CRUISE_SPEED).Any()));
        // The cruise speed is set once the van is 60 to 70 m from the node.
        Assert.InRange(van.Position.DistanceTo(Node), 60f, 70f);
        Assert.True(RunUntil(() => Calls(Hash.SET_VEHICLE_HANDBRAKE).Any(a => (bool)a[1]), 6000));
        // The handbrake must stop the van within 16 m of the node.
        Assert.True(van.Position.DistanceTo(Node) < 16f && van.Speed == 0f);
    }

    [Fact]
    public void Driving_VanHeldBackIsMovedCloserAfter8sAndStops()
    {
        Dispatch(car);
        Vehicle van = Van;
        Host.Run(100);
        // Freezing the van 100 ms after dispatch simulates a van that never advances.
        van.IsPositionFrozen = true; // non avanza più
        int t0 = Game.GameTime;
        Assert.True(RunUntil(() => van.Position.DistanceTo(car.Position) < 70f, 10000));
        // The mod moves it to within 70 m of the wreck 7.9 to 8.5 s later, placing it 40 to 50 m
        // from the node.
        Assert.InRange(Game.GameTime - t0, 7900, 8500);
        Assert.InRange(van.Position.DistanceTo(Node), 40f, 50f);
        Assert.True(RunUntil(() => Calls(Hash.SET_VEHICLE_HANDBRAKE).Any(), 5000));
    }

    [Fact]
    public void Job4_CrewGetOutInOrderAndTakeTheirSpotsAroundTheWreck()
    {
        Ped[] crew = Dispatch(car);
        Ped reporter = crew[1], cam1 = crew[2], cam2 = crew[3];
        // Waits for both cameramen's scenarios and the reporter's stand-still task.
        Assert.True(RunUntil(() => Calls(Hash.TASK_START_SCENARIO_IN_PLACE).Count() == 2 && Calls(Hash.TASK_STAND_STILL).Any()));
        Assert.Equal(new object[] { reporter, cam1, cam2 }, Calls(Hash.TASK_LEAVE_VEHICLE).Select(a => a[0]));
        Vector3[] spots = Spots(Van);
        Assert.True(reporter.Position.DistanceTo2D(spots[0]) < 1.5f && cam1.Position.DistanceTo2D(spots[1]) < 1.5f
            && cam2.Position.DistanceTo2D(spots[2]) < 1.5f);
        Assert.True(Faces(reporter, cam2.Position) && Faces(cam2, reporter.Position) && Faces(cam1, car.Position));
        // Sorted by Handle so the check does not depend on which cameraman started first;
        // cameraman 1 must have the lower handle.
        Assert.Equal(new object[] { cam1, cam2 }, Calls(Hash.TASK_START_SCENARIO_IN_PLACE)
            .Where(a => (string)a[1] == "WORLD_HUMAN_PAPARAZZI").Select(a => a[0]).OrderBy(p => ((Ped)p).Handle));
        Assert.Equal(reporter, Calls(Hash.TASK_STAND_STILL).Single()[0]);
    }

    [Fact]
    public void Job5_ReporterSpeaksOneLineAtATimeAndGesturesFor45sWhileTheCrewStaySafe()
    {
        Ped[] crew = Dispatch(car);
        Assert.True(RunUntil(Filming));
        int start = Game.GameTime;
        // Cameraman 1 is injured and a moving car is placed 10 m from the reporter, to check
        // healing and collision handling during filming.
        crew[2].Health = 10;
        Vehicle passing = (Vehicle)Host.Spawn("blista", crew[1].Position + new Vector3(0f, 10f, 0f), 0f);
        passing.Speed = 10f;
        var said = new List<int>();
        Assert.True(RunUntil(() =>
        {
            // Records the game time whenever the speech count grows, at most once per frame.
            if (Calls(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE).Count() > said.Count) said.Add(Game.GameTime);
            return Calls(Hash.TASK_ENTER_VEHICLE).Any();
        }));
        Assert.InRange(Game.GameTime - start, 44000, 46000);
        // More than five lines, each at least 2.5 s after the one before.
        Assert.True(said.Count > 5 && said.Zip(said.Skip(1), (a, b) => b - a).All(gap => gap >= 2500));
        Assert.All(Calls(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE), a => Assert.Contains((string)a[1], new[] { "CHAT_STATE", "CHAT_RESP" }));
        Assert.Contains(Calls(Hash.PLAY_FACIAL_ANIM), a => a[0] == crew[1] && (string)a[1] == "mic_chatter");
        Assert.Contains(Calls(Hash.TASK_PLAY_ANIM), a => a[0] == crew[1]);
        Assert.Equal(crew[2].MaxHealth, crew[2].Health);
        Assert.Contains(Calls(Hash.SET_ENTITY_NO_COLLISION_ENTITY), a => a[0] == crew[2] && a[1] == passing);
        Assert.Contains(Calls(Hash.SET_ENTITY_NO_COLLISION_ENTITY), a => a[0] == crew[2] && a[1] == Host.PlayerPed);
    }

    [Fact]
    public void WhileFilming_StraysAreSentBackToFilmAndTheReporterTurnsBack()
    {
        Ped[] crew = Dispatch(car);
        Ped reporter = crew[1], cam1 = crew[2];
        Assert.True(RunUntil(Filming));
        Host.Run(3000);
        Vector3 spot = cam1.Position;
        float heading = reporter.Heading;
        // Cameraman 1 is pushed 6 m off his spot and the reporter turned 90 degrees; counting the
        // scenario calls first lets Skip isolate the new ones.
        cam1.Position = spot + new Vector3(0f, 6f, 0f);
        reporter.Heading = heading + 90f;
        int filmed = Calls(Hash.TASK_START_SCENARIO_IN_PLACE).Count();
        Host.Run(7000);
        Assert.True(cam1.Position.DistanceTo2D(spot) < 1.5f);
        Assert.Contains(Calls(Hash.TASK_START_SCENARIO_IN_PLACE).Skip(filmed), a => a[0] == cam1);
        // The heading must come back to within 1 degree.
        Assert.Equal(heading, reporter.Heading, 1.0);
    }

    [Fact]
    public void Job6_CrewGetBackOnTheSeatsTheyLeftAndTheVanLeavesAndIsRemoved()
    {
        Ped[] crew = Dispatch(car);
        Vehicle van = Van;
        Assert.True(RunUntil(() => Calls(Hash.TASK_ENTER_VEHICLE).Any()));
        // Placing cameraman 2 beside the van makes him board first, so the seat check shows that
        // seats do not follow boarding order.
        crew[3].Position = van.Position + new Vector3(0f, 1f, 0f); // cameraman 2 risale per primo
        Assert.True(RunUntil(() => Calls(Hash.TASK_VEHICLE_DRIVE_WANDER).Any(), 10000));
        Assert.Equal(crew, Seats.Select(van.GetPedOnSeat));
        Assert.True(RunUntil(() => !van.Exists(), 90000));
        Assert.True(van.Position.DistanceTo(Host.PlayerPed.Position) > 200f);
        Assert.True(crew.All(p => !p.Exists()) && Host.Blips.Count == 0);
        // Ten more seconds bring no second van for the same wreck.
        Host.Run(10000);
        Assert.Null(Van); // un solo equipaggio per relitto
    }

    [Fact]
    public void CrewMemberWhoCannotWalkIsPlacedAtTheDeadlineAndSeatedAfter40s()
    {
        Ped cam1 = Dispatch(car)[2];
        // A frozen ped cannot walk, so the mod must fall back to moving and seating him itself.
        cam1.IsPositionFrozen = true;
        int t0 = Game.GameTime;
        Assert.True(RunUntil(() => !cam1.IsInVehicle()));
        Assert.True(Game.GameTime - t0 > 25000);
        // After more than 25 s he is placed within 0.1 m of his spot.
        Assert.True(cam1.Position.DistanceTo2D(Spots(Van)[1]) < 0.1f);
        Assert.True(RunUntil(() => Calls(Hash.TASK_ENTER_VEHICLE).Any()));
        int t1 = Game.GameTime;
        Assert.True(RunUntil(() => cam1.IsInVehicle(Van)));
        // Seated 40 to 41 s after the re-enter task is given.
        Assert.InRange(Game.GameTime - t1, 40000, 41000);
    }

    [Fact]
    public void Job7_PlayerFarAwayResetsAndAbortedScriptsDeleteEverything()
    {
        Ped[] crew = Dispatch(car);
        Vector3 home = Host.PlayerPed.Position;
        // 1100 m from the wreck; a single 100 ms step must remove everything.
        Host.PlayerPed.Position = new Vector3(1100f, 15f, 31f);
        Host.Run(100);
        Assert.True(Van == null && crew.All(p => !p.Exists()) && Host.Blips.Count == 0);
        Host.PlayerPed.Position = home; // si riparte da capo, senza pausa
        Host.Run(500);
        // Back home, a second wreck 500 ms later gets a van at once, with no pause.
        crew = Dispatch(car2);
        Host.AbortScripts();
        Assert.True(Van == null && crew.All(p => !p.Exists()) && Host.Blips.Count == 0);
    }

    [Fact]
    public void Cleanup_ReleasesCrewInViewOnAWreckedVanAndDeletesAllOnAnError()
    {
        Ped[] crew = Dispatch(car);
        Assert.True(RunUntil(Filming));
        Vehicle van = Van;
        van.Health = 0; // furgone distrutto davanti al giocatore
        Host.Run(100);
        // With the player nearby, a wrecked van releases the crew rather than deleting them: the
        // peds stay but lose persistence and invincibility.
        Assert.All(crew, p => Assert.True(p.Exists() && !p.IsPersistent && !p.IsInvincible));
        Assert.True(van.Exists() && !van.IsPersistent && Host.Blips.Count == 0);
        // Waits out the 8 s pause that follows a cleanup.
        Host.Run(8000);
        crew = Dispatch(car2);
        Assert.True(RunUntil(() => Calls(Hash.TASK_VEHICLE_DRIVE_WANDER).Any()));
        // A null player makes the next frame fail, and the mod must then delete the van and crew.
        Host.PlayerPed = null; // errore nel frame: il giocatore non c'è
        Host.Run(100);
        Assert.True(Van == null && crew.All(p => !p.Exists()));
    }

    [Fact]
    public void Detection_IgnoresBikesOldWrecksFarCarsAndThe8sPause()
    {
        // A bike, a car 400 m away and a car wrecked before the mod first sees it must bring no
        // van.
        Vehicle bike = (Vehicle)Host.Spawn("bati", new Vector3(20f, 6f, 30f), 0f);
        Vehicle far = (Vehicle)Host.Spawn("blista", new Vector3(0f, 400f, 30f), 0f);
        Host.Spawn("blista", new Vector3(-20f, 6f, 30f), 0f).Health = 0; // già distrutta al primo sguardo
        Host.Run(500);
        bike.Health = far.Health = 0;
        Host.Run(2000);
        Assert.Null(Van);
        Dispatch(car);
        Van.Health = 0; // pulizia, poi 8 s di pausa
        Host.Run(100);
        // Wrecked during the pause; no van appears within 7.6 s of the cleanup, but one appears
        // within 8.6 s, so the wreck is still handled after the pause.
        car2.Health = 0;
        Host.Run(7500);
        Assert.Null(Van);
        Assert.True(RunUntil(() => Van != null, 1000));
    }

    [Fact]
    public void NoRoadNearTheWreck_NothingAppearsAndDetectionTriesAgainAfter5s()
    {
        // Rebuilds the world without a road so that no road node lies near car.
        Lay(false);
        car.Health = 0;
        Host.Run(1000);
        Assert.Null(Van);
        LayRoad();
        car2.Health = 0;
        Host.Run(3500);
        Assert.Null(Van);
        // Car's failed attempt starts a 5 s wait: car2, wrecked 1 s later, gets a van only between
        // 4.5 and 5.5 s after car was wrecked.
        Assert.True(RunUntil(() => Van != null, 1000));
    }
}
