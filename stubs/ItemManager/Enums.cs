// Stand-in for ItemManager's Configurability and CraftingTable enums; a small replacement written from the plug-in's callers, not the real library.
namespace ItemManager
{
    public enum Configurability
    {
        Disabled = 0
    }

    public enum CraftingTable
    {
        Workbench,
        Cauldron
    }
}
