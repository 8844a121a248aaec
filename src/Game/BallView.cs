using ElteRel.Core;
using UnityEngine;
using UnityEngine.Rendering;
using PhysicsState = ElteRel.Physics.BallState;

namespace ElteRel.Game
{
    /// Displays one ball: a three-dimensional sphere with a textured material, a soft contact shadow and a
    /// drop shadow cast along the table light (both flat soft discs).
    public class BallView : MonoBehaviour
    {
        public const int BallOrder = 0;
        /// <summary>
        /// Both shadows sort below the ball; with equal order between them, their depth offsets
        /// decide which is drawn on top.
        /// </summary>
        public const int ShadowOrder = -6;
        public const float ShadowLift = 0.0004f; // just above the felt

        /// <summary>
        /// Steps longer than this are treated as teleports (respot, rack reset) and don't spin the
        /// ball.
        /// </summary>
        const float MaxRollPerSync = 1f;

        public int Number { get; private set; }
        public float Radius { get; private set; }
        public Renderer Renderer { get; private set; }
        public Transform Body { get; private set; }

        SpriteRenderer contactShadow, dropShadow;
        Material material;
        Vector2 lastPosition;
        bool hasLastPosition, wasMoving;

        public void Setup(int number, float radius, Color color, Material material = null,
                          float contactShadowOpacity = 0.55f)
        {
            Number = number;
            Radius = radius;
            contactOpacity = contactShadowOpacity;
            transform.localScale = Vector3.one;
            // Body, renderer and shadows are created only once; a repeat Setup reuses them.
            if (!Body)
            {
                Body = new GameObject("Body").transform;
                Body.SetParent(transform, false);
                Body.gameObject.AddComponent<MeshFilter>().sharedMesh = BallTextures.SphereMesh;
                Renderer = Body.gameObject.AddComponent<MeshRenderer>();
                Renderer.shadowCastingMode = ShadowCastingMode.On;
                Renderer.receiveShadows = true;
                contactShadow = PlaceholderSprites.CreateRenderer("ContactShadow", transform, PlaceholderSprites.SoftDisc, Color.black, ShadowOrder);
                dropShadow = PlaceholderSprites.CreateRenderer("DropShadow", transform, PlaceholderSprites.SoftDisc, Color.black, ShadowOrder);
            }

            // Setup owns one material instance per view; the previous one is destroyed so repeated
            // Setup calls don't leak.
            if (this.material) DestroySafe(this.material);
            this.material = PoolMaterials.Opaque(material, 0.9f);
            this.material.mainTexture = (Texture)BallTextures.Get(number, color);
            this.material.color = Color.white;
            Renderer.sharedMaterial = this.material;
            Body.localPosition = Vector3.zero;
            Body.localScale = Vector3.one * (radius * 2f);
            // Deterministic per-number orientation, so the balls don't all show the same face.
            float twistDegrees = (number * 47) % 50 - 25f;
            // A near-zero light offset can't be normalized, so straight down is used instead.
            Vector2 shadowDirection = TableLighting.ShadowOffset.sqrMagnitude > 1e-6f
                ? TableLighting.ShadowOffset.normalized : Vector2.down;
            float shadowAngle = Mathf.Atan2(shadowDirection.y, shadowDirection.x) * Mathf.Rad2Deg;
            // The roll varies by -35 to 34 degrees around the shadow direction; ball 1 gives
            // shadowAngle + 2.
            float rollDegrees = shadowAngle + ((number * 37) % 70 - 35);
            // The pole tilt is 16 to 28 degrees; ball 1 gives 16 + 29 = 45 mod... that is, 16 + 29
            // % 13 = 19.
            float poleDegrees = 16f + (number * 29) % 13;
            Vector3 rollPlane = Quaternion.Euler(0f, 0f, rollDegrees) * Vector3.right;
            // The in-plane vector rotated by -90 degrees, used as the tilt axis.
            Vector3 rollPole = new Vector3(rollPlane.y, -rollPlane.x, 0f);
            Body.localRotation = Quaternion.AngleAxis(poleDegrees, rollPole)
                                 * Quaternion.LookRotation(Vector3.back,
                                     Quaternion.Euler(0f, 0f, twistDegrees) * Vector3.up);
            float baseHeight = radius - ShadowLift;
            contactShadow.transform.localPosition = new Vector3(0f, 0f, baseHeight);
            contactShadow.transform.localScale = Vector3.one * (radius * 2.1f);
            dropShadow.transform.localScale = Vector3.one * (radius * 2.6f);
            UpdateShadows();
            // Forget the old position so the first Sync after setup doesn't roll by the jump from
            // wherever the ball was.
            hasLastPosition = false;
            wasMoving = false;
        }

        public bool IsHeld { get; private set; }

        /// Show the ball picked up at a point above the table, lifted <paramref name="liftMeters"/> off
        /// the felt, with the shadows adjusted to match.
        public void ShowHeld(Vector2 tablePosition, float liftMeters)
        {
            IsHeld = true;
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            lift = Mathf.Max(0f, liftMeters);
            // Negative z is up off the table: the centre rests at -Radius, and lifting adds to
            // that.
            transform.localPosition = new Vector3(tablePosition.x, tablePosition.y, -Radius - lift);
            hasLastPosition = false; // the lifted move must not roll or spin the ball
            UpdateShadows();
        }

        /// Stop holding the ball and put it back on the felt (down transition).
        public void ReleaseHeld(in PhysicsState state)
        {
            IsHeld = false;
            lift = 0f;
            hasLastPosition = false; // don't roll by the lift-to-felt gap either
            Sync(in state);
        }

        public void Sync(in PhysicsState state)
        {
            if (IsHeld) return; // a ball being dragged stays where the pointer puts it
            if (gameObject.activeSelf != state.IsActive) gameObject.SetActive(state.IsActive);
            Vector2 pos = state.Position;
            transform.localPosition = new Vector3(pos.x, pos.y, -Radius);

            // wasMoving lets one more Sync roll the final step after velocity drops to zero.
            bool movingNow = state.Velocity.sqrMagnitude > 0f;
            if (state.IsActive && hasLastPosition && (movingNow || wasMoving)) Roll(pos - lastPosition);
            lastPosition = pos;
            // Rolling resumes from this position only while the ball is on the table.
            hasLastPosition = state.IsActive;
            wasMoving = movingNow;
            UpdateShadows();
        }

        public void SetTint(Color tint)
        {
            if (material) material.color = tint;
        }

        /// Roll the ball body by the angle its surface rotated through for a translation `delta`: for a
        /// rolling sphere the spin axis is horizontal and perpendicular to the motion (right-hand rule),
        /// and the rotation is radians→degrees over the radius. Ignored when the step is oversized
        /// (a reset/reposition snap).
        public void Roll(Vector2 delta)
        {
            float distance = delta.magnitude;
            // Ignore degenerate steps (zero delta would NaN the normalized axis) and oversized snaps.
            if (!Body || Radius <= 0f || distance < 1e-7f || distance > MaxRollPerSync) return;

            // The axis (delta.y, -delta.x) is perpendicular to the motion; delta (1,0) gives axis
            // (0,-1,0).
            Vector3 axis = new Vector3(delta.y, -delta.x, 0f) / distance;
            // This is arc length over radius; for example, 0.01 travelled with radius 0.028 is
            // 0.357 rad, about 20.5 degrees.
            float angleDegrees = distance / Radius * Mathf.Rad2Deg;
            // Normalize after composing so repeated per-frame deltas can't drift the orientation's size
            Body.localRotation = Quaternion.Normalize(Quaternion.AngleAxis(angleDegrees, axis) * Body.localRotation);
        }

        float contactOpacity = 0.55f, lift;

        /// Move both shadows to match the ball's current height (`lift` ≥ 0 above resting felt). The drop
        /// shadow is offset along the table light, further as the ball rises; the contact shadow widens
        /// and fades as the ball gets higher.
        void UpdateShadows()
        {
            if (!contactShadow) return;
            // When lift equals Radius, elevation is 1.35: the contact shadow grows 1.35 times and
            // its opacity drops from 0.55 to about 0.30.
            float elevation = 1f + lift / Mathf.Max(Radius, 0.0001f) * 0.35f;
            // The felt sits at local z = Radius + lift; subtracting ShadowLift keeps the contact
            // shadow just above it.
            contactShadow.transform.localPosition = new Vector3(0f, 0f, Radius + lift - ShadowLift);
            contactShadow.transform.localScale = Vector3.one * (Radius * 2.1f * elevation);
            contactShadow.color = new Color(0f, 0f, 0f, contactOpacity / (elevation * elevation));

            Vector2 offset = TableLighting.ShadowOffset * (Radius + lift);
            // 0.0002 off the felt puts the drop shadow between the felt and the contact shadow.
            dropShadow.transform.localPosition = new Vector3(offset.x, offset.y, Radius + lift - 0.0002f);
            dropShadow.color = new Color(0f, 0f, 0f, TableLighting.SpriteShadowOpacity);
        }

        void OnDestroy() { if (material) DestroySafe(material); }

        static void DestroySafe(Object o)
        {
            // Destroy is deferred and meant for play mode; in the editor outside play mode only
            // DestroyImmediate removes the asset.
            if (Application.isPlaying) Object.Destroy(o);
            else Object.DestroyImmediate(o);
        }
    }
}
