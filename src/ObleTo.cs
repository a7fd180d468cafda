/*
 * Shows short-lived poison damage numbers above characters and registers the tiered settings for
 * the Drow Shadowstep ability. The floating text is one self-contained component: Show spawns it,
 * Build sets its text and style once, and Update moves, turns and fades it each frame until it
 * destroys itself. The config class creates its entries through the plugin's SyncedConfig. Its
 * four per-tier curves each expand a nine-value default table into one entry per boss tier, from
 * Base to Deep North.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_DrowPoisonFloatingText : MonoBehaviour
    {
        private static readonly Color PoisonColor = new Color(0.38f, 0.68f, 0.32f, 1f);
        private float _life;
        private const float Duration = 1.1f;
        private TextMesh _text;

        /// <summary>
        /// Nothing is shown for a missing target or an amount of zero or less. The text spawns 0.55
        /// units above the target's centre point. Any exception during creation is swallowed, so a
        /// failure only means no number appears.
        /// </summary>
        internal static void Show(Character target, float amount, bool precise)
        {
            if (target == null || amount <= 0f) return;
            try
            {
                Vector3 pos = target.GetCenterPoint() + Vector3.up * 0.55f;
                GameObject go = new GameObject("LNE_DrowPoisonFloatingText");
                go.transform.position = pos;
                LNE_DrowPoisonFloatingText text = go.AddComponent<LNE_DrowPoisonFloatingText>();
                text.Build(amount, precise);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The amount is rounded for display, so 12.6 shows as "☠ 13". A precise hit appends the
        /// localized PRECISO label, with English PRECISE as the fallback.
        /// </summary>
        private void Build(float amount, bool precise)
        {
            _text = gameObject.AddComponent<TextMesh>();
            _text.text = precise
                ? "☠ " + Mathf.RoundToInt(amount) + "  " + LNE_DrowPoisonSystem.T("PRECISO", LNE_Localization.English("PRECISE"))
                : "☠ " + Mathf.RoundToInt(amount);
            _text.anchor = TextAnchor.MiddleCenter;
            _text.alignment = TextAlignment.Center;
            _text.fontSize = 34;
            _text.characterSize = 0.045f;
            _text.color = PoisonColor;
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (renderer != null) renderer.sortingOrder = 3200;
        }

        /// <summary>
        /// Each frame the text rises 0.42 units per second, so it climbs about 0.46 units over its
        /// 1.1-second life.
        /// </summary>
        private void Update()
        {
            _life += Time.deltaTime;
            transform.position += Vector3.up * (0.42f * Time.deltaTime);
            Camera cam = Camera.main;
            if (cam != null)
            {
                // The look direction points from the camera to the text, so the mesh faces away
                // from the camera and reads the right way round.
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
            }
            if (_text != null)
            {
                // Alpha falls linearly from 1 to 0 over Duration. At 0.55 seconds the alpha is
                // 0.5.
                float fade = 1f - Mathf.Clamp01(_life / Duration);
                Color c = PoisonColor;
                c.a = fade;
                _text.color = c;
            }
            if (_life >= Duration) Destroy(gameObject);
        }
    }

    /// <summary>
    /// Each Def array holds nine values, indexed by tier 0 to 8 to match TierName. The entry fields
    /// stay null until Init has run.
    /// </summary>
    internal static class LNE_DrowShadowConfig
    {
        internal static readonly float[] DefRange = { 10f, 10f, 11f, 12f, 13f, 14f, 15f, 16f, 18f };
        internal static readonly float[] DefCooldown = { 20f, 19f, 18f, 17f, 15f, 14f, 13f, 12f, 10f };
        internal static readonly float[] DefAmbush = { 0.25f, 0.30f, 0.35f, 0.40f, 0.45f, 0.50f, 0.60f, 0.70f, 0.80f };
        internal static readonly float[] DefVeil = { 0f, 0f, 0f, 1f, 1.5f, 2f, 2f, 2.5f, 3f };

        internal const string Group = "Race Special - Drow Shadowstep";
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<int> UnlockTier;
        internal static ConfigEntry<float> StaminaCost;
        internal static ConfigEntry<float> AmbushWindow;
        internal static ConfigEntry<float>[] Range;
        internal static ConfigEntry<float>[] Cooldown;
        internal static ConfigEntry<float>[] Ambush;
        internal static ConfigEntry<float>[] Veil;
        internal static ConfigEntry<float> VeilNotice;

        /// <summary>
        /// Only tiers 0 to 8 have a name, and any other value throws. Curve passes only indices
        /// below the default array length, which is nine for every table.
        /// </summary>
        private static string TierName(int tier) => "Tier " + tier + " " + new[] { "Base", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Deep North" }[tier];

        /// <summary>
        /// Every float entry is synced and limited to the given min and max through
        /// AcceptableValueRange.
        /// </summary>
        private static ConfigEntry<float> Float(ObleToPlugin plugin, string name, float value, float min, float max, string description) =>
            plugin.SyncedConfig(Group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)), true);

        private static ConfigEntry<float>[] Curve(ObleToPlugin plugin, string name, float[] defaults, float min, float max, string description)
        {
            ConfigEntry<float>[] items = new ConfigEntry<float>[defaults.Length];
            // This builds one key per tier, such as "Tier 3 Bonemass - Shadowstep Range", each
            // with its own default from the table.
            for (int i = 0; i < defaults.Length; i++) items[i] = Float(plugin, TierName(i) + " - " + name, defaults[i], min, max, description);
            return items;
        }

        internal static void Init(ObleToPlugin plugin)
        {
            Enabled = plugin.SyncedConfig(Group, "Enable Shadowstep", true, "Drow ability: step through the shadows behind the enemy you aim at, leaving a trail of dark mist.", true);
            Key = plugin.SyncedConfig(Group, "Shadowstep Key", new KeyboardShortcut(KeyCode.H), "Local key for Shadowstep.", false);
            // The unlock tier is bounded to 0 to 8, which is the same range as the curve indices.
            UnlockTier = plugin.SyncedConfig(Group, "Shadowstep Unlock Tier", 0, new ConfigDescription("Personal boss tier required: 0 = from the start, 1 = Eikthyr ... 8 = Deep North.", new AcceptableValueRange<int>(0, 8)), true);
            StaminaCost = Float(plugin, "Shadowstep Stamina Cost", 15f, 0f, 200f, "Stamina used by each step.");
            AmbushWindow = Float(plugin, "Shadowstep Ambush Window", 2.5f, 0.1f, 20f, "Seconds after arriving during which your first hit gets the ambush bonus.");
            VeilNotice = Float(plugin, "Shadowstep Veil Notice Radius", 1f, 0f, 10f, "Metres. While veiled, monsters this close still see you.");
            Range = Curve(plugin, "Shadowstep Range", DefRange, 3f, 60f, "Metres: maximum distance to the enemy you step behind.");
            Cooldown = Curve(plugin, "Shadowstep Cooldown", DefCooldown, 1f, 300f, "Seconds.");
            Ambush = Curve(plugin, "Shadowstep Ambush Bonus", DefAmbush, 0f, 5f, "Extra damage of the first hit after arriving (0.3 = +30%).");
            Veil = Curve(plugin, "Shadowstep Veil Seconds", DefVeil, 0f, 15f, "Seconds monsters lose you after you arrive (0 = none).");
        }
    }
}
