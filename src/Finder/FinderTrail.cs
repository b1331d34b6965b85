/*
 * Draws a LineRenderer along the Pathfinding route between two points. Show must be called every
 * frame with that frame's delta. It repaths at most once per RepathInterval, and between repaths
 * it only scrolls the texture offset. If a repath fails, the previous points and line stay in
 * place. Hide clears everything and resets the timer, so the next Show repaths at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Finder
{
    /// <summary>
    /// A chevron trail along the pathfinder's route between two points, laid on the ground and scrolling
    /// toward the destination. The route is refreshed periodically.
    /// </summary>
    internal sealed class FinderTrail
    {
        private const float RepathInterval = 0.5f;
        private const float ChevronSpacing = 0.9f;
        private const float FlowSpeed = 1.6f;
        private const float Width = 0.45f;
        private const float Lift = 0.15f;
        private const float SegmentLength = 0.75f;
        private const float StartGap = 1f;

        private GameObject _root;
        private LineRenderer _line;
        private Material _material;
        private float _repathTimer;
        private float _flow;

        private readonly List<Vector3> _path = new List<Vector3>();
        private readonly List<Vector3> _points = new List<Vector3>();

        public void Show(Vector3 from, Vector3 to, float dt)
        {
            if (!EnsureCreated()) return;

            _repathTimer -= dt;
            // The timer starts at 0, so the first Show repaths immediately.
            if (_repathTimer <= 0f)
            {
                _repathTimer = RepathInterval;
                Repath(from, to);
            }

            // Fewer than two points happens before any successful repath, or when the whole route
            // lies within StartGap of the start.
            if (_points.Count < 2)
            {
                _root.SetActive(false);
                return;
            }

            _root.SetActive(true);
            // The offset drops by FlowSpeed / ChevronSpacing texture units per second. Each unit
            // is 0.9 m, so the chevrons move toward the line's end at 1.6 m/s. Repeat keeps the
            // offset in 0..1.
            _flow = Mathf.Repeat(_flow - dt * FlowSpeed / ChevronSpacing, 1f);
            _material.mainTextureOffset = new Vector2(_flow, 0f);
        }

        public void Hide()
        {
            _path.Clear();
            _points.Clear();
            _repathTimer = 0f;
            if (_root != null)
                _root.SetActive(false);
        }

        private void Repath(Vector3 from, Vector3 to)
        {
            Pathfinding pathfinding = Pathfinding.instance;
            if (pathfinding == null)
                return;

            // On failure, or a path with only one node, the old points stay and the line is not
            // touched.
            if (!pathfinding.GetPath(from, to, _path, Pathfinding.AgentType.Humanoid, false, true, false)
                || _path.Count < 2)
                return;

            // Replaces the last node with the exact target, so the trail ends on it.
            _path[_path.Count - 1] = to;
            LayOnGround();
            // The count must be set before SetPositions for the line to take all points.
            _line.positionCount = _points.Count;
            _line.SetPositions(_points.ToArray());
        }

        private void LayOnGround()
        {
            _points.Clear();

            float walked = 0f;
            for (int i = 1; i < _path.Count; i++)
            {
                Vector3 a = _path[i - 1];
                Vector3 b = _path[i];
                float length = Vector3.Distance(a, b);
                // Splits each segment into pieces of at most SegmentLength. For example, a 2 m
                // segment gives ceil(2/0.75) = 3 steps, with points at t = 0, 1/3, 2/3 and 1.
                int steps = Mathf.Max(1, Mathf.CeilToInt(length / SegmentLength));
                // After the first segment, s starts at 1 so the corner shared with the previous
                // segment is not added twice.
                for (int s = i == 1 ? 0 : 1; s <= steps; s++)
                {
                    float t = s / (float)steps;
                    // Drops points closer than StartGap along the path from the start.
                    if (walked + t * length < StartGap)
                        continue;
                    _points.Add(Ground(Vector3.Lerp(a, b, t)));
                }
                walked += length;
            }
        }

        private static Vector3 Ground(Vector3 point)
        {
            // Casts from 1 m above down 2.5 m, so it finds ground between 1 m above and 1.5 m
            // below the path point. With no hit the point is kept as is. Both cases are lifted by
            // Lift.
            if (Physics.Raycast(point + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.5f, GroundMask))
                return hit.point + Vector3.up * Lift;
            return point + Vector3.up * Lift;
        }

        private static readonly int GroundMask = LayerMask.GetMask(
            "Default", "static_solid", "terrain", "piece", "Default_small");

        private bool EnsureCreated()
        {
            if (_root != null) return true;

            // If the shader is missing, nothing is built and Show returns without drawing.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                return false;

            if (_material == null)
            {
                _material = new Material(shader)
                {
                    mainTexture = FinderTextures.Chevron,
                    mainTextureScale = new Vector2(1f / ChevronSpacing, 1f),
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
            }

            _root = new GameObject("DW_FinderTrail");
            _line = _root.AddComponent<LineRenderer>();
            _line.sharedMaterial = _material;
            // Tile mode repeats the texture once per world unit. With the 1/ChevronSpacing scale,
            // that gives one chevron every 0.9 m.
            _line.textureMode = LineTextureMode.Tile;
            _line.alignment = LineAlignment.View;
            _line.widthMultiplier = Width;
            _line.numCornerVertices = 2;
            _line.numCapVertices = 2;
            _line.useWorldSpace = true;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            // The alpha keys fade the line in over its first 8%.
            _line.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(WorkerFinder.Green, 0f), new GradientColorKey(WorkerFinder.Green, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.08f), new GradientAlphaKey(0.9f, 1f) }
            };

            // Hidden until Show has at least two points.
            _root.SetActive(false);
            return true;
        }
    }
}
