using DvergrWorkers.Core;

namespace DvergrWorkers.Roles.MachineTender
{
    /// <summary>
    /// Tends the charcoal kilns, smelters and blast furnaces.
    /// </summary>
    public class BlacksmithWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Blacksmith;

        /// <summary>
        /// Comma-separated prefab names of the machines this role tends.
        /// </summary>
        protected override string AllowedMachines => "charcoal_kiln,smelter,blastfurnace";

        protected override string NoMachinesNote => "$dw_status_no_smelters";
    }
}
