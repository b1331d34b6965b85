/*
 * Sets the machine tender up for the windmill alone, with its role and the status key shown when
 * none is found.
 */
using DvergrWorkers.Core;

namespace DvergrWorkers.Roles.MachineTender
{
    /// <summary>
    /// Tends the windmill.
    /// </summary>
    public class BarleyWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Barley;

        protected override string AllowedMachines => "windmill";

        protected override string NoMachinesNote => "$dw_status_no_windmill";
    }
}
