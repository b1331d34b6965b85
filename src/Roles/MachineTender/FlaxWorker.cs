/*
 * Sets the machine tender up for the spinning wheel alone, giving its role and the status key
 * shown when none is found.
 */
using DvergrWorkers.Core;

namespace DvergrWorkers.Roles.MachineTender
{
    /// <summary>
    /// Tends the spinning wheel.
    /// </summary>
    public class FlaxWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Flax;

        protected override string AllowedMachines => "piece_spinningwheel";

        protected override string NoMachinesNote => "$dw_status_no_spinning_wheel";
    }
}
