// Stands in for the game's Trader (a merchant; plain stand-in, not the real thing): offers the items of its list whose required global
// key the world has.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public EffectList m_levelUpEffect = new EffectList();
        public EffectList m_buyPlayerEffects = new EffectList();
        public Sprite m_icon;
        public string m_name = "";
        public string m_tooltip = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public int m_incrementAmount;
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    public List<TradeItem> GetAvailableItems()
    {
        var available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
            {
                available.Add(item);
            }
        }
        return available;
    }
}
