using System.Collections.Generic;
using DvergrWorkers.Core;
using UnityEngine;

namespace DvergrWorkers.Roles.Farmer
{
    // The cultivated ground around a farm, split into walkable spots.
    //
    // Each grid cell is sampled on a finer grid as well, and a sample counts only where the ground is
    // cultivated and nothing roofs it over.
    internal sealed class CultivatedSurvey : AreaSurvey<CultivatedSurvey.Spot>
    {
        protected override float GridStep => 1f;
        protected override float MaxAge => 20f;

        /// <summary>
        /// Anything on these layers above a sample counts as a roof.
        /// </summary>
        static readonly int RoofMask = LayerMask.GetMask("Default", "static_solid", "piece");

        // Four samples per cell, half a metre apart.
        static readonly Vector2[] FineOffsets =
        {
            Vector2.zero, new Vector2(FineStep, 0f), new Vector2(0f, FineStep), new Vector2(FineStep, FineStep),
        };

        const float FineStep = 0.5f;

        protected override void Survey(Vector3 gridPoint, List<Spot> into)
        {
            // A cell whose own corner is beyond the limit or not cultivated is skipped, even if
            // other fine samples inside it would qualify.
            if (Utils.DistanceXZ(gridPoint, Home) > MaxDistance || !IsCultivated(gridPoint)) return;

            foreach (Vector2 off in FineOffsets)
            {
                Vector3 p = new Vector3(gridPoint.x + off.x, 0f, gridPoint.z + off.y);
                // Samples are placed on the terrain height, not at the grid point's y.
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                // The ray starts 0.2 m above the ground so it does not hit the terrain itself, and
                // runs 100 m straight up.
                if (!IsCultivated(p) || Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, 100f, RoofMask)) continue;
                into.Add(new Spot(p, Heightmap.FindBiome(p)));
            }
        }

        internal static bool IsCultivated(Vector3 p)
        {
            Heightmap hmap = Heightmap.FindHeightmap(p);
            // Where no heightmap is found at a point, that point counts as not cultivated.
            return hmap != null && hmap.IsCultivated(p);
        }

        internal readonly struct Spot
        {
            public Spot(Vector3 position, Heightmap.Biome biome) { Position = position; Biome = biome; }
            public Vector3 Position { get; }
            public Heightmap.Biome Biome { get; }
        }
    }
}
