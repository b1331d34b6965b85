/*
 * Shared enums and a struct: which chest a worker uses, flag-combinable chest uses where Both
 * equals Input plus Output, result codes for logistics and navigation steps, and a position with a
 * radius.
 */
using System;
using UnityEngine;

namespace DvergrWorkers
{
    public enum ChestKind
    {
        Input = 0,
        Output = 1,
    }

    [Flags]
    public enum ChestUse
    {
        None = 0,
        Input = 1,
        Output = 2,
        Both = 3,
    }

    internal enum LogisticsResult
    {
        Moving = 0,
        Done = 1,
        Failed = 2,
    }

    internal enum NavResult
    {
        Moving = 0,
        InReach = 1,
        CloseEnough = 2,
        Failed = 3,
    }

    internal struct Occupied
    {
        public Vector3 Position;
        public float Radius;
    }
}
