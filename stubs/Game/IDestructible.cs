// Stand-in for the game's IDestructible: anything a hit can damage.
public interface IDestructible
{
    void Damage(HitData hit);
}
