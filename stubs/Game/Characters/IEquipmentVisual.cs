// Stand-in for the game's IEquipmentVisual (an item model that picks its variant); a plain stand-in, not the real thing.
public interface IEquipmentVisual
{
    void Setup(int style);
}
