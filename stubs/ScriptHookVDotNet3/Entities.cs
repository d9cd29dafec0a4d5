// STAND-IN di ScriptHookVDotNet v3 / GTA V: non è la libreria vera, solo ciò che la mod chiama.
using GTA.Math;

namespace GTA
{
    public abstract class Entity
    {
        private static int lastHandle;
        internal Vector3 position;

        internal Entity(Model model, Vector3 position, float heading)
        {
            Handle = ++lastHandle;
            Model = model;
            this.position = position;
            Heading = heading;
            Health = MaxHealth = 1000;
            Host.Entities.Add(this);
        }

        public int Handle { get; }
        public Model Model { get; }
        public virtual Vector3 Position { get => position; set => position = value; }
        public float Heading { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead => Health <= 0;
        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsPositionFrozen { get; set; }
        public bool IsExplosionProof { get; set; }
        public bool IsFireProof { get; set; }

        /// <summary>Heading in gradi, 0 = nord (+Y), antiorario.</summary>
        public Vector3 ForwardVector
        {
            get
            {
                double r = Heading * System.Math.PI / 180.0;
                // Built from Heading alone with Z fixed at 0, so pitch never shows in it, whereas
                // the game's forward vector follows the entity's full rotation.
                return new Vector3(-(float)System.Math.Sin(r), (float)System.Math.Cos(r), 0f);
            }
        }

        public bool Exists() => Host.Entities.Contains(this);

        public virtual void Delete()
        {
            Host.Entities.Remove(this);
            Host.Blips.RemoveAll(b => b.Entity == this);
        }

        /// <summary>
        /// In this stub this only clears IsPersistent and nothing ever removes the entity
        /// afterwards, while in the game the engine may later clean up an entity marked this way.
        /// </summary>
        public void MarkAsNoLongerNeeded() => IsPersistent = false;

        public Blip AddBlip()
        {
            Blip b = new Blip(this);
            Host.Blips.Add(b);
            return b;
        }

        /// <summary>Un frame di dt secondi sui task in corso.</summary>
        internal abstract void Update(float dt);

        /// <summary>Avanza verso target di al più step metri; true se arrivato.</summary>
        internal bool StepTo(Vector3 target, float step)
        {
            Vector3 d = new Vector3(target.X - position.X, target.Y - position.Y, 0f);
            float len = d.Length();
            if (len <= step) return true;
            Heading = Host.HeadingOf(d);
            position += d * (step / len);
            return false;
        }
    }

    public sealed class Vehicle : Entity
    {
        internal readonly Ped[] seats;
        internal Vector3? driveTo;
        internal float cruise, stopRange;
        internal bool wander, handbrake;

        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            // Bikes get 2 seats and every other vehicle 4 whatever the model, whereas game
            // vehicles have seat counts that depend on the model.
            seats = new Ped[model.Kind == ModelKind.Bike ? 2 : 4];
        }

        public float Speed { get; set; }

        /// <summary>Null se il sedile è occupato; Any prende il primo libero.</summary>
        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            if (FreeSeat(seat) < 0) return null;
            Ped p = new Ped(model, Position, Heading);
            p.Sit(this, seat);
            return p;
        }

        public Ped GetPedOnSeat(VehicleSeat seat)
        {
            int i = (int)seat + 1;
            return i >= 0 && i < seats.Length ? seats[i] : null;
        }

        internal int FreeSeat(VehicleSeat seat)
        {
            for (int i = 0; i < seats.Length; i++)
            {
                if (seats[i] == null && (seat == VehicleSeat.Any || i == (int)seat + 1)) return i;
            }
            return -1;
        }

        internal override void Update(float dt)
        {
            if (IsPositionFrozen || handbrake)
            {
                Speed = 0f;
            }
            else if (driveTo != null)
            {
                // dritto verso il punto; fermo dentro il raggio di stop
                Speed = cruise;
                if (position.DistanceTo2D(driveTo.Value) <= stopRange || StepTo(driveTo.Value, cruise * dt))
                {
                    driveTo = null;
                    Speed = 0f;
                }
            }
            else if (wander)
            {
                Speed = cruise;
                position += ForwardVector * (cruise * dt);
            }
        }
    }

    public sealed class Ped : Entity
    {
        private Vehicle vehicle;
        private int seatIndex;
        private Vector3? walkTo;
        private float walkRatio, walkHeading;
        private Vehicle enterVehicle;
        private VehicleSeat enterSeat;
        internal bool scenario;
        internal int speechUntil;

        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
        }

        public bool CanRagdoll { get; set; }
        public bool KeepTaskWhenMarkedAsNoLongerNeeded { get; set; }
        public bool IsRagdoll => false; // nessuna fisica: nessuno cade
        public bool IsWalking => Moving && walkRatio < 2f;
        public bool IsRunning => Moving && walkRatio >= 2f;
        public Vehicle CurrentVehicle => vehicle;
        private bool Moving => walkTo != null && !IsPositionFrozen;

        /// <summary>A bordo segue il veicolo; spostato a mano scende.</summary>
        public override Vector3 Position
        {
            get => vehicle != null ? vehicle.Position : position;
            set
            {
                LeaveSeat();
                position = value;
            }
        }

        public bool IsInVehicle() => vehicle != null;

        public bool IsInVehicle(Vehicle v) => vehicle != null && vehicle == v;

        public void SetIntoVehicle(Vehicle v, VehicleSeat seat) => Sit(v, seat);

        public override void Delete()
        {
            LeaveSeat();
            base.Delete();
        }

        internal void Sit(Vehicle v, VehicleSeat seat)
        {
            int i = v.FreeSeat(seat);
            if (i < 0) return;
            LeaveSeat();
            ClearTasks();
            vehicle = v;
            seatIndex = i;
            v.seats[i] = this;
        }

        /// <summary>Scende e si mette a lato del veicolo (sinistra per i sedili pari, destra per i dispari).</summary>
        internal void LeaveVehicle()
        {
            if (vehicle == null || IsPositionFrozen) return;
            Vector3 f = vehicle.ForwardVector;
            Vector3 right = new Vector3(f.Y, -f.X, 0f);
            position = vehicle.Position + right * (seatIndex % 2 == 0 ? -1.5f : 1.5f);
            LeaveSeat();
        }

        internal void LeaveSeat()
        {
            if (vehicle != null) vehicle.seats[seatIndex] = null;
            vehicle = null;
        }

        internal void ClearTasks()
        {
            walkTo = null;
            enterVehicle = null;
            scenario = false;
        }

        /// <summary>A piedi verso target (moveBlendRatio: 1 cammina, 2 corre, 3 scatta); poi eventualmente sale.</summary>
        internal void Walk(Vector3 target, float ratio, float heading, Vehicle enter, VehicleSeat seat)
        {
            ClearTasks();
            walkTo = target;
            walkRatio = ratio;
            walkHeading = heading;
            enterVehicle = enter;
            enterSeat = seat;
        }

        internal override void Update(float dt)
        {
            if (!Moving || vehicle != null || !StepTo(walkTo.Value, walkRatio * 1.5f * dt)) return;
            position = walkTo.Value;
            Heading = walkHeading;
            walkTo = null;
            if (enterVehicle != null) Sit(enterVehicle, enterSeat);
        }
    }
}
