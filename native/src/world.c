/*
 * PoolPhysics: the game's native physics plugin. The world: its defaults, parameters, table,
 * pockets and cushions, its balls and its event queue. Every world owns all of its state, so
 * any number of them can live side by side.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#include "internal.h"

#define MAX_EVENTS 65536            /* an undrained queue stops growing here; newer events are dropped */

_Static_assert(sizeof(pp_params) == 56, "pp_params must match PoolPhysicsParams");
_Static_assert(sizeof(pp_table) == 32, "pp_table must match PoolTableConfig");
_Static_assert(sizeof(pp_pocket) == 16, "pp_pocket must match PocketInfo");
_Static_assert(sizeof(pp_ball_state) == 44, "pp_ball_state must match BallState");
_Static_assert(sizeof(pp_event) == 24, "pp_event must match PhysicsEvent");
_Static_assert(sizeof(pp_hit) == 20, "pp_hit must match CastHit");

int pp_api_version(void)
{
    return PP_API_VERSION;
}

void pp_default_params(pp_params *out)
{
    if (!out) return;
    out->ballRestitution = 0.95f;
    out->cushionRestitution = 0.75f;
    out->rollingFriction = 0.02f;
    out->gravity = 9.81f;
    out->restSpeed = 0.005f;
    out->staticFrictionThreshold = 0.005f;
    out->maxSpeed = 10.0f;
    out->maxSubstepDistance = 0.01f;
    out->maxSubsteps = 32;
    out->overlapSlop = 0.0001f;
    out->pocketRattleSpeed = 0.0f;
    out->slidingFriction = 0.2f;
    out->spinFriction = 0.012f;
    out->cushionFriction = 0.2f;
}

/* A 9-ft table for the regulation 57.15 mm ball: corner mouths about 112 mm jaw to jaw, side
   mouths about 130 mm. */
void pp_default_table(pp_table *out)
{
    if (!out) return;
    out->length = 2.54f;
    out->width = 1.27f;
    out->cornerPocketMouthRadius = 0.088f;
    out->cornerPocketCaptureRadius = 0.05f;
    out->cornerPocketOffset = 0.012f;
    out->sidePocketMouthRadius = 0.066f;
    out->sidePocketCaptureRadius = 0.045f;
    out->sidePocketOffset = 0.012f;
}

static int table_valid(const pp_table *t)
{
    return t && isfinite(t->length) && isfinite(t->width) && t->length > 0.0f && t->width > 0.0f;
}

/* The capacity to grow an array of `cap` items to, so that it holds `need`. */
static int grown(int cap, int need)
{
    int n = cap > 0 ? cap : 8;
    while (n < need) n *= 2;
    return n;
}

/* ------------------------------------------------------------------------------ pockets */

static void add_pocket(pp_world *w, float x, float y, float mouth, float capture)
{
    if (w->pocket_count == w->pocket_cap) {
        int cap = grown(w->pocket_cap, w->pocket_count + 1);
        pp_pocket *more = realloc(w->pockets, (size_t)cap * sizeof *more);
        if (!more) return;
        w->pockets = more;
        w->pocket_cap = cap;
    }
    pp_pocket *p = &w->pockets[w->pocket_count++];
    p->x = x;
    p->y = y;
    p->mouthRadius = mouth;
    p->captureRadius = capture;
}

/* The six pockets in their fixed order: 0 bottom-left, 1 bottom side, 2 bottom-right,
   3 top-left, 4 top side, 5 top-right ("bottom" is y = 0). Each centre is set back out of the
   table by its offset: the corners along the diagonal, the sides straight out. */
static void build_standard_pockets(pp_world *w)
{
    const pp_table *t = &w->table;
    float c = t->cornerPocketOffset * 0.70710678f, s = t->sidePocketOffset;
    float cm = t->cornerPocketMouthRadius, cc = t->cornerPocketCaptureRadius;
    float sm = t->sidePocketMouthRadius, sc = t->sidePocketCaptureRadius;
    w->pocket_count = 0;
    add_pocket(w, -c, -c, cm, cc);
    add_pocket(w, t->length * 0.5f, -s, sm, sc);
    add_pocket(w, t->length + c, -c, cm, cc);
    add_pocket(w, -c, t->width + c, cm, cc);
    add_pocket(w, t->length * 0.5f, t->width + s, sm, sc);
    add_pocket(w, t->length + c, t->width + c, cm, cc);
}

static void add_segment(pp_world *w, int rail, double ax, double ay, double bx, double by)
{
    if (w->segment_count == w->segment_cap) {
        int cap = grown(w->segment_cap, w->segment_count + 1);
        pp_segment *more = realloc(w->segments, (size_t)cap * sizeof *more);
        if (!more) return;
        w->segments = more;
        w->segment_cap = cap;
    }
    pp_segment *s = &w->segments[w->segment_count++];
    s->ax = ax;
    s->ay = ay;
    s->bx = bx;
    s->by = by;
    s->rail = rail;
}

/* Cut one rail, the line from a to b, wherever it passes within a pocket's mouth radius, and
   keep the pieces that are left. */
static void add_rail(pp_world *w, int rail, double ax, double ay, double bx, double by)
{
    double len = hypot(bx - ax, by - ay);
    double ex = (bx - ax) / len, ey = (by - ay) / len;
    double *cuts = malloc((size_t)(w->pocket_count + 1) * 2 * sizeof(double));
    if (!cuts) return;
    int n = 0;
    for (int i = 0; i < w->pocket_count; i++) {
        const pp_pocket *p = &w->pockets[i];
        double along = (p->x - ax) * ex + (p->y - ay) * ey;
        double off = (p->x - ax) * -ey + (p->y - ay) * ex;
        double m = p->mouthRadius;
        if (!(m > fabs(off))) continue;
        double half = sqrt(m * m - off * off);
        int k = n++;                                /* insert, sorted by where the cut starts */
        for (; k > 0 && cuts[2 * (k - 1)] > along - half; k--) {
            cuts[2 * k] = cuts[2 * (k - 1)];
            cuts[2 * k + 1] = cuts[2 * (k - 1) + 1];
        }
        cuts[2 * k] = along - half;
        cuts[2 * k + 1] = along + half;
    }
    cuts[2 * n] = cuts[2 * n + 1] = len;            /* the far end closes the last piece */
    double from = 0.0;
    for (int i = 0; i <= n && from < len; i++) {
        double to = cuts[2 * i] < len ? cuts[2 * i] : len;
        if (to > from + 1e-9) add_segment(w, rail, ax + ex * from, ay + ey * from, ax + ex * to, ay + ey * to);
        if (cuts[2 * i + 1] > from) from = cuts[2 * i + 1];
    }
    free(cuts);
}

static void rebuild_cushions(pp_world *w)
{
    double L = w->table.length, W = w->table.width;
    w->segment_count = 0;
    add_rail(w, PP_CUSHION_BOTTOM, 0.0, 0.0, L, 0.0);
    add_rail(w, PP_CUSHION_RIGHT, L, 0.0, L, W);
    add_rail(w, PP_CUSHION_TOP, 0.0, W, L, W);
    add_rail(w, PP_CUSHION_LEFT, 0.0, 0.0, 0.0, W);
}

/* ------------------------------------------------------------------------------ world */

pp_world *pp_world_create(const pp_table *table, const pp_params *params)
{
    pp_table t;
    if (table) t = *table; else pp_default_table(&t);
    if (!table_valid(&t)) return NULL;
    pp_world *w = calloc(1, sizeof *w);
    if (!w) return NULL;
    w->table = t;
    if (params) w->params = *params; else pp_default_params(&w->params);
    build_standard_pockets(w);
    rebuild_cushions(w);
    if (w->pocket_count != 6) { pp_world_destroy(w); return NULL; }
    return w;
}

void pp_world_destroy(pp_world *w)
{
    if (!w) return;
    free(w->pockets);
    free(w->segments);
    free(w->balls);
    free(w->ghost);
    free(w->work);
    free(w->events);
    free(w);
}

void pp_world_set_params(pp_world *w, const pp_params *params)
{
    if (w && params) w->params = *params;
}

void pp_world_get_params(pp_world *w, pp_params *out)
{
    if (!out) return;
    if (w) *out = w->params; else pp_default_params(out);
}

void pp_world_set_table(pp_world *w, const pp_table *table)
{
    if (!w || !table_valid(table)) return;
    w->table = *table;
    build_standard_pockets(w);
    rebuild_cushions(w);
}

int pp_world_pocket_count(pp_world *w)
{
    return w ? w->pocket_count : 0;
}

int pp_world_get_pocket(pp_world *w, int index, pp_pocket *out)
{
    if (!out) return 0;
    if (!w || index < 0 || index >= w->pocket_count) {
        memset(out, 0, sizeof *out);
        return 0;
    }
    *out = w->pockets[index];
    return 1;
}

void pp_world_clear_pockets(pp_world *w)
{
    if (!w) return;
    w->pocket_count = 0;
    rebuild_cushions(w);
}

int pp_world_add_pocket(pp_world *w, const pp_pocket *pocket)
{
    if (!w || !pocket || !isfinite(pocket->x) || !isfinite(pocket->y) ||
        !isfinite(pocket->mouthRadius) || !isfinite(pocket->captureRadius))
        return -1;
    int before = w->pocket_count;
    add_pocket(w, pocket->x, pocket->y, pocket->mouthRadius, pocket->captureRadius);
    if (w->pocket_count == before) return -1;
    rebuild_cushions(w);
    return before;
}

/* ------------------------------------------------------------------------------ balls */

static pp_ball_state *ball_at(pp_world *w, int id)
{
    return w && id >= 0 && id < w->ball_count ? &w->balls[id] : NULL;
}

int pp_world_add_ball(pp_world *w, float x, float y, float radius, float mass)
{
    if (!w || !isfinite(x) || !isfinite(y) || !isfinite(radius) || !isfinite(mass) ||
        radius <= 0.0f || mass <= 0.0f)
        return -1;
    int n = w->ball_count + 1;
    if (n > w->ball_cap) {
        int cap = grown(w->ball_cap, n);
        pp_ball_state *balls = realloc(w->balls, (size_t)cap * sizeof *balls);
        if (balls) w->balls = balls;
        int *ghost = realloc(w->ghost, (size_t)cap * sizeof *ghost);
        if (ghost) w->ghost = ghost;
        pp_body *work = realloc(w->work, (size_t)cap * sizeof *work);
        if (work) w->work = work;
        if (!balls || !ghost || !work) return -1;
        w->ball_cap = cap;
    }
    int id = w->ball_count++;
    pp_ball_state *b = &w->balls[id];
    memset(b, 0, sizeof *b);
    b->id = id;
    b->active = 1;
    b->x = x;
    b->y = y;
    b->radius = radius;
    b->mass = mass;
    w->ghost[id] = 0;
    return id;
}

void pp_world_clear_balls(pp_world *w)
{
    if (!w) return;
    w->ball_count = 0;
    w->event_head = 0;      /* pending events name balls that are gone */
    w->event_count = 0;
}

int pp_world_ball_count(pp_world *w)
{
    return w ? w->ball_count : 0;
}

int pp_world_get_ball(pp_world *w, int id, pp_ball_state *out)
{
    if (!out) return 0;
    const pp_ball_state *b = ball_at(w, id);
    if (!b) {
        memset(out, 0, sizeof *out);
        out->id = id;
        return 0;
    }
    *out = *b;
    return 1;
}

int pp_world_get_balls(pp_world *w, pp_ball_state *out, int maxCount)
{
    if (!w || !out || maxCount <= 0 || w->ball_count == 0) return 0;
    int n = w->ball_count < maxCount ? w->ball_count : maxCount;
    memcpy(out, w->balls, (size_t)n * sizeof *out);
    return n;
}

int pp_world_set_ball(pp_world *w, int id, float x, float y, float vx, float vy, int active)
{
    pp_ball_state *b = ball_at(w, id);
    if (!b || !isfinite(x) || !isfinite(y) || !isfinite(vx) || !isfinite(vy)) return 0;
    b->x = x;
    b->y = y;
    b->vx = vx;
    b->vy = vy;
    b->active = active != 0;
    return 1;
}

int pp_world_set_ball_spin(pp_world *w, int id, float wx, float wy, float wz)
{
    pp_ball_state *b = ball_at(w, id);
    if (!b || !isfinite(wx) || !isfinite(wy) || !isfinite(wz)) return 0;
    b->wx = wx;
    b->wy = wy;
    b->wz = wz;
    return 1;
}

int pp_world_set_ball_mass(pp_world *w, int id, float mass)
{
    pp_ball_state *b = ball_at(w, id);
    if (!b || !isfinite(mass) || mass <= 0.0f) return 0;
    b->mass = mass;
    return 1;
}

int pp_world_set_ball_ghost(pp_world *w, int id, int ghost)
{
    if (!ball_at(w, id)) return 0;
    w->ghost[id] = ghost != 0;
    return 1;
}

/* ------------------------------------------------------------------------------ events */

void pp_push_event(pp_world *w, int type, int ball, int other, double speed, double x, double y)
{
    if (w->event_head + w->event_count >= w->event_cap) {
        if (w->event_head > 0) {
            memmove(w->events, w->events + w->event_head, (size_t)w->event_count * sizeof(pp_event));
            w->event_head = 0;
        }
        if (w->event_count == w->event_cap) {
            if (w->event_cap >= MAX_EVENTS) return;
            int cap = grown(w->event_cap, w->event_count + 1);
            pp_event *more = realloc(w->events, (size_t)cap * sizeof *more);
            if (!more) return;
            w->events = more;
            w->event_cap = cap;
        }
    }
    pp_event *e = &w->events[w->event_head + w->event_count++];
    e->type = type;
    e->ballA = ball;
    e->other = other;
    e->speed = (float)speed;
    e->x = (float)x;
    e->y = (float)y;
}

int pp_world_event_count(pp_world *w)
{
    return w ? w->event_count : 0;
}

int pp_world_poll_events(pp_world *w, pp_event *out, int maxCount)
{
    if (!w || !out || maxCount <= 0 || w->event_count == 0) return 0;
    int n = w->event_count < maxCount ? w->event_count : maxCount;
    memcpy(out, w->events + w->event_head, (size_t)n * sizeof *out);
    w->event_head += n;
    w->event_count -= n;
    if (w->event_count == 0) w->event_head = 0;
    return n;
}
