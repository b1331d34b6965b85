// Stand-in for the game's Hoverable: what the hud shows when the player looks at an object.
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
