namespace DvergrWorkers
{
    /// <summary>Blacksmith: feeds kilns, smelters and blast furnaces and takes out the charcoal and bars.</summary>
    public class BlacksmithWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Blacksmith;
        /// <summary>
        /// Machine names the base tender looks for, separated by commas.
        /// </summary>
        protected override string AllowedMachines => "charcoal_kiln,smelter,blastfurnace";
        protected override string NoMachinesNote => "No kiln, smelter or furnace nearby";
    }

    /// <summary>Barley: fills the windmill with barley and takes the flour out.</summary>
    public class BarleyWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Barley;
        /// <summary>
        /// Same tending logic as the other tenders, limited to windmills.
        /// </summary>
        protected override string AllowedMachines => "windmill";
        protected override string NoMachinesNote => "No windmill nearby";
    }

    /// <summary>Flax: feeds the spinning wheel and takes the thread off.</summary>
    public class FlaxWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Flax;
        /// <summary>
        /// Tends spinning wheels only.
        /// </summary>
        protected override string AllowedMachines => "piece_spinningwheel";
        protected override string NoMachinesNote => "No spinning wheel nearby";
    }

    /// <summary>Eitr: feeds the eitr refinery and takes the eitr out.</summary>
    public class EitrWorker : MachineTenderWorker
    {
        internal override WorkerRole Role => WorkerRoles.Eitr;
        /// <summary>
        /// Tends eitr refineries only.
        /// </summary>
        protected override string AllowedMachines => "eitrrefinery";
        protected override string NoMachinesNote => "No eitr refinery nearby";
    }
}
