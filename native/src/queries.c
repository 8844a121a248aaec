/*
 * PoolPhysics: the game's native physics plugin. Queries that leave the world as it is (free
 * spots, clear paths, the aim cast) and the stand-alone helpers: the drag-to-power curve, the
 * drift of a sliding ball and the rack triangle.
 */
#include <math.h>
#include <string.h>

#include "internal.h"

int pp_world_is_position_free(pp_world *w, float x, float y, float radius, int ignoreId)
{
    if (!w || !isfinite(x) || !isfinite(y) || !isfinite(radius)) return 0;
    double r = radius;
    if (x < r || y < r || x > w->table.length - r || y > w->table.width - r) return 0;
    for (int i = 0; i < w->ball_count; i++) {
        const pp_ball_state *b = &w->balls[i];
        if (i == ignoreId || !b->active) continue;
        if (hypot((double)b->x - x, (double)b->y - y) < r + b->radius) return 0;
    }
    return 1;
}

int pp_world_is_path_clear(pp_world *w, float fromX, float fromY, float toX, float toY,
                           float radius, int ignoreA, int ignoreB)
{
    if (!w) return 0;
    for (int i = 0; i < w->ball_count; i++) {
        const pp_ball_state *b = &w->balls[i];
        if (i == ignoreA || i == ignoreB || !b->active) continue;
        if (pp_distance_to_segment(b->x, b->y, fromX, fromY, toX, toY) < (double)radius + b->radius) return 0;
    }
    return 1;
}

int pp_world_cast_ball(pp_world *w, int id, float dirX, float dirY, float maxDistance, pp_hit *out)
{
    if (!out) return 0;
    memset(out, 0, sizeof *out);
    out->type = PP_HIT_NONE;
    out->other = -1;
    if (!w || id < 0 || id >= w->ball_count) return 0;
    const pp_ball_state *me = &w->balls[id];
    double len = hypot(dirX, dirY), reach = maxDistance > 0.0f ? maxDistance : 0.0;
    out->x = me->x;
    out->y = me->y;
    if (!me->active || !(len > 0.0) || !isfinite(len) || !isfinite(reach)) return 0;
    double dx = dirX / len, dy = dirY / len, best = reach;
    int type = PP_HIT_NONE, other = -1;

    for (int i = 0; i < w->ball_count; i++) {
        const pp_ball_state *b = &w->balls[i];
        if (i == id || !b->active || w->ghost[id]) continue;     /* a ghost passes through balls */
        double t = pp_sweep_circle(me->x, me->y, dx, dy, b->x, b->y, (double)me->radius + b->radius, best);
        if (t >= 0.0 && (type == PP_HIT_NONE || t < best)) { best = t; type = PP_HIT_BALL; other = i; }
    }
    for (int s = 0; s < w->segment_count; s++) {
        double t = pp_sweep_segment(me->x, me->y, dx, dy, &w->segments[s], me->radius, best);
        if (t >= 0.0 && (type == PP_HIT_NONE || t < best)) { best = t; type = PP_HIT_CUSHION; other = w->segments[s].rail; }
    }
    out->type = type;
    out->other = other;
    out->distance = (float)best;
    out->x = (float)(me->x + dx * best);
    out->y = (float)(me->y + dy * best);
    return type;
}

/* power = clamp01(drag / maxDrag) ^ exponent; the exponent is floored at 0.1, as the game's
   inverse of this curve does. */
float pp_drag_power_fraction(float dragLength, float maxDragLength, float exponent)
{
    if (!(maxDragLength > 0.0f) || !(dragLength > 0.0f)) return 0.0f;
    double f = (double)dragLength / maxDragLength;
    if (f > 1.0) f = 1.0;
    double e = isfinite(exponent) ? (exponent > 0.1f ? exponent : 0.1) : 1.0;
    return (float)pow(f, e);
}

/* How far a ball moving at v travels while a constant deceleration stops it: v |v| / (2 decel). */
void pp_drift_displacement(float vx, float vy, float decel, float *outX, float *outY)
{
    double x = 0.0, y = 0.0;
    if (decel > 0.0f && isfinite(decel) && isfinite(vx) && isfinite(vy)) {
        double speed = hypot(vx, vy);
        x = vx * speed / (2.0 * decel);
        y = vy * speed / (2.0 * decel);
    }
    if (outX) *outX = (float)x;
    if (outY) *outY = (float)y;
}

/* A triangle of `rows` rows, apex at (apexX, apexY), rows growing along dir. Row k (from 0)
   holds k + 1 balls; slot k(k+1)/2 + j, with j counting across the row from the left of dir
   (+y for dir +x). So slot 0 is the apex, slot 4 the middle of row three, and for five rows
   slots 10 and 14 the back corners. Balls are 2 * radius + gap apart in a row, rows
   (2 * radius + gap) * sqrt(3) / 2 apart. Returns the slot count; writes at most maxPoints
   points as x, y pairs. */
int pp_rack_triangle(float apexX, float apexY, float dirX, float dirY, float radius, float gap,
                     int rows, float *outXY, int maxPoints)
{
    if (rows <= 0) return 0;
    if (rows > 1000) rows = 1000;
    int count = rows * (rows + 1) / 2;
    if (!outXY || maxPoints <= 0) return count;
    double len = hypot(dirX, dirY), fx = 1.0, fy = 0.0;
    if (len > 0.0 && isfinite(len)) { fx = dirX / len; fy = dirY / len; }
    double lx = -fy, ly = fx;                       /* the left of dir */
    double across = 2.0 * (double)radius + gap, behind = across * sqrt(3.0) * 0.5;
    int slot = 0;
    for (int k = 0; k < rows && slot < maxPoints; k++) {
        for (int j = 0; j <= k && slot < maxPoints; j++, slot++) {
            double side = (k * 0.5 - j) * across;
            outXY[2 * slot] = (float)(apexX + fx * behind * k + lx * side);
            outXY[2 * slot + 1] = (float)(apexY + fy * behind * k + ly * side);
        }
    }
    return count;
}
