// Stand-in for Jotunn's configuration types: a piece's settings, its requirements, and the admin-only mark.
namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    /// <summary>A config entry's tag: with IsAdminOnly the server's value is enforced on its clients.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
