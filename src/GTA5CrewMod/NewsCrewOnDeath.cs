using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Spawna un furgone Weazel News quando un'auto esplode nelle vicinanze.
/// </summary>
public class NewsCrewMod : Script
{
    // ---------------- CONFIGURAZIONE ----------------
    private const float DetectRadius = 350f;       // raggio di rilevamento dell'esplosione
    private const int FilmDurationMs = 45000;      // quanto filmano dopo l'arrivo (45 s)
    private const int CooldownMs = 8000;           // pausa tra un evento e l'altro
    private const float SpawnDist = 130f;          // distanza di spawn del furgone dall'esplosione
    private const int ArriveDeadlineMs = 25000;    // deadline assoluta per l'arrivo a piedi
    private const float CrewDriveSpeed = 38f;      // velocita' del furgone
    private const int CrewDriveStyle = 2883621;    // "rushed" - prendi strada in fretta
    private const int BlipSpriteId = 184;          // sprite news-van minimapa
    private const float ReporterDist = 5.5f;       // reporter a 5.5 m dall'auto, a bordo strada
    private const float Cam2Gap = 3.8f;            // cam2 oltre il reporter, sullo stesso asse
    private const float ResetDistance = 1000f;      // il player si allontana: tutto si resetta
    private const int MaxSequenceMs = 360000;       // tetto di durata dell'intera sequenza

    // Voice line del reporter.
    private const bool UseVoiceLines = true;
    // -------------------------------------------------

    private enum State
    {
        Idle, Driving, Stopping, Exiting, Moving, Filming, Returning, Leaving
    }

    private State state = State.Idle;

    private readonly HashSet<int> seenAlive = new HashSet<int>();
    private readonly HashSet<int> handled = new HashSet<int>();
    private readonly System.Random rnd = new System.Random();
    /// <summary>
    /// Indexed 0 for cam1, 1 for cam2, 2 for the reporter, as HoldSpot uses it.
    /// </summary>
    private readonly int[] lastWalk = new int[3];
    private readonly List<Vehicle> nearVehicles = new List<Vehicle>();

    private Vehicle van, wreckVeh;
    private Blip vanBlip;
    private Ped driver, cam1, cam2, reporter;
    private Vector3 wreckPos, driveTarget;
    private Vector3 cam1Pos, repPos, cam2Pos;
    private float cam1Head, repHead, cam2Head;
    // i sedili veri letti DOPO la creazione dei ped
    private int cam1Seat = (int)VehicleSeat.Any;
    private int cam2Seat = (int)VehicleSeat.Any;
    private int repSeat = (int)VehicleSeat.Any;

    private int sequenceStart;
    private int stateStart;
    private int nextScan;
    private int nextSpeech;
    private int nextGesture;
    private int nextFace;
    private int nextHold;
    private int cooldownUntil;
    private int stuckSince;
    private bool awaitingCollision;   // furgone congelato allo spawn in attesa della collisione
    private bool slowedDown;

    // stato per-ped della discesa a piedi
    private bool cam1Ready, cam2Ready, repReady;
    private bool cam1Started, cam2Started, repStarted;
    private int tArr1, tArr2, tArrR;
    private int exitStage;          // 0..2: camera1, poi camera2; il reporter lo accoda la state-machine

    private int nextVehScan;        // throttle sulla scansione dei mezzi vicini
    private int exitDoneTime;       // azzerato all'inizio della discesa
    private int driveBegin;         // inizio fase di guida
    private int forceStage;         // escalation di riposizionamento: 0,1
    private bool layoutDone;        // ComputeLayout eseguito una volta in uscita
    private bool repRun, cam1Run, cam2Run;

    private const string GestureDict = "gestures@f@standing@casual";
    private const string FaceDict = "mp_facial";

    // chat per intraprendere conversazione: chat_state, chat_resp
    private static readonly string[] SpeechLines = { "CHAT_STATE", "CHAT_RESP" };

    // gesture del reporter
    private static readonly string[] Gestures = { "gesture_hand_down", "gesture_hand_left", "gesture_hand_right" };

    public NewsCrewMod()
    {
        Tick += OnTick;
        Aborted += OnAborted;
        // Runs every frame; the Idle scan is throttled to 150 ms.
        Interval = 0; // massima reattività (stile trigger)
    }

    private void OnAborted(object sender, EventArgs e)
    {
        Cleanup(true);
    }

    /// <summary>GameTime corrente.</summary>
    private int Now => Game.GameTime;

    private static bool Exists(Entity e) => e != null && e.Exists();

    private void OnTick(object sender, EventArgs e)
    {
        try
        {
            if (state == State.Idle)
            {
                if (Now >= nextScan)
                {
                    nextScan = Now + 150;
                    ScanForExplosions();
                }
                return;
            }

            Ped player = Game.Player.Character;
            // Without a player character, distance never triggers the reset.
            bool playerTooFar = Exists(player) && player.Position.DistanceTo(wreckPos) > ResetDistance;
            bool tooLong = (Now - sequenceStart) > MaxSequenceMs;
            if (playerTooFar || tooLong)
            {
                FullReset();
                return;
            }

            // Losing the van or driver ends the sequence.
            if (!Exists(van) || !Exists(driver) || driver.IsDead || van.IsDead)
            {
                Cleanup(false);
                return;
            }

            switch (state)
            {
                case State.Driving: UpdateDriving(); break;
                case State.Stopping: UpdateStopping(); break;
                case State.Exiting: UpdateExiting(); break;
                case State.Moving: UpdateMoving(); break;
                case State.Filming: UpdateFilming(); break;
                case State.Returning: UpdateReturning(); break;
                case State.Leaving: UpdateLeaving(); break;
            }
        }
        catch (Exception)
        {
            // Any exception ends the sequence instead of leaving it halfway.
            Cleanup(false);
        }
    }

    // ---------------- RILEVAMENTO ----------------

    private void ScanForExplosions()
    {
        if (Now < cooldownUntil) return;
        Ped player = Game.Player.Character;
        if (!Exists(player)) return;

        // The caps keep both sets bounded at about 600 handles. Clearing seenAlive means nearby
        // cars must be seen alive again before their destruction counts.
        if (seenAlive.Count > 600) seenAlive.Clear();
        if (handled.Count > 600) handled.Clear();

        Vehicle[] vehs = World.GetNearbyVehicles(player.Position, DetectRadius);
        foreach (Vehicle v in vehs)
        {
            if (!Exists(v) || !v.Model.IsCar) continue;
            int h = v.Handle;

            if (!v.IsDead)
            {
                seenAlive.Add(h);
            }
            else if (seenAlive.Contains(h) && handled.Add(h))
            {
                // un'auto era viva e ora è distrutta → esplosione
                wreckVeh = v;
                StartCrew(v.Position);
                // Only one event per scan; StartCrew has already left Idle on success.
                break;
            }
        }
    }

    // ---------------- CREAZIONE SCENA ----------------

    private bool WaitLoaded(Model m)
    {
        m.Request();
        int guard = 0;
        // At most 100 waits of 20 ms, so about 2 s per model. Script.Wait yields, so the game
        // keeps running while models stream.
        while (!m.IsLoaded && guard < 100) { Script.Wait(20); guard++; }
        return m.IsLoaded;
    }

    /// <summary>
    /// Prova una lista di candidati e restituisce il primo modello che si carica davvero.
    /// </summary>
    private Model LoadModel(Model fallback, params string[] names)
    {
        foreach (string n in names)
        {
            Model m = new Model(n);
            if (!m.IsValid) continue;
            if (WaitLoaded(m)) return m;
        }
        // The fallback is returned even if it did not finish loading.
        WaitLoaded(fallback);
        return fallback;
    }

    private Ped MakePed(VehicleSeat seat, Model m)
    {
        Ped p = van.CreatePedOnSeat(seat, m);
        // If the requested seat is taken or creation fails, any free seat is used. Real seats are
        // read back later with SeatOf.
        if (!Exists(p)) p = van.CreatePedOnSeat(VehicleSeat.Any, m);
        return p;
    }

    /// <summary>
    /// Trova un punto di spawn sulla strada, lontano dalla target, fuori dalla vista.
    /// </summary>
    private Vector3 FindSpawnPoint(Vector3 target, float dMin, float dMax, int tries)
    {
        Vector3 playerPos = Game.Player.Character.Position;
        Vector3 fallback = Vector3.Zero;
        // For dMin 80 this is 48 m; from dMin 150 upward it is capped at 90 m.
        float minVis = Math.Min(90f, dMin * 0.6f); // distanza minima dal player
        for (int i = 0; i < tries; i++)
        {
            double a = rnd.NextDouble() * Math.PI * 2.0;
            float d = dMin + (float)rnd.NextDouble() * (dMax - dMin);
            Vector3 cand = target + new Vector3((float)Math.Cos(a) * d, (float)Math.Sin(a) * d, 0f);
            Vector3 node = World.GetNextPositionOnStreet(cand);
            if (node == Vector3.Zero) continue;
            float dist = node.DistanceTo(target);
            // Snapping to the street can move the point. For 80..125 the accepted road distance is
            // 56..175 m.
            if (dist < dMin * 0.7f || dist > dMax * 1.4f) continue;
            if (node.DistanceTo(playerPos) < minVis) continue;
            bool vis = Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, node.X, node.Y, node.Z, 5f);
            // A hidden node wins at once. The first visible one is kept as a fallback;
            // Vector3.Zero means no candidate passed.
            if (!vis) return node;
            if (fallback == Vector3.Zero) fallback = node;
        }
        return fallback;
    }

    /// <summary>
    /// Calcola un punto di spawn usando GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
    /// garantendo che l'arrivo avvenga su strada.
    /// Restituisce false se non trova nulla (poi si ricade su FindSpawnPoint).
    /// </summary>
    private bool FindRoadSpawn(Vector3 wreck, float baseDist, out Vector3 spawn, out float spawnHead,
        out Vector3 roadNode)
    {
        spawn = Vector3.Zero;
        spawnHead = 0f;
        // roadNode defaults to the wreck, so callers have a target even when this returns false.
        roadNode = wreck;

        OutputArgument outPos = new OutputArgument();
        OutputArgument outHead = new OutputArgument();
        bool found = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
            wreck.X, wreck.Y, wreck.Z, outPos, outHead, 1, 3f, 0);
        if (!found) return false;

        Vector3 node = outPos.GetResult<Vector3>();
        float nodeHead = outHead.GetResult<float>();

        // troppo in salita / troppo lontano in quota
        if (Math.Abs(node.Z - wreck.Z) > 8f) return false;

        roadNode = node;
        float rad = nodeHead * (float)Math.PI / 180f;
        // Unit vector in the same convention as HeadingTo. Heading 0 gives (0, 1), and heading 90
        // gives (-1, 0), which HeadingTo maps back to 90.
        Vector3 roadDir = new Vector3(-(float)Math.Sin(rad), (float)Math.Cos(rad), 0f);

        Vector3 playerPos = Game.Player.Character.Position;
        // The base distance is tried first, then shorter and longer, each on both sides of the
        // node. For 130 m: 130, 104, 162.5, 78; for 45 m: 45, 36, 56.25, 27.
        float[] factors = { 1f, 0.8f, 1.25f, 0.6f };
        int[] sides = { 1, -1 };
        Vector3 fallback = Vector3.Zero;
        bool fallbackFound = false;

        foreach (float f in factors)
        {
            foreach (int side in sides)
            {
                float dist = baseDist * f;
                Vector3 cand = node + roadDir * (dist * side);

                OutputArgument oP = new OutputArgument();
                OutputArgument oH = new OutputArgument();
                bool nodeFound = Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                    cand.X, cand.Y, cand.Z, oP, oH, 1, 3f, 0);
                if (!nodeFound) continue;

                Vector3 r = oP.GetResult<Vector3>();
                float rHeading = oH.GetResult<float>();

                // criteri obbligatori per l'allineamento autista→punto
                if (r.DistanceTo2D(cand) > 25f) continue;
                if (Math.Abs(r.Z - node.Z) > 8f) continue;
                float dFromNode = r.DistanceTo(node);
                if (dFromNode < dist * 0.6f || dFromNode > dist * 1.4f) continue;
                // strada parallela (o opposta) a quella del nodo
                float dOrtho = Math.Abs(((rHeading - nodeHead + 540f) % 360f) - 180f);
                if (dOrtho > 35f && dOrtho < 145f) continue;
                if (r.DistanceTo(playerPos) < 35f) continue;

                bool vis = Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, r.X, r.Y, r.Z, 5f);
                if (!vis)
                {
                    spawn = r;
                    // il furgone parte rivolto verso il nodo
                    spawnHead = HeadingTo(r, node);
                    return true;
                }
                if (!fallbackFound)
                {
                    fallback = r;
                    fallbackFound = true;
                }
            }
        }

        if (fallbackFound)
        {
            spawn = fallback;
            spawnHead = HeadingTo(fallback, node);
            return true;
        }
        return false;
    }

    private int SeatOf(Ped p)
    {
        // Relies on the integer order of VehicleSeat from Driver to ExtraSeat1. Any means the ped
        // was not found aboard.
        for (int s = (int)VehicleSeat.Driver; s <= (int)VehicleSeat.ExtraSeat1; s++)
        {
            Ped q = van.GetPedOnSeat((VehicleSeat)s);
            if (Exists(q) && q.Handle == p.Handle) return s;
        }
        return (int)VehicleSeat.Any;
    }

    /// <summary>
    /// Heading (0=Nord) dal punto from verso il punto to.
    /// Formula GTA V: heading = atan2(-dx, dy).
    /// N=0, E=90, S=±180, W=-90.
    /// </summary>
    private float HeadingTo(Vector3 from, Vector3 to)
    {
        float dx = to.X - from.X;
        float dy = to.Y - from.Y;
        // A target straight along +Y gives 0, and one along +X gives atan2(-1, 0) = -90. The
        // result stays in -180..180.
        return (float)(Math.Atan2(-dx, dy) * 180.0 / Math.PI);
    }

    // ---------------- STATO FURGONE/EQUIPAGGIO ----------------

    private void Protect(Ped p)
    {
        p.IsInvincible = true;
        p.CanRagdoll = false;
        p.IsPersistent = true;
        p.KeepTaskWhenMarkedAsNoLongerNeeded = true;
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, p, true);
        Function.Call(Hash.SET_ENTITY_PROOFS, p, true, true, true, true, true, true, true, true);
        Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false);
        Function.Call(Hash.SET_PED_CAN_BE_DRAGGED_OUT, p, false);
        Function.Call(Hash.SET_PED_STAY_IN_VEHICLE_WHEN_JACKED, p, true);
        Function.Call(Hash.SET_PED_RAGDOLL_ON_COLLISION, p, false);
    }

    /// <summary>Z del terreno sotto il punto; se non trovata il punto resta invariato.</summary>
    private Vector3 SafeGround(Vector3 p)
    {
        OutputArgument outZ = new OutputArgument();
        // Probes from 5 m above so ground slightly above the input point is still found.
        bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, p.X, p.Y, p.Z + 5f, outZ, false, false);
        float gz = ok ? outZ.GetResult<float>() : p.Z;
        return new Vector3(p.X, p.Y, gz);
    }

    private void StartCrew(Vector3 explosionPos)
    {
        wreckPos = explosionPos;

        // Spawn su strada vicino al nodo del relitto. Se non disponibile, si ripiega
        // su un punto casuale su strada.
        Vector3 spawn;
        float spawnHead;
        Vector3 roadNode;
        bool viaRoad = FindRoadSpawn(wreckPos, SpawnDist, out spawn, out spawnHead, out roadNode);
        if (!viaRoad)
        {
            spawn = FindSpawnPoint(wreckPos, 80f, 125f, 30);
            spawnHead = HeadingTo(spawn, wreckPos);
            roadNode = wreckPos;
        }

        // Both searches failed; waits 5 s before scanning again.
        if (spawn == Vector3.Zero)
        {
            cooldownUntil = Now + 5000;
            return;
        }

        // furgone + equipaggio: caricati e verificati PRIMA di tenere il controllo
        Model vanModel = new Model(VehicleHash.Rumpo);
        // These early returns set no cooldown, so scanning resumes after 150 ms.
        if (!WaitLoaded(vanModel)) return;

        van = World.CreateVehicle(vanModel, spawn, spawnHead);
        vanModel.MarkAsNoLongerNeeded();
        if (!Exists(van)) return;
        van.IsPersistent = true;
        van.IsExplosionProof = true;       // niente esplosioni ancora dall'esplosione sorgente
        van.IsFireProof = true;
        Function.Call(Hash.SET_VEHICLE_LIVERY, van, 0);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, van, Game.Player.Handle, true);

        // equipaggio: autista uomo d'affari, reporter donna, due cameraman
        Model drvModel = new Model(PedHash.Business01AMM);
        Model repModel = new Model(PedHash.Business01AFY);

        Model drvPick = LoadModel(drvModel, "a_m_m_business_01");
        driver = van.CreatePedOnSeat(VehicleSeat.Driver, drvPick);
        Model repPick = LoadModel(repModel, "a_f_y_business_02", "a_f_y_business_04", "a_f_y_business_01");
        reporter = MakePed(VehicleSeat.Passenger, repPick);
        Model camPick = LoadModel(drvModel, "u_m_y_paparazzi", "a_m_y_business_02");
        cam1 = MakePed(VehicleSeat.LeftRear, camPick);
        cam2 = MakePed(VehicleSeat.RightRear, camPick);

        if (!Exists(driver) || !Exists(cam1) || !Exists(cam2) || !Exists(reporter))
        {
            Cleanup(true);
            // Comes after Cleanup, which has just set an 8 s cooldown. This shortens the retry
            // wait to 5 s.
            cooldownUntil = Now + 5000;
            return;
        }

        // leggo i SEDILI REALI dopo la salita a bordo
        cam1Seat = SeatOf(cam1);
        cam2Seat = SeatOf(cam2);
        repSeat = SeatOf(reporter);

        slowedDown = false;
        exitDoneTime = 0;

        Protect(driver); Protect(cam1); Protect(cam2); Protect(reporter);
        drvPick.MarkAsNoLongerNeeded();
        repPick.MarkAsNoLongerNeeded();
        camPick.MarkAsNoLongerNeeded();

        if (viaRoad)
        {
            // Destinazione reale su strada (il nodo appena calcolato).
            driveTarget = roadNode;
        }
        else
        {
            Vector3 stHint = World.GetNextPositionOnStreet(wreckPos);
            if (stHint == Vector3.Zero) driveTarget = wreckPos; else driveTarget = stHint;
        }

        // autista abile e deciso
        Function.Call(Hash.SET_DRIVER_ABILITY, driver, 1.0f);
        Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver, 1.0f);

        // Collisione richiesta sul posto: il furgone resta congelato finché non è caricata.
        Function.Call(Hash.REQUEST_COLLISION_AT_COORD, spawn.X, spawn.Y, spawn.Z);
        // Kept frozen until collision is loaded around the van or 1.5 s pass, so it does not drop
        // through unloaded ground.
        van.IsPositionFrozen = true;
        awaitingCollision = true;
        forceStage = 0;


        // Blip minimapa: aiuta a verificare dove arriva.
        vanBlip = van.AddBlip();
        vanBlip.Sprite = (BlipSprite)BlipSpriteId;
        vanBlip.Color = BlipColor.Red;
        vanBlip.Name = "Weazel News";
        vanBlip.IsShortRange = false;

        // stato per-ped
        cam1Ready = cam2Ready = repReady = false;
        cam1Started = cam2Started = repStarted = false;
        exitStage = 0;
        lastWalk[0] = lastWalk[1] = lastWalk[2] = 0;
        stuckSince = 0;

        // The start of both the 360 s cap and Arrive's deadline.
        sequenceStart = Now;
        state = State.Driving;
        stateStart = Now;
    }

    private void IssueDrive()
    {
        // Destinazione su STRADA (driveTarget).
        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver, van,
            driveTarget.X, driveTarget.Y, driveTarget.Z,
            CrewDriveSpeed, 1, van.Model.Hash, CrewDriveStyle, 8.0f, 1.0f);
    }

    private void ForceVanTo(float dMin, float dMax)
    {
        // sposta il furgone su un punto accettabile e riparte verso il relitto
        Vector3 np = FindSpawnPoint(wreckPos, dMin, dMax, 30);
        if (np == Vector3.Zero) return;
        van.Position = np;
        van.Heading = HeadingTo(np, wreckPos);
        Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, van);
        van.Speed = 10f;
        IssueDrive();
    }

    private void UpdateDriving()
    {

        if (awaitingCollision)
        {
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, van.Position.X, van.Position.Y, van.Position.Z);
            if (Function.Call<bool>(Hash.HAS_COLLISION_LOADED_AROUND_ENTITY, van) || (Now - stateStart) > 1500)
            {
                van.IsPositionFrozen = false;
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, van);
                awaitingCollision = false;
                IssueDrive();
                // The drive timers count from the release, not from the spawn.
                driveBegin = Now;
            }
            return;
        }

        float toTarget = van.Position.DistanceTo(driveTarget);
        float dWreck = van.Position.DistanceTo(wreckPos);
        bool slow = van.Speed < 0.6f;
        int dt = Now - driveBegin;

        if (!slowedDown && toTarget < 70f)
        {
            slowedDown = true;
            Function.Call(Hash.SET_DRIVE_TASK_CRUISE_SPEED, driver, 14f); // rallenta vicino alla destinazione
        }

        // Escalation: dopo ~8 s ancora lontano dal relitto → riposiziona su un nodo più vicino.
        if (forceStage == 0 && dt > 8000 && dWreck > 70f)
        {
            forceStage = 1;
            Vector3 sp;
            float sh;
            Vector3 rn;
            if (FindRoadSpawn(wreckPos, 45f, out sp, out sh, out rn))
            {
                van.Position = sp;
                van.Heading = sh;
                Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, van);
                van.Speed = 12f;
                IssueDrive();
                // The new spot is usually within 70 m, so the slow-down is allowed again.
                slowedDown = false;
            }
            // Anche fallendo, il furgone resta dove si trova.
            stuckSince = 0;
        }
        else
        {
            if (slow) { if (stuckSince == 0) stuckSince = Now; }
            else stuckSince = 0;

            bool nearDest = toTarget < 16f && slow;
            bool stuckNearWreck = stuckSince != 0 && (Now - stuckSince) > 3000 && dWreck < 100f;
            // Stops anyway 13 s after the drive began.
            bool noProgress = dt > 13000;

            if (nearDest || stuckNearWreck || noProgress)
            {
                Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver, van, 6, 3000); // frenata/stop controllati
                state = State.Stopping;
                stateStart = Now;
            }
        }
    }

    private void UpdateStopping()
    {
        // Treated as stopped under 0.8 m/s or after 4 s, whichever comes first.
        if (van.Speed < 0.8f || (Now - stateStart) > 4000)
        {
            // Il furgone ora è davvero da fermo.
            Function.Call(Hash.SET_VEHICLE_HANDBRAKE, van, true);

            // il reporter scende per primo
            Function.Call(Hash.TASK_LEAVE_VEHICLE, reporter, van, 0);

            exitStage = 0;
            exitDoneTime = 0;

            layoutDone = false;
            repRun = cam1Run = cam2Run = false;

            state = State.Exiting;
            stateStart = Now;
        }
    }

    /// <summary>Va a piedi verso pos, con rotazione finale.</summary>
    private void RunTo(Ped p, Vector3 pos, float heading)
    {
        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
            p, pos.X, pos.Y, pos.Z, 3.0f, ArriveDeadlineMs, 0.4f, 0, heading);
    }

    private void UpdateExiting()
    {
        KeepCrewSafe();

        // The layout uses the stopped van's position, so it runs once here and not while driving.
        if (!layoutDone)
        {
            // Layout calcolato col furgone fermo
            ComputeLayout();
            Function.Call(Hash.REQUEST_ANIM_DICT, GestureDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, FaceDict);
            layoutDone = true;
        }

        // Camera1 e camera2 scendono dopo il reporter, separati.
        if (exitStage == 0 && Now - stateStart > 600)
        {
            Function.Call(Hash.TASK_LEAVE_VEHICLE, cam1, van, 0);
            exitStage = 1;
        }
        if (exitStage == 1 && Now - stateStart > 1200)
        {
            Function.Call(Hash.TASK_LEAVE_VEHICLE, cam2, van, 0);
            exitStage = 2;
        }

        // Worst-case: niente attesa oltre 9 s.
        bool forceAll = (Now - stateStart) > 9000;

        // Ognuno parte appena è sceso (o allo scadere dell'attesa).
        if (!repRun && (!reporter.IsInVehicle(van) || forceAll))
        {
            RunTo(reporter, repPos, repHead);
            repRun = true;
        }
        // exitStage keeps a cameraman from being sent on foot before his leave task was issued.
        if (!cam1Run && exitStage >= 1 && (!cam1.IsInVehicle(van) || forceAll))
        {
            RunTo(cam1, cam1Pos, cam1Head);
            cam1Run = true;
        }
        if (!cam2Run && exitStage >= 2 && (!cam2.IsInVehicle(van) || forceAll))
        {
            RunTo(cam2, cam2Pos, cam2Head);
            cam2Run = true;
        }

        if (repRun && cam1Run && cam2Run)
        {
            state = State.Moving;
            stateStart = Now;
        }
    }

    /// <summary>Wreck, equipaggio vicino all'incidente: reporter lì, cam1 a lato, cam2 sul reporter.</summary>
    private void ComputeLayout()
    {
        // The wreck may have been pushed since the explosion.
        if (Exists(wreckVeh)) wreckPos = wreckVeh.Position;
        Vector3 vanPos = van.Position;

        // outward = direzione dal wreck verso il furgone
        Vector3 outward = new Vector3(vanPos.X - wreckPos.X, vanPos.Y - wreckPos.Y, 0f);
        // Under 3 m the direction is unreliable, so it points backwards along the van instead.
        if (outward.Length() < 3f)
        {
            // wreck molto vicino al furgone: uso il senso di marcia del furgone
            Vector3 fwd = van.ForwardVector;
            outward = new Vector3(-fwd.X, -fwd.Y, 0f);
        }
        outward.Normalize();
        // The outward vector rotated by 90°.
        Vector3 side = new Vector3(-outward.Y, outward.X, 0f);

        repPos = SafeGround(wreckPos + outward * ReporterDist);
        cam2Pos = SafeGround(wreckPos + outward * (ReporterDist + Cam2Gap)); // 9.3 m
        // Ends up about 5 m from the wreck (4 out, 3 to the side).
        cam1Pos = SafeGround(wreckPos + outward * 4f + side * 3f);

        // reporter e cam2 si guardano, cam1 guarda il relitto
        repHead = HeadingTo(repPos, cam2Pos);
        cam2Head = HeadingTo(cam2Pos, repPos);
        cam1Head = HeadingTo(cam1Pos, wreckPos);
    }

    /// <summary>Snap di emergenza: ground Z + SET_ENTITY_COORDS.</summary>
    private void PlacePed(Ped p, Vector3 pos, float heading)
    {
        OutputArgument outZ = new OutputArgument();
        float gz = pos.Z;
        bool ok = Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD,
            pos.X, pos.Y, pos.Z + 3f, outZ, false, false);
        if (ok) gz = outZ.GetResult<float>();
        // The extra 1 m keeps the ped from being set inside the ground.
        Function.Call(Hash.SET_ENTITY_COORDS, p, pos.X, pos.Y, gz + 1f, false, false, false, true);
        p.Heading = heading;
    }

    /// <summary>
    /// Fase arrivo: pronto appena il ped è sul punto; allo scadere della deadline
    /// viene piazzato direttamente.
    /// </summary>
    private void Arrive(Ped p, Vector3 pos, float heading, bool isCam,
        ref bool ready, ref int tReady, ref bool started)
    {
        float d = p.Position.DistanceTo2D(pos);
        // The first deadline counts from sequenceStart, not from arrival in Moving. Once 25 s have
        // passed since the spawn, every ped still off its spot is placed directly after 2 s in
        // this state.
        bool forced = (Now - sequenceStart) > ArriveDeadlineMs || (Now - stateStart) > 14000;

        if (!ready)
        {
            if (d < 1.3f)
            {
                ready = true;
                tReady = Now;
                Function.Call(Hash.TASK_ACHIEVE_HEADING, p, heading, 1200);
            }
            else if (forced && (Now - stateStart) > 2000)
            {
                PlacePed(p, pos, heading);
                ready = true;
                tReady = Now;
            }
            return;
        }

        // Waits 1.4 s after arrival so the 1.2 s heading turn ends before the scenario or
        // stand-still task replaces it.
        if (!started && Now - tReady > 1400)
        {
            if (isCam)
            {
                // cameraman: scenario paparazzi sul posto

                Function.Call(
                    Hash.TASK_START_SCENARIO_IN_PLACE,
                    p,
                    "WORLD_HUMAN_PAPARAZZI",
                    0,
                    true);
            }
            else
            {
                // reporter fermo sul posto, rivolto alla camera
                Function.Call(Hash.TASK_STAND_STILL, p, -1);
            }
            started = true;
        }
    }

    private void UpdateMoving()
    {
        KeepCrewSafe();
        Arrive(cam1, cam1Pos, cam1Head, true, ref cam1Ready, ref tArr1, ref cam1Started);
        Arrive(cam2, cam2Pos, cam2Head, true, ref cam2Ready, ref tArr2, ref cam2Started);
        Arrive(reporter, repPos, repHead, false, ref repReady, ref tArrR, ref repStarted);

        if (cam1Started && cam2Started && repStarted)
        {
            state = State.Filming;
            stateStart = Now;
            nextSpeech = Now + 500;    // parla SUBITO appena a terra
            nextGesture = Now + 800;   // gesture gia' a inizio speech
            nextFace = Now;
            nextHold = Now + 500;
        }
    }

    private void UpdateFilming()
    {
        KeepCrewSafe();
        // Sul posto: controllo periodico (400 ms) delle posizioni;
        // chi si allontana viene rimandato al suo punto.
        if (Now >= nextHold && (Now - stateStart) > 3000)
        {
            nextHold = Now + 400;
            HoldSpot(0, cam1, cam1Pos, cam1Head, true);
            HoldSpot(1, cam2, cam2Pos, cam2Head, true);
            HoldSpot(2, reporter, repPos, repHead, false);
        }

        // BOCCA: mic_chatter rinnovato ogni 2.5 s, appena il dizionario è caricato.
        if (Now >= nextFace && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, FaceDict))
        {
            Function.Call(Hash.PLAY_FACIAL_ANIM, reporter, "mic_chatter", FaceDict);
            nextFace = Now + 2500;
        }

        // Il reporter parla: una nuova battuta solo quando la precedente è finita.
        if (Now >= nextSpeech)
        {
            // A new line only starts when none is playing; the next check is 1.5..3 s later either
            // way.
            bool voiceActive = Function.Call<bool>(Hash.IS_AMBIENT_SPEECH_PLAYING, reporter);
            if (!voiceActive)
            {
                string line = SpeechLines[rnd.Next(SpeechLines.Length)];

                Function.Call(
                    Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE,
                    reporter,
                    line,
                    "SPEECH_PARAM_FORCE_NORMAL_CLEAR",
                    0);
            }
            nextSpeech = Now + 1500 + rnd.Next(1500);
        }
        // gesture sincronizzate, solo un gesto attivo alla volta
        if (Now >= nextGesture && Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, GestureDict))
        {
            string g = Gestures[rnd.Next(Gestures.Length)];
            Function.Call(Hash.TASK_PLAY_ANIM, reporter, GestureDict, g,
                4f, -4f, 2500, 48, 0f, false, false, false);
            nextGesture = Now + 2600 + rnd.Next(1800);
        }

        if ((Now - stateStart) > FilmDurationMs)
        {
            Ped[] onFoot = { cam1, cam2, reporter };
            foreach (Ped p in onFoot)
            {
                Function.Call(Hash.TASK_CLEAR_LOOK_AT, p);
            }
            Function.Call(Hash.REMOVE_ANIM_DICT, GestureDict);
            Function.Call(Hash.REMOVE_ANIM_DICT, FaceDict);

            // Tutti risalgono sui sedili da cui sono scesi.
            Function.Call(Hash.TASK_ENTER_VEHICLE, reporter, van, ArriveDeadlineMs, repSeat, 1.6f, 1, 0);
            Function.Call(Hash.TASK_ENTER_VEHICLE, cam1, van, ArriveDeadlineMs, cam1Seat, 1.6f, 1, 0);
            Function.Call(Hash.TASK_ENTER_VEHICLE, cam2, van, ArriveDeadlineMs, cam2Seat, 1.6f, 1, 0);
            state = State.Returning;
            stateStart = Now;
        }
    }

    private void HoldSpot(int idx, Ped p, Vector3 pos, float heading, bool isCam)
    {
        if (!Exists(p)) return;
        float d = p.Position.DistanceTo2D(pos);

        // Beyond 3 m the ped walks back, at most once every 5 s per ped.
        if (d > 3f)
        {
            // si è allontanato: rientra, max ogni 5 s
            if (Now - lastWalk[idx] > 5000)
            {
                lastWalk[idx] = Now;
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD,
                    p, pos.X, pos.Y, pos.Z, 2.0f, 15000, 0.4f, 0, heading);
            }
            return;
        }

        if (isCam)
        {
            // cameraman sul posto senza scenario: lo riprende
            bool scenario = Function.Call<bool>(Hash.IS_PED_USING_ANY_SCENARIO, p);
            // The scenario restarts only close to the spot and 2.5 s after the last walk order, so
            // it does not cut a walk short.
            if (!scenario && d < 1.5f && Now - lastWalk[idx] > 2500)
            {
                p.Heading = heading;
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p,
                    "WORLD_HUMAN_PAPARAZZI", 0, true);
            }
        }
        else
        {
            // reporter: se cammina o è a terra torna fermo,
            // e si rigira se guarda via dalla camera
            if (p.IsWalking || p.IsRunning || p.IsRagdoll)
            {
                Function.Call(Hash.TASK_STAND_STILL, p, -1);
            }
            // Same fold as in FindRoadSpawn. Heading 350 against target 10 gives 20°, which is
            // under 25, so the reporter is not turned.
            float dh = Math.Abs(((p.Heading - heading + 540f) % 360f) - 180f);
            if (dh > 25f) p.Heading = heading;
        }
    }

    // ---------------- PROTEZIONE ATTIVA ----------------

    private void KeepCrewSafe()
    {
        Ped player = Game.Player.Character;
        Vehicle playerV = null;
        if (Exists(player) && player.IsInVehicle()) playerV = player.CurrentVehicle;

        // The vehicle list is refreshed every 250 ms, but collision is disabled every tick against
        // the last list.
        if (Now >= nextVehScan)
        {
            nextVehScan = Now + 250;
            nearVehicles.Clear();
            Vector3 crewCenter = Exists(reporter) ? reporter.Position : wreckPos;
            Vehicle[] vs = World.GetNearbyVehicles(crewCenter, 40f);
            foreach (Vehicle v in vs)
            {
                if (!Exists(v)) continue;
                if (Exists(van) && v.Handle == van.Handle) continue;
                if (v.IsDead) continue;
                // mezzi fermi o lentissimi: ignorati
                if (v.Speed < 1.0f) continue;
                nearVehicles.Add(v);
            }
        }

        Ped[] crew = { cam1, cam2, reporter, driver };
        foreach (Ped p in crew)
        {
            if (!Exists(p)) continue;
            if (!p.IsInvincible) p.IsInvincible = true;
            if (p.Health < p.MaxHealth) p.Health = p.MaxHealth;
            // The driver keeps colliding with traffic so the van stays solid on the road.
            if (p != driver)
            {
                foreach (Vehicle v in nearVehicles)
                {
                    if (Exists(v)) Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, p, v, true);
                }
            }
            if (Exists(player)) Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, p, player, true);
            if (Exists(playerV)) Function.Call(Hash.SET_ENTITY_NO_COLLISION_ENTITY, p, playerV, true);
        }
    }

    private void UpdateReturning()
    {
        KeepCrewSafe();
        bool allIn = cam1.IsInVehicle(van) && cam2.IsInVehicle(van) && reporter.IsInVehicle(van);

        // tetto di durata: rientro mai superiore a 40 s
        bool forced = (Now - stateStart) > 40000;
        if (!allIn && forced)
        {
            Ped[] onFoot = { cam1, cam2, reporter };
            foreach (Ped p in onFoot)
            {
                if (!p.IsInVehicle(van)) p.SetIntoVehicle(van, VehicleSeat.Any);
            }
            allIn = true;
        }

        if (allIn)
        {
            // A 1.5 s pause after boarding, skipped when boarding was forced.
            if (Now - stateStart < 1500 && !forced) return; // breve pausa prima di partire

            Function.Call(Hash.SET_VEHICLE_HANDBRAKE, van, false);
            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, driver, van, 16f, 786603);
            state = State.Leaving;
            stateStart = Now;
        }
    }

    private void UpdateLeaving()
    {
        float dist = van.Position.DistanceTo(Game.Player.Character.Position);
        bool onScreen = Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, van);

        // Released once 200 m away and off screen, or after 90 s in any case.
        if ((dist > 200f && !onScreen) || (Now - stateStart) > 90000)
        {
            Cleanup(false);
        }
    }

    private void FullReset()
    {
        Cleanup(true);
        Function.Call(Hash.REMOVE_ANIM_DICT, GestureDict);
        Function.Call(Hash.REMOVE_ANIM_DICT, FaceDict);

        seenAlive.Clear();
        handled.Clear();
        wreckVeh = null;
        stuckSince = 0;
        // After Cleanup's cooldown, this lets scanning resume at once; the cleared sets mean cars
        // must be seen alive again.
        cooldownUntil = 0;
        state = State.Idle;
    }

    /// <summary>
    /// With force, everything is deleted. Otherwise only off-screen entities are deleted, and
    /// visible ones are released. Always ends in Idle with an 8 s cooldown.
    /// </summary>
    private void Cleanup(bool force)
    {
        if (vanBlip != null && vanBlip.Exists()) vanBlip.Delete();
        vanBlip = null;
        awaitingCollision = false;

        Ped[] all = { driver, cam1, cam2, reporter };
        foreach (Ped p in all)
        {
            if (!Exists(p)) continue;
            p.IsPositionFrozen = false;
            if (force)
            {
                p.Delete();
            }
            else
            {
                bool onScreen = Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, p);
                if (!onScreen)
                {
                    p.Delete();
                }
                else
                {
                    p.IsInvincible = false;
                    p.CanRagdoll = true;
                    p.MarkAsNoLongerNeeded(); // visibile: niente sparizione davanti al player
                }
            }
        }

        if (Exists(van))
        {
            // Unlocked before release so a van left in the world opens for the player.
            Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, van, Game.Player.Handle, false);
            bool onScreen = Function.Call<bool>(Hash.IS_ENTITY_ON_SCREEN, van);
            if (force || !onScreen) van.Delete();
            else van.MarkAsNoLongerNeeded();
        }

        van = null;
        wreckVeh = null;
        driver = cam1 = cam2 = reporter = null;

        state = State.Idle;
        cooldownUntil = Now + CooldownMs;
    }
}
