/*
 * PoolPhysics: the game's native physics plugin. The solver: shots, and the step that moves
 * the balls over the cloth, finds their contacts in time order, resolves them and raises the
 * events.
 *
 * A step is split into substeps so that no ball travels further than maxSubstepDistance in one
 * (at most maxSubsteps of them). Within a substep the balls move in straight lines; the
 * earliest contact (a pocket, a cushion or another ball) is found exactly, the balls are
 * moved to that moment and the contact is resolved, until the substep is used up. The cloth
 * then acts on every ball for the length of the substep: sliding friction turns skid, draw and
 * follow into roll, rolling friction slows the ball, spin friction wears the english away.
 *
 * The stored floats are the whole state: a step widens them to doubles, runs and writes them
 * back, so a world rebuilt from another's balls plays on exactly as the original does.
 */
#include <math.h>

#include "internal.h"

#define SPIN_MODEL_MIN 1e-6f        /* sliding friction at or below this turns the spin model off */
#define SPIN_PER_UNIT 2.25          /* spin per unit of shot control, in speed / radius: -4/9 is stun */
#define SLIP_EPS 1e-5               /* m/s: a contact point slipping slower than this is rolling */
#define EVENT_MIN_SPEED 1e-4        /* m/s: slower touches are resolved without an event */

enum { NOTHING, POCKET, CUSHION, BALL };

typedef struct contact {
    int kind, ball, other;          /* other: pocket index, segment index or ball id */
    double t;
} contact;

static int spin_on(const pp_params *p)
{
    return p->slidingFriction > SPIN_MODEL_MIN;
}

static double clamp01(double v)
{
    return v > 0.0 ? (v < 1.0 ? v : 1.0) : 0.0;
}

static int ball_resting(const pp_ball_state *b)
{
    return b->vx == 0.0f && b->vy == 0.0f && b->wx == 0.0f && b->wy == 0.0f;
}

static int body_resting(const pp_body *b)
{
    return b->vx == 0.0 && b->vy == 0.0 && b->wx == 0.0 && b->wy == 0.0;
}

static void cap_speed(pp_body *b, double cap)
{
    double s = hypot(b->vx, b->vy);
    if (cap > 0.0 && s > cap) {
        b->vx *= cap / s;
        b->vy *= cap / s;
    }
}

/* ------------------------------------------------------------------------------ shots */

/* side: +1 is right english (counter-clockwise seen from above, wz > 0). vertical: 0 is natural
   roll, -4/9 stun, +1 follow, -1 draw; the spin about the horizontal axis is
   (speed / radius) * (1 + 2.25 * vertical), and the english is (speed / radius) * 2.25 * side. */
int pp_world_shoot_spin(pp_world *w, int id, float vx, float vy, float side, float vertical)
{
    if (!w || id < 0 || id >= w->ball_count || !isfinite(vx) || !isfinite(vy)) return 0;
    pp_ball_state *b = &w->balls[id];
    if (!b->active) return 0;
    const pp_params *p = &w->params;
    double x = vx, y = vy, speed = hypot(x, y);
    if (p->maxSpeed > 0.0f && speed > p->maxSpeed) {
        x *= p->maxSpeed / speed;
        y *= p->maxSpeed / speed;
        speed = p->maxSpeed;
    }
    if (speed <= 0.0 || speed <= p->staticFrictionThreshold) {
        /* Too weak to start the ball: it stays at rest. */
        b->vx = b->vy = b->wx = b->wy = b->wz = 0.0f;
        return 1;
    }
    double roll = 1.0, english = 0.0;
    if (spin_on(p)) {
        if (isfinite(vertical)) roll += SPIN_PER_UNIT * vertical;
        if (isfinite(side)) english = SPIN_PER_UNIT * side;
    }
    double k = speed / b->radius, dx = x / speed, dy = y / speed;
    b->vx = (float)x;
    b->vy = (float)y;
    b->wx = (float)(-dy * k * roll);
    b->wy = (float)(dx * k * roll);
    b->wz = (float)(k * english);
    return 1;
}

int pp_world_shoot(pp_world *w, int id, float vx, float vy)
{
    return pp_world_shoot_spin(w, id, vx, vy, 0.0f, 0.0f);
}

/* ------------------------------------------------------------------------------ contacts */

static void take(contact *c, int kind, int ball, int other, double t)
{
    if (t < 0.0 || t > c->t || (t == c->t && c->kind != NOTHING)) return;
    c->kind = kind;
    c->ball = ball;
    c->other = other;
    c->t = t;
}

/* The earliest contact within tmax; ties go to the first found, in id order. */
static int find_contact(const pp_world *w, double tmax, contact *c)
{
    c->kind = NOTHING;
    c->ball = c->other = -1;
    c->t = tmax;
    for (int i = 0; i < w->ball_count; i++) {
        const pp_body *b = &w->work[i];
        if (!b->active) continue;
        int moving = b->vx != 0.0 || b->vy != 0.0;

        for (int k = 0; k < w->pocket_count; k++) {
            const pp_pocket *pk = &w->pockets[k];
            double reach = pk->captureRadius;
            if (!(reach > 0.0)) continue;
            double dx = b->x - pk->x, dy = b->y - pk->y;
            if (dx * dx + dy * dy <= reach * reach) {
                if (dx * b->vx + dy * b->vy <= 0.0) take(c, POCKET, i, k, 0.0);
            } else if (moving) {
                take(c, POCKET, i, k, pp_sweep_circle(b->x, b->y, b->vx, b->vy, pk->x, pk->y, reach, c->t));
            }
        }
        if (moving) {
            for (int s = 0; s < w->segment_count; s++)
                take(c, CUSHION, i, s, pp_sweep_segment(b->x, b->y, b->vx, b->vy, &w->segments[s], b->r, c->t));
        }
        if (b->ghost) continue;
        for (int j = i + 1; j < w->ball_count; j++) {
            const pp_body *o = &w->work[j];
            if (!o->active || o->ghost) continue;
            double vx = o->vx - b->vx, vy = o->vy - b->vy;
            if (vx == 0.0 && vy == 0.0) continue;
            take(c, BALL, i, j, pp_sweep_circle(o->x - b->x, o->y - b->y, vx, vy, 0.0, 0.0, b->r + o->r, c->t));
        }
    }
    return c->kind != NOTHING;
}

static void drift(pp_world *w, double t)
{
    if (!(t > 0.0)) return;
    for (int i = 0; i < w->ball_count; i++) {
        pp_body *b = &w->work[i];
        if (!b->active) continue;
        b->x += b->vx * t;
        b->y += b->vy * t;
    }
}

/* A ball reaching a pocket drops, unless it is faster than the rattle speed: then it bounces
   back out of the pocket as off a cushion. */
static void drop(pp_world *w, const pp_params *p, int i, int k)
{
    pp_body *b = &w->work[i];
    const pp_pocket *pk = &w->pockets[k];
    double speed = hypot(b->vx, b->vy);
    if (p->pocketRattleSpeed > 0.0f && speed > p->pocketRattleSpeed) {
        double nx = b->x - pk->x, ny = b->y - pk->y, d = hypot(nx, ny);
        double vn = d > 0.0 ? (b->vx * nx + b->vy * ny) / d : 0.0;
        if (vn < 0.0) {
            double e = clamp01(p->cushionRestitution);
            b->vx -= (1.0 + e) * vn * nx / d;
            b->vy -= (1.0 + e) * vn * ny / d;
            pp_push_event(w, PP_EVENT_POCKET_RATTLE, i, k, speed, b->x, b->y);
            return;
        }
    }
    b->active = 0;
    b->vx = b->vy = b->wx = b->wy = b->wz = 0.0;
    pp_push_event(w, PP_EVENT_BALL_POCKETED, i, k, speed, b->x, b->y);
}

static void rail_normal(int rail, double *nx, double *ny)
{
    *nx = rail == PP_CUSHION_LEFT ? 1.0 : rail == PP_CUSHION_RIGHT ? -1.0 : 0.0;
    *ny = rail == PP_CUSHION_BOTTOM ? 1.0 : rail == PP_CUSHION_TOP ? -1.0 : 0.0;
}

/* A cushion reverses the speed into it by the restitution and keeps the speed along it. With
   the spin model on, english rubs against the cushion: friction of at most cushionFriction times
   the normal impulse turns sidespin into speed along the cushion (right english throws the
   ball to the right), so english bends the rebound and is used up by it. The roll into the
   cushion comes back out with the ball. */
static void rebound(pp_world *w, const pp_params *p, int i, const pp_segment *s)
{
    pp_body *b = &w->work[i];
    double qx, qy;
    pp_closest_on_segment(s, b->x, b->y, &qx, &qy);
    double nx = b->x - qx, ny = b->y - qy, d = hypot(nx, ny);
    if (d > 0.0) { nx /= d; ny /= d; } else rail_normal(s->rail, &nx, &ny);
    double vn = b->vx * nx + b->vy * ny;
    if (vn >= 0.0) return;
    double e = clamp01(p->cushionRestitution);
    b->vx -= (1.0 + e) * vn * nx;
    b->vy -= (1.0 + e) * vn * ny;
    if (spin_on(p)) {
        double tx = -ny, ty = nx;
        double limit = clamp01(p->cushionFriction) * (1.0 + e) * -vn;
        double j = 0.4 * b->r * b->wz;  /* per unit mass: enough to use up all the english */
        if (j > limit) j = limit;
        if (j < -limit) j = -limit;
        b->vx += j * tx;
        b->vy += j * ty;
        b->wz -= 2.5 * j / b->r;
        double roll = b->wx * tx + b->wy * ty;
        b->wx -= (1.0 + e) * roll * tx;
        b->wy -= (1.0 + e) * roll * ty;
    }
    if (-vn > EVENT_MIN_SPEED) pp_push_event(w, PP_EVENT_CUSHION_HIT, i, s->rail, -vn, b->x, b->y);
}

/* Two balls exchange an impulse along the line of centres, by their masses and the
   restitution. There is no friction between balls, so their spins are untouched: a struck
   ball leaves sliding. */
static void collide(pp_world *w, const pp_params *p, int i, int j)
{
    pp_body *a = &w->work[i], *b = &w->work[j];
    double nx = b->x - a->x, ny = b->y - a->y, d = hypot(nx, ny);
    if (d > 0.0) { nx /= d; ny /= d; } else { nx = 1.0; ny = 0.0; }
    double approach = (a->vx - b->vx) * nx + (a->vy - b->vy) * ny;
    if (approach <= 0.0) return;
    int a_rested = body_resting(a), b_rested = body_resting(b);
    double e = clamp01(p->ballRestitution);
    double jn = (1.0 + e) * approach / (1.0 / a->m + 1.0 / b->m);
    a->vx -= jn / a->m * nx;
    a->vy -= jn / a->m * ny;
    b->vx += jn / b->m * nx;
    b->vy += jn / b->m * ny;

    /* A resting ball given no more than the static threshold stays put, and the ball that hit
       it keeps none of its approach. */
    double still = p->staticFrictionThreshold;
    if (still > 0.0 && b_rested && hypot(b->vx, b->vy) <= still) {
        double va = a->vx * nx + a->vy * ny;
        b->vx = b->vy = 0.0;
        if (va > 0.0) { a->vx -= va * nx; a->vy -= va * ny; }
    }
    if (still > 0.0 && a_rested && hypot(a->vx, a->vy) <= still) {
        double vb = b->vx * nx + b->vy * ny;
        a->vx = a->vy = 0.0;
        if (vb < 0.0) { b->vx -= vb * nx; b->vy -= vb * ny; }
    }
    cap_speed(a, p->maxSpeed);
    cap_speed(b, p->maxSpeed);
    if (approach > EVENT_MIN_SPEED)
        pp_push_event(w, PP_EVENT_BALL_COLLISION, i, j, approach, a->x + nx * a->r, a->y + ny * a->r);
}

static void resolve(pp_world *w, const pp_params *p, const contact *c)
{
    switch (c->kind) {
    case POCKET: drop(w, p, c->ball, c->other); break;
    case CUSHION: rebound(w, p, c->ball, &w->segments[c->other]); break;
    case BALL: collide(w, p, c->ball, c->other); break;
    default: break;
    }
}

/* ------------------------------------------------------------------------------ clean-up */

/* Push overlapping balls apart, and balls out of the cushions, until no more than the slop is
   left. Positions only: no velocities change and no events are raised. */
static void separate(pp_world *w, const pp_params *p)
{
    double slop = p->overlapSlop > 0.0f ? p->overlapSlop : 0.0;
    for (int pass = 0; pass < 4; pass++) {
        int moved = 0;
        for (int i = 0; i < w->ball_count; i++) {
            pp_body *a = &w->work[i];
            if (!a->active) continue;
            for (int s = 0; s < w->segment_count; s++) {
                const pp_segment *seg = &w->segments[s];
                double qx, qy, nx, ny;
                pp_closest_on_segment(seg, a->x, a->y, &qx, &qy);
                double d = hypot(a->x - qx, a->y - qy), keep = a->r - slop;
                if (d >= keep) continue;
                if (d > 0.0) { nx = (a->x - qx) / d; ny = (a->y - qy) / d; } else rail_normal(seg->rail, &nx, &ny);
                a->x = qx + nx * keep;
                a->y = qy + ny * keep;
                moved = 1;
            }
            if (a->ghost) continue;
            for (int j = i + 1; j < w->ball_count; j++) {
                pp_body *b = &w->work[j];
                if (!b->active || b->ghost) continue;
                double nx = b->x - a->x, ny = b->y - a->y, d = hypot(nx, ny), keep = a->r + b->r - slop;
                if (d >= keep) continue;
                if (d > 0.0) { nx /= d; ny /= d; } else { nx = 1.0; ny = 0.0; }
                double share = (1.0 / a->m) / (1.0 / a->m + 1.0 / b->m), push = keep - d;
                a->x -= nx * push * share;
                a->y -= ny * push * share;
                b->x += nx * push * (1.0 - share);
                b->y += ny * push * (1.0 - share);
                moved = 1;
            }
        }
        if (!moved) break;
    }
}

/* A ball whose centre has crossed the cushion line can only have gone through a pocket mouth:
   it drops into the nearest pocket. */
static void catch_strays(pp_world *w)
{
    double L = w->table.length, W = w->table.width;
    if (w->pocket_count == 0) return;
    for (int i = 0; i < w->ball_count; i++) {
        pp_body *b = &w->work[i];
        if (!b->active || (b->x >= 0.0 && b->x <= L && b->y >= 0.0 && b->y <= W)) continue;
        int best = 0;
        double best_d = INFINITY;
        for (int k = 0; k < w->pocket_count; k++) {
            double d = hypot(b->x - w->pockets[k].x, b->y - w->pockets[k].y);
            if (d < best_d) { best_d = d; best = k; }
        }
        double speed = hypot(b->vx, b->vy);
        b->active = 0;
        b->vx = b->vy = b->wx = b->wy = b->wz = 0.0;
        pp_push_event(w, PP_EVENT_BALL_POCKETED, i, best, speed, b->x, b->y);
    }
}

/* Rolling resistance: the speed falls by `loss`, never past zero. */
static void slow(pp_body *b, double loss)
{
    double s = hypot(b->vx, b->vy);
    if (!(loss > 0.0) || s == 0.0) return;
    if (s <= loss) { b->vx = b->vy = 0.0; return; }
    b->vx *= (s - loss) / s;
    b->vy *= (s - loss) / s;
}

/* The cloth acting on a ball for h seconds. */
static void cloth(pp_body *b, const pp_params *p, double h)
{
    double g = p->gravity > 0.0f ? p->gravity : 0.0, r = b->r;
    double rolling_loss = p->rollingFriction * g * h;
    if (!spin_on(p)) {
        slow(b, rolling_loss);
        b->wx = -b->vy / r;
        b->wy = b->vx / r;
        b->wz = 0.0;
        return;
    }
    /* Sliding: friction against the slip of the contact point, until the ball rolls. The slip
       falls at 3.5 times the friction's deceleration (7/2 for a solid ball). */
    double ux = b->vx - r * b->wy, uy = b->vy + r * b->wx, slip = hypot(ux, uy);
    int rolling = slip <= SLIP_EPS;
    double grip = p->slidingFriction * g;
    if (!rolling && grip > 0.0) {
        double until = slip / (3.5 * grip), t = until < h ? until : h;
        double ax = -grip * ux / slip, ay = -grip * uy / slip;
        b->vx += ax * t;
        b->vy += ay * t;
        b->wx += 2.5 * ay * t / r;
        b->wy -= 2.5 * ax * t / r;
        rolling = until <= h;
    }
    slow(b, rolling_loss);
    if (rolling) {
        b->wx = -b->vy / r;
        b->wy = b->vx / r;
    }
    /* Sidespin wears off at (5/2) * spinFriction * g / r. */
    double wear = 2.5 * p->spinFriction * g / r * h;
    if (!(wear > 0.0)) wear = 0.0;
    b->wz = fabs(b->wz) <= wear ? 0.0 : b->wz - copysign(wear, b->wz);
}

/* A ball slower than restSpeed that is (nearly) rolling stops dead. */
static void settle(pp_body *b, const pp_params *p)
{
    double rest = p->restSpeed;
    if (hypot(b->vx, b->vy) < rest && b->r * hypot(b->wx, b->wy) < rest)
        b->vx = b->vy = b->wx = b->wy = b->wz = 0.0;
}

/* ------------------------------------------------------------------------------ step */

static void substep(pp_world *w, const pp_params *p, double h)
{
    double t = 0.0;
    int guard = 16 + 8 * w->ball_count;
    contact c;
    while (guard-- > 0 && find_contact(w, h - t, &c)) {
        drift(w, c.t);
        t += c.t;
        resolve(w, p, &c);
    }
    drift(w, h - t);
    separate(w, p);
    catch_strays(w);
    for (int i = 0; i < w->ball_count; i++) {
        pp_body *b = &w->work[i];
        if (!b->active) continue;
        cloth(b, p, h);
        settle(b, p);
    }
}

void pp_world_step(pp_world *w, float dt)
{
    if (!w || !(dt > 0.0f) || !isfinite(dt) || w->ball_count == 0) return;
    const pp_params p = w->params;

    double fastest = 0.0;
    for (int i = 0; i < w->ball_count; i++) {
        const pp_ball_state *s = &w->balls[i];
        pp_body *b = &w->work[i];
        b->x = s->x; b->y = s->y; b->vx = s->vx; b->vy = s->vy;
        b->wx = s->wx; b->wy = s->wy; b->wz = s->wz;
        b->r = s->radius; b->m = s->mass;
        b->active = s->active;
        b->ghost = w->ghost[i];
        double v = hypot(b->vx, b->vy);
        if (b->active && v > fastest) fastest = v;
    }

    int most = p.maxSubsteps > 1 ? p.maxSubsteps : 1, n = 1;
    if (p.maxSubstepDistance > 0.0f) {
        double need = ceil(fastest * dt / p.maxSubstepDistance);
        n = need >= most ? most : need > 1.0 ? (int)need : 1;
    }
    for (int k = 0; k < n; k++) substep(w, &p, (double)dt / n);

    for (int i = 0; i < w->ball_count; i++) {
        pp_ball_state *s = &w->balls[i];
        const pp_body *b = &w->work[i];
        s->x = (float)b->x; s->y = (float)b->y; s->vx = (float)b->vx; s->vy = (float)b->vy;
        s->wx = (float)b->wx; s->wy = (float)b->wy; s->wz = (float)b->wz;
        s->active = b->active;
    }
}

int pp_world_all_at_rest(pp_world *w)
{
    if (!w) return 1;
    for (int i = 0; i < w->ball_count; i++)
        if (w->balls[i].active && !ball_resting(&w->balls[i])) return 0;
    return 1;
}
