// Stand-in for the game's DestructibleType: what kind of thing a Destructible is (a tree stump, a rock...).
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
}
