// Stand-in for Valheim: the interaction interfaces (Interactable, Hoverable, IDestructible).
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface IDestructible
{
    void Damage(HitData hit);
}
