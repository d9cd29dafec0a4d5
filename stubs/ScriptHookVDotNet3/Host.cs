// STAND-IN di GTA V con ScriptHookVDotNet v3: la parte dell'host (il gioco) che l'esempio e i test pilotano,
// su un piccolo mondo in memoria. Non è il gioco.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public static class Host
    {
        public const int FrameMs = 50;

        public static readonly List<Entity> Entities = new List<Entity>();
        public static readonly List<Blip> Blips = new List<Blip>();
        /// <summary>Ogni chiamata nativa, in ordine.</summary>
        public static readonly List<(Hash Native, object[] Args)> Log = new List<(Hash, object[])>();

        internal static readonly HashSet<int> LoadedModels = new HashSet<int>();
        internal static readonly Dictionary<int, ModelKind> Models = new Dictionary<int, ModelKind>();
        private static readonly List<(Vector3 Position, float Heading)> nodes = new List<(Vector3, float)>();
        private static readonly HashSet<string> animDicts = new HashSet<string>();
        private static readonly List<Script> scripts = new List<Script>();

        static Host()
        {
            // i modelli che la mod e l'esempio nominano
            foreach (string n in new[] { "rumpo", "blista" }) Models[Model.Joaat(n)] = ModelKind.Car;
            Models[Model.Joaat("bati")] = ModelKind.Bike;
            foreach (string n in new[] { "player_zero", "a_m_m_business_01", "a_f_y_business_01", "a_f_y_business_02",
                "a_f_y_business_04", "u_m_y_paparazzi", "a_m_y_business_02" }) Models[Model.Joaat(n)] = ModelKind.Ped;
        }

        public static int GameTime { get; private set; }
        public static float GroundZ { get; private set; }
        /// <summary>Il giocatore vede ciò che sta entro questa distanza.</summary>
        public static float ViewDistance { get; private set; }
        public static Ped PlayerPed { get; set; }

        /// <summary>Mondo nuovo e piatto, senza strade né entità.</summary>
        public static void Reset(float groundZ, float viewDistance)
        {
            Entities.Clear();
            Blips.Clear();
            Log.Clear();
            LoadedModels.Clear();
            nodes.Clear();
            animDicts.Clear();
            scripts.Clear();
            GameTime = 0;
            GroundZ = groundZ;
            ViewDistance = viewDistance;
            PlayerPed = null;
        }

        /// <summary>Strada dritta da from a to, un nodo ogni spacing metri.</summary>
        public static void LayRoad(Vector3 from, Vector3 to, float spacing)
        {
            Vector3 d = to - from;
            int n = (int)(d.Length() / spacing);
            for (int i = 0; i <= n; i++) nodes.Add((from + d * ((float)i / n), HeadingOf(d)));
        }

        /// <summary>Un pedone o un veicolo del modello nominato.</summary>
        public static Entity Spawn(string model, Vector3 position, float heading)
        {
            Model m = new Model(model);
            return m.Kind == ModelKind.Ped ? (Entity)new Ped(m, position, heading) : new Vehicle(m, position, heading);
        }

        /// <summary>Costruisce gli Script dell'assembly, come fa ScriptHookVDotNet con la cartella scripts.</summary>
        public static void LoadScripts(Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
            {
                scripts.Add((Script)Activator.CreateInstance(t));
            }
        }

        /// <summary>Frame da FrameMs per ms millisecondi: tempo, task, Tick.</summary>
        public static void Run(int ms)
        {
            for (int t = 0; t < ms; t += FrameMs)
            {
                GameTime += FrameMs;
                foreach (Entity e in Entities.ToArray()) e.Update(FrameMs / 1000f);
                foreach (Script s in scripts.ToArray()) s.RunFrame();
            }
        }

        /// <summary>Script scaricati o ricaricati: Aborted a ciascuno.</summary>
        public static void AbortScripts()
        {
            foreach (Script s in scripts) s.Abort();
            scripts.Clear();
        }

        internal static float HeadingOf(Vector3 d) => (float)(System.Math.Atan2(-d.X, d.Y) * 180.0 / System.Math.PI);

        internal static (Vector3 Position, float Heading)? NearestNode(Vector3 p) =>
            nodes.Count == 0 ? null : nodes.OrderBy(n => n.Position.DistanceTo(p)).First();

        /// <summary>
        /// Visibility here is only the distance from the player ped, less the radius, against
        /// ViewDistance, with no camera direction or occlusion as in the game's checks; without a
        /// player ped nothing is seen.
        /// </summary>
        private static bool Sees(Vector3 p, float radius) =>
            PlayerPed != null && PlayerPed.Position.DistanceTo(p) - radius <= ViewDistance;

        private static float F(object o) => Convert.ToSingle(o);

        private static Vector3 V(object[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        internal static object Native(Hash hash, object[] a)
        {
            Log.Add((hash, a));
            Entity e = a.Length > 0 ? a[0] as Entity : null;
            Ped p = e as Ped;
            Vehicle v = a.Length > 1 ? a[1] as Vehicle : null;
            switch (hash)
            {
                case Hash.IS_SPHERE_VISIBLE: return Sees(V(a, 0), F(a[3]));
                case Hash.IS_ENTITY_ON_SCREEN: return Sees(e.Position, 0f);
                case Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                    var node = NearestNode(V(a, 0));
                    if (node == null) return false;
                    ((OutputArgument)a[3]).result = node.Value.Position;
                    ((OutputArgument)a[4]).result = node.Value.Heading;
                    return true;
                // Every coordinate gets the same flat GroundZ, where the game samples the actual
                // terrain under the point.
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                    ((OutputArgument)a[3]).result = GroundZ;
                    return true;
                // Always true here since nothing streams in, while in the game collision around an
                // entity can still be loading.
                case Hash.HAS_COLLISION_LOADED_AROUND_ENTITY: return true;
                case Hash.REQUEST_ANIM_DICT: animDicts.Add((string)a[0]); break;
                case Hash.HAS_ANIM_DICT_LOADED: return animDicts.Contains((string)a[0]);
                case Hash.REMOVE_ANIM_DICT: animDicts.Remove((string)a[0]); break;
                case Hash.TASK_VEHICLE_DRIVE_TO_COORD:
                    v.driveTo = V(a, 2);
                    v.cruise = F(a[5]);
                    v.stopRange = F(a[9]);
                    break;
                case Hash.SET_DRIVE_TASK_CRUISE_SPEED: p.CurrentVehicle.cruise = F(a[1]); break;
                case Hash.TASK_VEHICLE_TEMP_ACTION:
                    v.driveTo = null;
                    v.wander = false;
                    v.Speed = 0f;
                    break;
                case Hash.SET_VEHICLE_HANDBRAKE: ((Vehicle)e).handbrake = (bool)a[1]; break;
                case Hash.TASK_VEHICLE_DRIVE_WANDER:
                    v.wander = true;
                    v.cruise = F(a[2]);
                    break;
                case Hash.SET_VEHICLE_ON_GROUND_PROPERLY: e.position.Z = GroundZ; break;
                case Hash.SET_ENTITY_COORDS: e.Position = V(a, 1); break;
                case Hash.TASK_LEAVE_VEHICLE: p.LeaveVehicle(); break;
                case Hash.TASK_FOLLOW_NAV_MESH_TO_COORD: p.Walk(V(a, 1), F(a[4]), F(a[8]), null, VehicleSeat.None); break;
                case Hash.TASK_ENTER_VEHICLE: p.Walk(v.Position, F(a[4]), p.Heading, v, (VehicleSeat)(int)a[3]); break;
                case Hash.TASK_ACHIEVE_HEADING:
                    p.ClearTasks();
                    p.Heading = F(a[1]);
                    break;
                case Hash.TASK_STAND_STILL: p.ClearTasks(); break;
                case Hash.TASK_START_SCENARIO_IN_PLACE:
                    p.ClearTasks();
                    p.scenario = true;
                    break;
                case Hash.IS_PED_USING_ANY_SCENARIO: return p.scenario;
                // Every speech line counts as playing for a fixed 2500 ms, whereas in the game the
                // length depends on the line actually played.
                case Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE: p.speechUntil = GameTime + 2500; break;
                case Hash.IS_AMBIENT_SPEECH_PLAYING: return GameTime < p.speechUntil;
            }
            return null; // le altre native qui non hanno effetto: solo registrate
        }
    }
}
