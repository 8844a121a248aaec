/*
 * PoolPhysics: the game's native physics plugin. Geometry: the sweep tests that find when a
 * moving ball meets another ball, a cushion or a pocket, shared by the solver and the queries.
 */
#include <math.h>

#include "internal.h"

double pp_sweep_circle(double px, double py, double vx, double vy,
                       double cx, double cy, double reach, double tmax)
{
    double dx = px - cx, dy = py - cy;
    double b = dx * vx + dy * vy;
    if (b >= 0.0) return -1.0;                      /* not approaching */
    double c = dx * dx + dy * dy - reach * reach;
    if (c <= 0.0) return 0.0;                       /* already in contact */
    double a = vx * vx + vy * vy;
    double disc = b * b - a * c;
    if (disc < 0.0) return -1.0;                    /* passes by */
    double t = c / (sqrt(disc) - b);                /* the smaller root, without cancellation */
    return t <= tmax ? t : -1.0;
}

void pp_closest_on_segment(const pp_segment *s, double px, double py, double *qx, double *qy)
{
    double ex = s->bx - s->ax, ey = s->by - s->ay;
    double len2 = ex * ex + ey * ey;
    double u = len2 > 0.0 ? ((px - s->ax) * ex + (py - s->ay) * ey) / len2 : 0.0;
    if (u < 0.0) u = 0.0;
    if (u > 1.0) u = 1.0;
    *qx = s->ax + ex * u;
    *qy = s->ay + ey * u;
}

double pp_distance_to_segment(double px, double py, double ax, double ay, double bx, double by)
{
    pp_segment s = { ax, ay, bx, by, 0 };
    double qx, qy;
    pp_closest_on_segment(&s, px, py, &qx, &qy);
    return hypot(px - qx, py - qy);
}

double pp_sweep_segment(double px, double py, double vx, double vy,
                        const pp_segment *s, double radius, double tmax)
{
    double qx, qy;
    pp_closest_on_segment(s, px, py, &qx, &qy);
    double dx = px - qx, dy = py - qy;
    if (dx * dx + dy * dy < radius * radius)        /* touching now: only an approach counts */
        return dx * vx + dy * vy < 0.0 ? 0.0 : -1.0;

    double best = -1.0;
    double ex = s->bx - s->ax, ey = s->by - s->ay;
    double len = hypot(ex, ey);
    if (len > 0.0) {
        /* The flat face, on whichever side the ball is. */
        ex /= len;
        ey /= len;
        double nx = -ey, ny = ex;
        double side = (px - s->ax) * nx + (py - s->ay) * ny;
        if (side < 0.0) { nx = -nx; ny = -ny; side = -side; }
        double vn = vx * nx + vy * ny;
        if (vn < 0.0 && side >= radius) {
            double t = (side - radius) / -vn;
            double along = (px + vx * t - s->ax) * ex + (py + vy * t - s->ay) * ey;
            if (t <= tmax && along >= 0.0 && along <= len) best = t;
        }
    }
    /* The two ends: the jaws of a pocket. */
    double ta = pp_sweep_circle(px, py, vx, vy, s->ax, s->ay, radius, tmax);
    double tb = pp_sweep_circle(px, py, vx, vy, s->bx, s->by, radius, tmax);
    if (ta >= 0.0 && (best < 0.0 || ta < best)) best = ta;
    if (tb >= 0.0 && (best < 0.0 || tb < best)) best = tb;
    return best;
}
