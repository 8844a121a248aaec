/*
 * Declares the C entry points of the native physics plugin for P/Invoke, plus a start-up check
 * that the loaded plugin matches them. Every binding uses the Cdecl convention. Marshalled structs
 * are passed by ref or out, and arrays carry [Out] so the plugin's writes are copied back. The
 * library is loaded, and each entry point resolved, only when that function is first called, so a
 * missing or stale plugin surfaces as an exception at that call. TryVerify makes the first such
 * call inside a try, so a caller can report the problem instead of crashing.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace ElteRel.Physics
{
    /// <summary>
    /// P/Invoke bindings for the PoolPhysics native plugin.
    /// MUST stay in lockstep with native/include/pool_physics/pool_physics.h — the plugin
    /// exposes pp_api_version, which TryVerify() checks.
    /// </summary>
    public static class PoolPhysicsNative
    {
        /// <summary>
        /// A bare name with no extension; the runtime works out the platform-specific file name
        /// when loading.
        /// </summary>
        public const string Library = "PoolPhysics";
        /// <summary>
        /// Must equal what pp_api_version returns; raise it together with any change to the struct
        /// layouts or signatures below.
        /// </summary>
        public const int ExpectedApiVersion = 2;

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_api_version();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_default_params(out PoolPhysicsParams p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_default_table(out PoolTableConfig t);

        /// <summary>
        /// NativePoolPhysicsWorld treats an IntPtr.Zero result as failure and throws.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr pp_world_create(ref PoolTableConfig table, ref PoolPhysicsParams p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_destroy(IntPtr world);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_set_params(IntPtr world, ref PoolPhysicsParams p);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_get_params(IntPtr world, out PoolPhysicsParams p);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_set_table(IntPtr world, ref PoolTableConfig t);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_pocket_count(IntPtr world);
        /// <summary>
        /// A nonzero result means the pocket was written; RefreshPockets skips any index that
        /// returns 0.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_get_pocket(IntPtr world, int index, out PocketInfo pocket);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_clear_pockets(IntPtr world);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_add_pocket(IntPtr world, ref PocketInfo pocket);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_add_ball(IntPtr world, float x, float y, float radius, float mass);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_clear_balls(IntPtr world);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_ball_count(IntPtr world);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_get_ball(IntPtr world, int id, out BallState state);
        /// <summary>
        /// [Out] makes the marshaler copy the native-filled elements back into the managed array,
        /// and maxCount tells the plugin how many elements it may write.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_get_balls(IntPtr world,
            [Out] BallState[] states, int maxCount);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_set_ball(IntPtr world, int id,
            float x, float y, float vx, float vy, int active);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_set_ball_spin(IntPtr world, int id, float wx, float wy, float wz);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_set_ball_mass(IntPtr world, int id, float mass);
        /// <summary>
        /// Resolved only on first call, so a plugin without this export still loads; SetBallGhost
        /// catches the EntryPointNotFoundException that results.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_set_ball_ghost(IntPtr world, int id, int ghost);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_shoot(IntPtr world, int id, float vx, float vy);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_shoot_spin(IntPtr world, int id, float vx, float vy, float side, float vertical);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_world_step(IntPtr world, float dt);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_all_at_rest(IntPtr world);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_event_count(IntPtr world);
        /// <summary>
        /// Returns how many events were written, up to maxCount; DrainEvents calls it repeatedly
        /// until it returns 0.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_poll_events(IntPtr world,
            [Out] PhysicsEvent[] events, int maxCount);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_is_position_free(IntPtr world, float x, float y, float radius, int ignoreId);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_is_path_clear(IntPtr world, float fromX, float fromY, float toX, float toY,
            float radius, int ignoreA, int ignoreB);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_world_cast_ball(IntPtr world, int id, float dirX, float dirY,
            float maxDistance, out CastHit hit);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern float pp_drag_power_fraction(float dragLength, float maxDragLength, float exponent);
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pp_drift_displacement(float vx, float vy, float decel, out float outX, out float outY);
        /// <summary>
        /// With outXY null and maxPoints 0, the result is the point count; RackTriangle calls it
        /// twice, once to size the buffer and once to fill it with two floats per point.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int pp_rack_triangle(float apexX, float apexY, float dirX, float dirY,
            float radius, float gap, int rows, [Out] float[] outXY, int maxPoints);

        /// <summary>Check the plugin is present and matches the C# bindings.</summary>
        public static bool TryVerify(out string error)
        {
            try
            {
                // This first native call also loads the library, which is why each of the three
                // catches below can fire here.
                int api = pp_api_version();
                // A version mismatch means struct layouts may differ, so the check fails rather
                // than risk corrupt marshalling.
                if (api != ExpectedApiVersion)
                {
                    error = $"PoolPhysics plugin API version {api} does not match the C# bindings ({ExpectedApiVersion}). " +
                            "Rebuild the plugin: py mk.py native";
                    return false;
                }
                // error is null only on this success path.
                error = null;
                return true;
            }
            catch (DllNotFoundException)
            {
                // Raised when the library file cannot be found or loaded.
                error = "PoolPhysics native plugin not found (Assets/Plugins/x86_64/PoolPhysics.dll). " +
                        "Build it: py mk.py native";
            }
            catch (EntryPointNotFoundException e)
            {
                // Raised when the library loads but lacks pp_api_version; the exception message
                // names the missing symbol.
                error = "PoolPhysics native plugin is out of date (" + e.Message + "). Rebuild it: py mk.py native";
            }
            catch (BadImageFormatException)
            {
                // Raised when the library was built for a different CPU architecture than the
                // running process.
                error = "PoolPhysics native plugin has the wrong architecture (expected 64-bit).";
            }
            // Reached only after one of the catches; every path has assigned error by this point.
            return false;
        }

        /// <summary>
        /// Like every binding, these throw the same exceptions TryVerify catches if the plugin
        /// cannot be loaded.
        /// </summary>
        public static PoolPhysicsParams DefaultParams() { pp_default_params(out var p); return p; }
        public static PoolTableConfig DefaultTable() { pp_default_table(out var t); return t; }
    }
}
