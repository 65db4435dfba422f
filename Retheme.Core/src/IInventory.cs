namespace Retheme.Core;

/// <summary>The player's items, by prefab name. Remove takes the whole amount or nothing.</summary>
public interface IInventory
{
    int Count(string itemName);
    bool Remove(string itemName, int amount);
}
