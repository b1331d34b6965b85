// Stand-in for the game's Interactable: what the player's Use (and Alt+Use) key reaches.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
