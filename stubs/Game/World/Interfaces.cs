// Stands in for the game's interfaces Hoverable, Interactable, IMonoUpdater and TextReceiver (plain stand-ins, not the real thing).
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IMonoUpdater
{
}

public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}
