// STAND-IN di ScriptHookVDotNet v3 / GTA V: non è la libreria vera, solo ciò che la mod chiama.
namespace GTA.Native
{
    /// <summary>Le native che la mod usa; il mondo di ripiego risponde in Host.Native.</summary>
    public enum Hash
    {
        /// <summary>
        /// Members take sequential values from 0 here, whereas the library's Hash values are the
        /// game's native identifiers.
        /// </summary>
        GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
        GET_GROUND_Z_FOR_3D_COORD,
        HAS_ANIM_DICT_LOADED,
        HAS_COLLISION_LOADED_AROUND_ENTITY,
        IS_AMBIENT_SPEECH_PLAYING,
        IS_ENTITY_ON_SCREEN,
        IS_PED_USING_ANY_SCENARIO,
        IS_SPHERE_VISIBLE,
        PLAY_FACIAL_ANIM,
        PLAY_PED_AMBIENT_SPEECH_NATIVE,
        REMOVE_ANIM_DICT,
        REQUEST_ANIM_DICT,
        REQUEST_COLLISION_AT_COORD,
        SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
        SET_DRIVER_ABILITY,
        SET_DRIVER_AGGRESSIVENESS,
        SET_DRIVE_TASK_CRUISE_SPEED,
        SET_ENTITY_COORDS,
        SET_ENTITY_NO_COLLISION_ENTITY,
        SET_ENTITY_PROOFS,
        SET_PED_CAN_BE_DRAGGED_OUT,
        SET_PED_FLEE_ATTRIBUTES,
        SET_PED_RAGDOLL_ON_COLLISION,
        SET_PED_STAY_IN_VEHICLE_WHEN_JACKED,
        SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER,
        SET_VEHICLE_HANDBRAKE,
        SET_VEHICLE_LIVERY,
        SET_VEHICLE_ON_GROUND_PROPERLY,
        TASK_ACHIEVE_HEADING,
        TASK_CLEAR_LOOK_AT,
        TASK_ENTER_VEHICLE,
        TASK_FOLLOW_NAV_MESH_TO_COORD,
        TASK_LEAVE_VEHICLE,
        TASK_PLAY_ANIM,
        TASK_STAND_STILL,
        TASK_START_SCENARIO_IN_PLACE,
        TASK_VEHICLE_DRIVE_TO_COORD,
        TASK_VEHICLE_DRIVE_WANDER,
        TASK_VEHICLE_TEMP_ACTION
    }

    public sealed class OutputArgument
    {
        internal object result;

        public T GetResult<T>() => (T)result;
    }

    public static class Function
    {
        public static void Call(Hash hash, params object[] args) => Host.Native(hash, args);

        public static T Call<T>(Hash hash, params object[] args) => Host.Native(hash, args) is T r ? r : default(T);
    }
}
