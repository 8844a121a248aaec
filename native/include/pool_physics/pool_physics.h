/*
 * PoolPhysics: the game's native physics plugin (API version 2).
 *
 * The public interface bound by src/Physics/PoolPhysicsNative.cs. Every struct below is
 * mirrored field for field by a C# struct, so the field order is the ABI: change nothing here
 * without changing the bindings and bumping pp_api_version in both places.
 *
 * Units: metres, seconds, kilograms, m/s and rad/s. Table frame: x along the length in
 * [0, length], y across in [0, width], z up out of the cloth; the origin is the corner of the
 * cushion noses at pocket 0. A rolling ball spins with w = z x v / radius.
 */
#ifndef POOL_PHYSICS_H
#define POOL_PHYSICS_H

#include <stdint.h>

#if defined(_WIN32)
#  define PP_CALL __cdecl
#  if defined(PP_BUILD)
#    define PP_API __declspec(dllexport)
#  else
#    define PP_API __declspec(dllimport)
#  endif
#else
#  define PP_CALL
#  define PP_API __attribute__((visibility("default")))
#endif

#ifdef __cplusplus
extern "C" {
#endif

#define PP_API_VERSION 2

/* Event types (pp_event.type). */
#define PP_EVENT_BALL_COLLISION 1   /* other = the other ball's id */
#define PP_EVENT_CUSHION_HIT    2   /* other = cushion id (PP_CUSHION_*) */
#define PP_EVENT_BALL_POCKETED  3   /* other = pocket index; the ball is inactive from this step */
#define PP_EVENT_POCKET_RATTLE  4   /* other = pocket index; the ball bounced out and stays active */

/* Cast results (pp_hit.type). */
#define PP_HIT_NONE    0
#define PP_HIT_BALL    1            /* other = ball id */
#define PP_HIT_CUSHION 2            /* other = cushion id */

/* Cushion ids: one per rail, counter-clockwise from the rail along y = 0. */
#define PP_CUSHION_BOTTOM 0         /* y = 0 */
#define PP_CUSHION_RIGHT  1         /* x = length */
#define PP_CUSHION_TOP    2         /* y = width */
#define PP_CUSHION_LEFT   3         /* x = 0 */

/* Solver parameters (C# PoolPhysicsParams, 56 bytes). Read at every step. */
typedef struct pp_params {
    float ballRestitution;          /* 0..1, along the line of centres */
    float cushionRestitution;       /* 0..1, of the speed into the cushion */
    float rollingFriction;          /* rolling deceleration = rollingFriction * gravity */
    float gravity;                  /* m/s^2 */
    float restSpeed;                /* m/s: a slower ball that is (nearly) rolling snaps to rest */
    float staticFrictionThreshold;  /* m/s: a resting ball only starts moving above this (0 = off) */
    float maxSpeed;                 /* m/s cap for shots and collisions (<= 0 = no cap) */
    float maxSubstepDistance;       /* m: the most any ball travels in one substep */
    int32_t maxSubsteps;            /* substeps per step at most */
    float overlapSlop;              /* m: overlap left alone by the overlap correction */
    float pocketRattleSpeed;        /* m/s: faster balls rattle out of a pocket (0 = off) */
    float slidingFriction;          /* ball-cloth sliding friction; <= 1e-6 turns the spin model off */
    float spinFriction;             /* sidespin decay, as a friction coefficient */
    float cushionFriction;          /* 0..1: ball-cushion friction, how much english bends a rebound */
} pp_params;

/* Table (C# PoolTableConfig, 32 bytes). The six pockets are built from it. */
typedef struct pp_table {
    float length;                   /* m, cushion nose to cushion nose (x) */
    float width;                    /* m (y) */
    float cornerPocketMouthRadius;  /* no cushion within this of a corner pocket's centre */
    float cornerPocketCaptureRadius;/* a ball whose centre comes this close drops */
    float cornerPocketOffset;       /* centre set back from the table corner, along the diagonal */
    float sidePocketMouthRadius;
    float sidePocketCaptureRadius;
    float sidePocketOffset;         /* centre set back from the side rail's midpoint */
} pp_table;

/* A pocket (C# PocketInfo, 16 bytes). */
typedef struct pp_pocket {
    float x, y;
    float mouthRadius;
    float captureRadius;
} pp_pocket;

/* A ball (C# BallState, 44 bytes). This is the whole of a ball's dynamic state. */
typedef struct pp_ball_state {
    int32_t id;                     /* equals the ball's index */
    int32_t active;                 /* 0 = pocketed or removed */
    float x, y;
    float vx, vy;
    float radius;
    float mass;
    float wx, wy, wz;               /* angular velocity, rad/s; wz > 0 is counter-clockwise from above */
} pp_ball_state;

/* An event raised during a step (C# PhysicsEvent, 24 bytes). */
typedef struct pp_event {
    int32_t type;                   /* PP_EVENT_* */
    int32_t ballA;                  /* ball id */
    int32_t other;                  /* ball id, cushion id or pocket index */
    float speed;                    /* m/s: approach speed for impacts, ball speed for pockets */
    float x, y;                     /* contact point (collision), else the ball's centre */
} pp_event;

/* The result of pp_world_cast_ball (C# CastHit, 20 bytes). */
typedef struct pp_hit {
    int32_t type;                   /* PP_HIT_* */
    int32_t other;                  /* ball id or cushion id; -1 for none */
    float distance;                 /* m travelled by the cast centre to first contact */
    float x, y;                     /* the cast ball's centre at contact (the ghost-ball position) */
} pp_hit;

/* A world: a table, its pockets and cushions, balls and pending events. Worlds share nothing. */
typedef struct pp_world pp_world;

/* PP_API_VERSION; the bindings refuse any other. */
PP_API int   PP_CALL pp_api_version(void);
/* Regulation defaults: the only source of them for the game. */
PP_API void  PP_CALL pp_default_params(pp_params *out);
PP_API void  PP_CALL pp_default_table(pp_table *out);

/* NULL when the table is unusable (or memory runs out); NULL arguments take the defaults. */
PP_API pp_world *PP_CALL pp_world_create(const pp_table *table, const pp_params *params);
PP_API void  PP_CALL pp_world_destroy(pp_world *world);

/* Parameters are read at every step, so changes apply from the next one. get returns exactly
   what set was given. */
PP_API void  PP_CALL pp_world_set_params(pp_world *world, const pp_params *params);
PP_API void  PP_CALL pp_world_get_params(pp_world *world, pp_params *out);

/* A new table rebuilds the six pockets, in the order 0 bottom-left (near (0, 0)), 1 bottom
   side, 2 bottom-right, 3 top-left, 4 top side, 5 top-right, and the cushions, which stop
   wherever a pocket's mouth radius reaches the cushion line. Balls are left where they are.
   The pocket index is the one events name. get_pocket returns nonzero on success. */
PP_API void  PP_CALL pp_world_set_table(pp_world *world, const pp_table *table);
PP_API int   PP_CALL pp_world_pocket_count(pp_world *world);
PP_API int   PP_CALL pp_world_get_pocket(pp_world *world, int index, pp_pocket *out);
/* Replace the pockets by hand; the cushions follow. add_pocket returns the new index, or -1. */
PP_API void  PP_CALL pp_world_clear_pockets(pp_world *world);
PP_API int   PP_CALL pp_world_add_pocket(pp_world *world, const pp_pocket *pocket);

/* Balls get ids 0, 1, 2... in the order added (-1 for a bad radius or mass); clear_balls
   starts again from 0 and drops pending events. A new ball is active, at rest and not a ghost.
   The count includes inactive balls. get_ball writes an inactive, zeroed state for a bad id;
   get_balls writes min(count, maxCount) states in id order and returns how many. */
PP_API int   PP_CALL pp_world_add_ball(pp_world *world, float x, float y, float radius, float mass);
PP_API void  PP_CALL pp_world_clear_balls(pp_world *world);
PP_API int   PP_CALL pp_world_ball_count(pp_world *world);
PP_API int   PP_CALL pp_world_get_ball(pp_world *world, int id, pp_ball_state *out);
PP_API int   PP_CALL pp_world_get_balls(pp_world *world, pp_ball_state *out, int maxCount);
/* Edits between steps, returning nonzero on success. set_ball puts a ball exactly there with
   exactly that velocity (active 0 takes it off the table, 1 puts it back), raises no event and
   leaves its spin alone. A ghost passes through other balls (cushions and pockets still act). */
PP_API int   PP_CALL pp_world_set_ball(pp_world *world, int id, float x, float y, float vx, float vy, int active);
PP_API int   PP_CALL pp_world_set_ball_spin(pp_world *world, int id, float wx, float wy, float wz);
PP_API int   PP_CALL pp_world_set_ball_mass(pp_world *world, int id, float mass);
PP_API int   PP_CALL pp_world_set_ball_ghost(pp_world *world, int id, int ghost);
/* Strike an active ball: its velocity becomes (vx, vy), capped at maxSpeed. side +1 is right
   english, -1 left; vertical 0 is natural roll, -4/9 stun, +1 follow, -1 draw (spin about the
   horizontal axis (speed / radius) * (1 + 2.25 * vertical), english (speed / radius) * 2.25 *
   side). With the spin model off the ball simply rolls. A shot no faster than
   staticFrictionThreshold leaves the ball at rest. shoot is shoot_spin with no spin. Returns 0
   for a bad id or an inactive ball. */
PP_API int   PP_CALL pp_world_shoot(pp_world *world, int id, float vx, float vy);
PP_API int   PP_CALL pp_world_shoot_spin(pp_world *world, int id, float vx, float vy, float side, float vertical);

/* Advance by dt seconds. all_at_rest is nonzero when no active ball moves or has spin that
   would set it moving (an empty world is at rest). */
PP_API void  PP_CALL pp_world_step(pp_world *world, float dt);
PP_API int   PP_CALL pp_world_all_at_rest(pp_world *world);

/* Events come out in the order they happened: poll copies up to maxCount of the oldest,
   removes them and returns how many. */
PP_API int   PP_CALL pp_world_event_count(pp_world *world);
PP_API int   PP_CALL pp_world_poll_events(pp_world *world, pp_event *out, int maxCount);

/* Nonzero when a disc of that radius fits on the cloth, inside the cushions, without
   overlapping an active ball other than ignoreId (-1 for none). */
PP_API int   PP_CALL pp_world_is_position_free(pp_world *world, float x, float y, float radius, int ignoreId);
/* Nonzero when a disc of that radius swept from one point to the other touches no active ball
   but the two ignored ones. Cushions are not considered. */
PP_API int   PP_CALL pp_world_is_path_clear(pp_world *world, float fromX, float fromY, float toX, float toY,
                                            float radius, int ignoreA, int ignoreB);
/* Slide ball id along the (normalised) direction for up to maxDistance and report the first
   active ball or cushion it touches; pockets' mouths let it through. Returns the hit type. */
PP_API int   PP_CALL pp_world_cast_ball(pp_world *world, int id, float dirX, float dirY, float maxDistance,
                                        pp_hit *out);

/* clamp01(dragLength / maxDragLength) ^ exponent (exponent at least 0.1); 0 when maxDragLength <= 0. */
PP_API float PP_CALL pp_drag_power_fraction(float dragLength, float maxDragLength, float exponent);
/* How far a ball moving at (vx, vy) goes while a constant deceleration stops it. */
PP_API void  PP_CALL pp_drift_displacement(float vx, float vy, float decel, float *outX, float *outY);
/* The slots of a triangle rack with the apex at (apexX, apexY) and rows growing along dir:
   slot k(k+1)/2 + j is ball j of row k, counted from the left of dir. So slot 0 is the apex,
   slot 4 the middle of row three, slots 10 and 14 the back corners of five rows. Returns the
   slot count rows(rows+1)/2; writes at most maxPoints points as x, y pairs (none for NULL). */
PP_API int   PP_CALL pp_rack_triangle(float apexX, float apexY, float dirX, float dirY, float radius, float gap,
                                      int rows, float *outXY, int maxPoints);

#ifdef __cplusplus
}
#endif

#endif /* POOL_PHYSICS_H */
