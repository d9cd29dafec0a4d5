// STAND-IN di ScriptHookVDotNet v3 / GTA V: non è la libreria vera, solo ciò che la mod chiama.
using System;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public enum VehicleSeat
    {
        None = -3, Any = -2, Driver = -1, Passenger = 0, LeftRear = 1, RightRear = 2, ExtraSeat1 = 3
    }

    public enum VehicleHash : uint
    {
        Rumpo = 0x4543B74D
    }

    public enum PedHash : uint
    {
        Business01AMM = 0x7E6A64B7,
        Business01AFY = 0x2799EFD8
    }

    public enum BlipSprite
    {
    }

    public enum BlipColor
    {
        Red = 1
    }

    /// <summary>Script caricato dall'host: Tick ogni Interval ms (0 = ogni frame).</summary>
    public abstract class Script
    {
        private int nextTick;

        public event EventHandler Tick;
        public event EventHandler Aborted;

        public int Interval { get; set; }

        /// <summary>Il mondo di ripiego carica tutto all'istante: non c'è nulla da attendere.</summary>
        public static void Wait(int ms)
        {
        }

        internal void RunFrame()
        {
            if (Host.GameTime < nextTick) return;
            nextTick = Host.GameTime + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void Abort() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    public static class Game
    {
        public static int GameTime => Host.GameTime;

        public static Player Player { get; } = new Player();
    }

    public sealed class Player
    {
        internal Player()
        {
        }

        public Ped Character => Host.PlayerPed;

        public int Handle => 0; // giocatore singolo: indice 0
    }

    public static class World
    {
        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius) =>
            Host.Entities.OfType<Vehicle>().Where(v => v.Position.DistanceTo(position) <= radius).ToArray();

        /// <summary>Nodo stradale più vicino; Zero se non ci sono strade.</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position) =>
            Host.NearestNode(position)?.Position ?? Vector3.Zero;

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading) =>
            model.IsLoaded && model.Kind != ModelKind.Ped ? new Vehicle(model, position, heading) : null;
    }

    internal enum ModelKind
    {
        Ped, Car, Bike
    }

    public struct Model
    {
        public Model(string name) => Hash = Joaat(name);
        public Model(VehicleHash hash) => Hash = (int)hash;
        public Model(PedHash hash) => Hash = (int)hash;

        public int Hash { get; }
        public bool IsValid => Host.Models.ContainsKey(Hash);
        public bool IsLoaded => Host.LoadedModels.Contains(Hash);
        public bool IsCar => IsValid && Kind == ModelKind.Car;
        internal ModelKind Kind => Host.Models[Hash];

        public void Request()
        {
            // IsLoaded turns true within this call, while in the game a requested model becomes
            // loaded only after streaming over later frames.
            if (IsValid) Host.LoadedModels.Add(Hash);
        }

        public void MarkAsNoLongerNeeded() => Host.LoadedModels.Remove(Hash);

        /// <summary>Hash Jenkins one-at-a-time del nome in minuscolo, come nel gioco.</summary>
        internal static int Joaat(string name)
        {
            uint h = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                h += c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return (int)h;
        }
    }

    public sealed class Blip
    {
        internal Blip(Entity entity) => Entity = entity;

        public Entity Entity { get; }
        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public string Name { get; set; }
        public bool IsShortRange { get; set; }

        public bool Exists() => Host.Blips.Contains(this);

        public void Delete() => Host.Blips.Remove(this);
    }
}
