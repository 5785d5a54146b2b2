/*
 * Draws a ring on the ground that grows from startRadius to maxRadius over duration and then
 * destroys itself; it handles no damage. Create makes a GameObject carrying ExpandingRingDriver,
 * and Init gives the driver two LineRenderer children: a wide translucent glow and a thin core.
 * Both renderers are fed from one point array that Update recomputes every frame from
 * GetRadiusAtTime. Each point's height comes from a downward raycast, so the ring follows uneven
 * terrain.
 */
using UnityEngine;

namespace bossadd
{
    // 지면을 따라 바깥으로 커지는 원형 충격파 고리 연출 (LineRenderer 기반, 클라이언트 시각 연출 전용).
    // 데미지는 다루지 않는다.
    public static class ExpandingRingVFX
    {
        /// <summary>
        /// Sets both the point array size and each renderer's positionCount; changing it changes
        /// both.
        /// </summary>
        public const int Segments = 64;

        /// <summary>
        /// The returned object removes itself when the driver finishes, so the caller does not need
        /// to destroy it.
        /// </summary>
        public static GameObject Create(Vector3 pos, float maxRadius, Color color, float duration,
            float startRadius = 0f)
        {
            var go = new GameObject("ExpandingRingVFX");
            go.transform.position = pos;
            var driver = go.AddComponent<ExpandingRingDriver>();
            driver.Init(maxRadius, color, duration, startRadius);
            return go;
        }

        // 가속 확장(eased = t*t): 시작이 느리고 갈수록 빨라진다 —
        // startRadius + (maxRadius - startRadius) * (t*t). 순수 수학이라 Unity 없이 단위 테스트 가능.
        public static float GetRadiusAtTime(float elapsed, float duration, float maxRadius,
            float startRadius = 0f)
        {
            // A duration of 0 or less gives t = 1, the full radius at once. Example: elapsed 1,
            // duration 2, start 2, max 10 gives t 0.5, eased 0.25, radius 2 + 8 × 0.25 = 4.
            var t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            var eased = t * t;
            return startRadius + (maxRadius - startRadius) * eased;
        }
    }

    // 실제 구현부. 외곽 글로우 + 얇은 코어 고리를 raycast로 지형에 접지해 그린다.
    internal sealed class ExpandingRingDriver : MonoBehaviour
    {
        // 지형 고도 raycast
        private static readonly int s_groundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid");
        /// <summary>
        /// The ray starts 100 units above the center height and travels 300 down, so ground is
        /// found from 100 above to 200 below the center.
        /// </summary>
        private const float RaycastHeightAbove = 100f;
        private const float RaycastMaxDistance = 300f;
        private const float GroundOffset = 0.05f;

        private LineRenderer _glow;   // 외곽 글로우 고리
        private LineRenderer _core;   // 내부 선명한 코어 고리
        private float _maxRadius;
        private float _startRadius;
        private float _duration;
        private float _elapsed;
        private Vector3[] _points;

        public void Init(float maxRadius, Color color, float duration, float startRadius = 0f)
        {
            _maxRadius = maxRadius;
            _startRadius = startRadius;
            // Duration is floored at 0.01 seconds.
            _duration = Mathf.Max(0.01f, duration);
            _points = new Vector3[ExpandingRingVFX.Segments];

            // 글로우: 더 굵고 반투명
            _glow = CreateRing(new Color(color.r, color.g, color.b, color.a * 0.35f), 0.9f);
            // 코어: 얇고 선명한 주색 고리
            _core = CreateRing(color, 0.18f);

            // Drawing once at the start radius keeps the ring visible before the first Update.
            ComputePoints(_startRadius);
            ApplyPoints(_glow);
            ApplyPoints(_core);
        }

        private LineRenderer CreateRing(Color color, float width)
        {
            var child = new GameObject("Ring");
            child.transform.SetParent(transform, false);

            var lr = child.AddComponent<LineRenderer>();
            lr.loop = true;
            // World space is used because the points are absolute ground positions, not offsets
            // from the parent.
            lr.useWorldSpace = true;
            lr.positionCount = ExpandingRingVFX.Segments;
            lr.widthMultiplier = width;
            // Each ring gets its own runtime material, which is destroyed together with the object
            // in Update.
            lr.material = new Material(Shader.Find("Sprites/Default"));
            lr.startColor = color;
            lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;

            var radius = ExpandingRingVFX.GetRadiusAtTime(_elapsed, _duration, _maxRadius, _startRadius);
            ComputePoints(radius);
            ApplyPoints(_core);
            ApplyPoints(_glow);

            // The last frame is drawn at maxRadius, because t clamps to 1 once elapsed reaches the
            // duration.
            if (_elapsed >= _duration)
            {
                // The two materials made at runtime would outlive the object.
                Destroy(_glow.sharedMaterial);
                Destroy(_core.sharedMaterial);
                Destroy(gameObject);
            }
        }

        private void ComputePoints(float radius)
        {
            var center = transform.position;
            for (var i = 0; i < ExpandingRingVFX.Segments; i++)
            {
                // Angles are evenly spaced, e.g. i = 16 of 64 gives π/2, which is the point at
                // +radius along z.
                var angle = (i / (float)ExpandingRingVFX.Segments) * Mathf.PI * 2f;
                var ringX = center.x + Mathf.Cos(angle) * radius;
                var ringZ = center.z + Mathf.Sin(angle) * radius;
                var groundY = GetGroundHeight(ringX, center.y, ringZ);
                _points[i] = new Vector3(ringX, groundY, ringZ);
            }
        }

        private void ApplyPoints(LineRenderer lr)
        {
            if (lr == null) return;
            lr.SetPositions(_points);
        }

        private static float GetGroundHeight(float x, float fallbackY, float z)
        {
            var origin = new Vector3(x, fallbackY + RaycastHeightAbove, z);
            if (Physics.Raycast(origin, Vector3.down, out var hit, RaycastMaxDistance, s_groundMask))
            {
                return hit.point.y + GroundOffset;
            }
            // With no hit, the point stays at the center's height plus the offset.
            return fallbackY + GroundOffset;
        }
    }
}
