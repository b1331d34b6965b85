using DvergrWorkers.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Roles.TreeFarmer
{
    // The piece of a Tree Farmer's survey that varies with where his Job Area is:
    // where ground is flat enough, clear enough and not under a roof for a new
    // tree.
    //
    // One spot per grid cell, jittered inside it, on a 2 m grid.
    internal sealed class GroundSurvey : AreaSurvey<GroundSurvey.Spot>
    {
        /// <summary>
        /// Small objects and non-solid pieces block the space around a tree, but only solid ones
        /// count as a roof.
        /// </summary>
        private static readonly int SpaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        private static readonly int RoofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        private static readonly int TerrainMask = LayerMask.GetMask("terrain");

        // The quirks of the 60-second cache live once, in AreaSurvey.
        protected override float GridStep => 2f;

        protected override float MaxAge => 60f;

        // Ground must stand at least this far above the water level.
        private const float MinWaterClearance = 0.5f;

        // New trees keep this far from cultivated ground.
        private const float FarmlandClearance = 2.5f;

        // Free room around a new tree, and the least upward slope normal the
        // ground may have.
        private const float MinRoom = 0.8f;
        private float _clearance;
        public void Refresh(Vector3 home, float radius, float maxDistance, float clearance)
        {
            // Set before RefreshIfStale because Survey reads it during the refresh.
            _clearance = clearance;
            RefreshIfStale(home, radius, maxDistance, clearance);
        }

        // Picks a jittered point in the cell and keeps it when the ground there
        // is dry, unpaved, away from farmland, free of pieces, flat, open and
        // not under a roof.
        protected override void Survey(Vector3 gridPoint, List<Spot> into)
        {
            // A jitter of up to 0.6 m on a 2 m grid keeps spots from neighbouring cells at least
            // 0.8 m apart along an axis.
            var p = new Vector3(
                gridPoint.x + UnityEngine.Random.Range(-0.6f, 0.6f),
                0f,
                gridPoint.z + UnityEngine.Random.Range(-0.6f, 0.6f));
            // MaxDistance is measured horizontally from Home.
            if (Utils.DistanceXZ(p, Home) > MaxDistance) return;

            p.y = ZoneSystem.instance.GetGroundHeight(p);
            var heightmap = Heightmap.FindHeightmap(p);

            // Without a heightmap, the paint, biome and dirt checks cannot run.
            if (heightmap == null) return;
            // Example: with the water level at 30, the ground must stand above 30.5.
            if (p.y <= ZoneSystem.instance.m_waterLevel + MinWaterClearance) return;

            // Paved ground is skipped. The whole ground is reconsidered every
            // 60 seconds, so a cell whose paving is gone is back in the survey.
            if (heightmap.GetPaintMask(p).b > 0.3f) return;

            // Cultivated ground and its surroundings are left to the farmers.
            if (NearFarmland(p)) return;

            if (Physics.CheckSphere(p, _clearance, PieceMask)) return;

            if (!FlatEnough(p)) return;
            // The sphere is raised 0.2 m so it starts just above the ground.
            if (Physics.CheckSphere(p + Vector3.up * 0.2f, MinRoom, SpaceMask)) return;
            // Any solid hit within 100 m straight up rejects the spot.
            if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, 100f, RoofMask)) return;

            into.Add(new Spot(p, Heightmap.FindBiome(p), HasDirt(heightmap, p)));
        }

        // What would stop a tree going in at p now: a path laid since the cell
        // was scanned, or something standing in the space. Checked at the
        // moment of the plant as well as once a minute.
        public static bool StillClear(Vector3 p, float room)
        {
            if (NearPaved(p, room)) return false;
            // The margin adds 0.3 m: with room 0.8, the sphere radius is 1.1 m.
            return !Physics.CheckSphere(p + Vector3.up * 0.2f, room + 0.3f, SpaceMask);
        }

        // In the Ashlands, sparse vegetation counts as dirt; elsewhere, enough
        // vegetation does.
        private static bool HasDirt(Heightmap heightmap, Vector3 p)
        {
            var vegetation = heightmap.GetVegetationMask(p);
            return heightmap.GetBiome(p) == Heightmap.Biome.AshLands
                ? vegetation <= 0.1f
                : vegetation >= 0.25f;
        }

        // The terrain under p must be hit and face upward enough.
        private static bool FlatEnough(Vector3 p)
        {
            // The ray starts 2 m above p and reaches 4 m below it. A normal.y of at least 0.8
            // allows slopes up to about 37 degrees.
            return Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out var hit, 6f, TerrainMask)
                && hit.normal.y >= MinRoom;
        }

        // Paint at the four points room away from p.
        private static bool NearPaved(Vector3 p, float room)
        {
            return Paved(p + Vector3.right * room) || Paved(p + Vector3.left * room)
                || Paved(p + Vector3.forward * room) || Paved(p + Vector3.back * room);
        }

        private static bool Paved(Vector3 p)
        {
            var heightmap = Heightmap.FindHeightmap(p);
            return heightmap != null && heightmap.GetPaintMask(p).b > 0.3f;
        }

        private static bool NearFarmland(Vector3 p)
        {
            // The spot itself and four points 2.5 m out along the axes are sampled; diagonals are
            // not.
            return Cultivated(p) || Cultivated(p + Vector3.right * FarmlandClearance)
                || Cultivated(p + Vector3.left * FarmlandClearance)
                || Cultivated(p + Vector3.forward * FarmlandClearance)
                || Cultivated(p + Vector3.back * FarmlandClearance);
        }

        private static bool Cultivated(Vector3 p)
        {
            var heightmap = Heightmap.FindHeightmap(p);
            return heightmap != null && heightmap.IsCultivated(p);
        }

        internal readonly struct Spot
        {
            public Spot(Vector3 position, Heightmap.Biome biome, bool dirt)
            {
                Position = position;
                Biome = biome;
                Dirt = dirt;
            }

            public Vector3 Position { get; }
            public Heightmap.Biome Biome { get; }
            public bool Dirt { get; }
        }
    }
}
