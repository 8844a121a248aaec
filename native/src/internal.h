/*
 * PoolPhysics: the game's native physics plugin. Declarations shared by its sources: the
 * world, the cushion segments and the sweep tests used by both the solver and the queries.
 */
#ifndef PP_INTERNAL_H
#define PP_INTERNAL_H

#include "pool_physics/pool_physics.h"

/* A straight piece of cushion nose, between two pocket mouths or table corners. */
typedef struct pp_segment {
    double ax, ay, bx, by;
    int rail;                       /* PP_CUSHION_* */
} pp_segment;

/* A ball while a step runs: the stored floats widened to doubles. */
typedef struct pp_body {
    double x, y, vx, vy, wx, wy, wz, r, m;
    int active, ghost;
} pp_body;

struct pp_world {
    pp_table table;
    pp_params params;

    pp_pocket *pockets;
    int pocket_count, pocket_cap;
    pp_segment *segments;           /* rebuilt whenever the table or the pockets change */
    int segment_count, segment_cap;

    pp_ball_state *balls;           /* index == id; this is all the dynamic state there is */
    int *ghost;
    pp_body *work;
    int ball_count, ball_cap;

    pp_event *events;               /* FIFO: events[event_head .. event_head + event_count) */
    int event_head, event_count, event_cap;
};

/* Queue an event (world.c). */
void pp_push_event(pp_world *w, int type, int ball, int other, double speed, double x, double y);

/* Sweeps (geometry.c): the earliest time in [0, tmax] at which a disc centred at p moving with
   velocity v comes into contact while approaching, or -1 when it does not. A disc already in
   contact and approaching answers 0. */
double pp_sweep_circle(double px, double py, double vx, double vy,
                       double cx, double cy, double reach, double tmax);
double pp_sweep_segment(double px, double py, double vx, double vy,
                        const pp_segment *s, double radius, double tmax);
/* The point of the segment closest to p. */
void pp_closest_on_segment(const pp_segment *s, double px, double py, double *qx, double *qy);
/* The distance from p to the segment a-b. */
double pp_distance_to_segment(double px, double py, double ax, double ay, double bx, double by);

#endif /* PP_INTERNAL_H */
