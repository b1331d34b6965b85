// Stand-in for the game's LiquidType: which liquids a level query considers.
public enum LiquidType
{
    Water = 0,
    All = 10,
}
