/*
 * Adds a targeted teleport ability for the local player. A Harmony postfix on Player.Update
 * refreshes a HUD icon every frame, and when the configured key is pressed and no menu has focus
 * it runs TryStep. TryStep checks the unlock tier, the cooldown and the player's state, picks an
 * enemy with a sphere cast from the camera, checks stamina, and searches for standing room behind
 * the target. It then moves the player and starts the cooldown, the ambush window and an optional
 * veil. Static timers are shared by the step, the HUD and a Character.Damage prefix that
 * strengthens one hit. The veil deadline is stored in the player's ZDO, where a MonsterAI postfix
 * reads it. Effects play locally, and a semicolon-separated payload goes through a per-player
 * relay so other peers replay them.
 */
using System;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    // Drows -primer poder: PASO DE SOMBRA. Te funde y sales a la espalda del enemigo que apuntas.
    // Donde estabas queda una estela de niebla oscura, y donde apareces otra, y el primer golpe que
    // le des es una emboscada pegando fuerte.
    // Subir el nivel es mas de lo mismo -alcance, recarga, emboscada y, desde Bonemass, velo-.
    // Tecla y coste de aguante van por configuracion.
    // Solo en partida, y solo si el jugador es Drow.
    internal static class LNE_DrowShadowstep
    {
        // Red RPC entre peers solo para la niebla que se ve.
        internal const string RpcFx = "LNE_Drow_Shadowstep_V1";
        /// <summary>
        /// Played through LNE_BundleSfx at both the departure and the arrival point.
        /// </summary>
        internal const string SoundName = "LNE_DrowShadowstepSfx";
        /// <summary>
        /// ZDO key for the absolute network time at which the veil ends; a stable hash gives the
        /// same key on every peer.
        /// </summary>
        static readonly int VeilHash = StringExtensionMethods.GetStableHashCode("LNE_DrowVeilUntil");

        // La niebla, en tono nuestro.
        internal static readonly Color Mist = new Color(0.10f, 0.03f, 0.15f, 0.70f);
        internal static readonly Color MistDeep = new Color(0.03f, 0.01f, 0.05f, 0.82f);
        internal static readonly Color Violet = new Color(0.60f, 0.24f, 0.98f, 1f);
        /// <summary>
        /// Time.time at which the ability is usable again. It uses local Time.time, so it only has
        /// meaning on this client.
        /// </summary>
        static float _readyAt;
        /// <summary>
        /// Length of the last cooldown, kept so the HUD can turn the remaining time into a fill
        /// fraction.
        /// </summary>
        static float _cooldown;
        /// <summary>
        /// Time.time deadline for the ambush bonus; AmbushPatch sets it to 0 once the bonus is
        /// spent.
        /// </summary>
        static float _ambushUntil;
        /// <summary>
        /// Layer masks built lazily by Masks(); a zero _charMask means they have not been built
        /// yet.
        /// </summary>
        static int _charMask;
        static int _groundMask;
        static int _blockMask;

        // Ícono del HUD.
        static GameObject _hud;
        /// <summary>
        /// Widgets are created once by EnsureHud and then updated in place every frame.
        /// </summary>
        static Image _hudIcon;
        static Image _hudOverlay;
        static Text _hudTimer;
        static Text _hudKey;

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        static bool Enabled => LNE_DrowShadowConfig.Enabled == null || LNE_DrowShadowConfig.Enabled.Value;

        // La curva va por el nivel de jefe del Drow: cada uno los mejora un poco en todo.
        static float Curve(ConfigEntry<float>[] entries, float[] defaults, int tier)
        {
            // Clamps the tier to the defaults array, so tier 12 with nine defaults reads index 8.
            // A shorter config array or a null slot falls back to the default at that index.
            tier = Mathf.Clamp(tier, 0, defaults.Length - 1);
            return entries != null && tier < entries.Length && entries[tier] != null ? entries[tier].Value : defaults[tier];
        }
        static float Cfg(ConfigEntry<float> entry, float fallback) => entry != null ? entry.Value : fallback;
        internal static float RangeAt(int tier) => Curve(LNE_DrowShadowConfig.Range, LNE_DrowShadowConfig.DefRange, tier);
        internal static float CooldownAt(int tier) => Curve(LNE_DrowShadowConfig.Cooldown, LNE_DrowShadowConfig.DefCooldown, tier);
        internal static float AmbushAt(int tier) => Curve(LNE_DrowShadowConfig.Ambush, LNE_DrowShadowConfig.DefAmbush, tier);
        internal static float VeilAt(int tier) => Curve(LNE_DrowShadowConfig.Veil, LNE_DrowShadowConfig.DefVeil, tier);
        /// <summary>
        /// With no config entry the unlock tier is 0, so any tier of 0 or more passes the check in
        /// TryStep.
        /// </summary>
        static int UnlockTier => LNE_DrowShadowConfig.UnlockTier != null ? LNE_DrowShadowConfig.UnlockTier.Value : 0;

        static string T(string es, string en) => LNE_DrowPoisonSystem.T(es, en);

        /// <summary>
        /// Reads the stored deadline and compares it with ZNet network time, the same clock SetVeil
        /// writes with. An unset value of 0, an invalid view or any exception reads as not veiled.
        /// </summary>
        static bool Veiled(Player player)
        {
            try
            {
                if (player.m_nview == null || !player.m_nview.IsValid() || ZNet.instance == null) return false;
                float until = player.m_nview.GetZDO().GetFloat(VeilHash, 0f);
                return until > 0f && ZNet.instance.GetTimeSeconds() < until;
            }
            catch { return false; }
        }
        static void SetVeil(Player player, float seconds)
        {
            try
            {
                // Only the owner of the ZDO writes; any other caller returns silently.
                if (player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner() || ZNet.instance == null) return;
                // Stores an absolute time: at network time 1000 with a 3 s veil, 1003 is written.
                player.m_nview.GetZDO().Set(VeilHash, (float)(ZNet.instance.GetTimeSeconds() + seconds));
            }
            catch { }
        }

        static void UpdateLocal(Player player)
        {
            // The tier is only queried while the HUD is shown; otherwise it stays 0.
            bool hud = Enabled && !player.IsDead() && LNE_DrowPoisonSystem.IsDrow(player);
            int tier = hud ? LNE_DrowPoisonSystem.GetBossTier(player) : 0;
            UpdateHud(hud, tier);

            // The HUD is updated before the key check so it stays current on frames without a
            // press.
            if (!hud || !KeyPressed() || InputBlocked()) return;
            TryStep(player, tier);
        }

        static bool KeyPressed()
        {
            ConfigEntry<KeyboardShortcut> entry = LNE_DrowShadowConfig.Key;
            // Without a config entry it falls back to H through GetKeyDown, so holding the key
            // triggers only once.
            return entry != null ? entry.Value.IsDown() : Input.GetKeyDown(KeyCode.H);
        }

        static bool InputBlocked()
        {
            // Each check has its own try, so one that throws does not stop the others; any open
            // chat, console, menu or inventory blocks the key.
            try { if (Chat.instance != null && Chat.instance.HasFocus()) return true; } catch { }
            try { if (Console.IsVisible()) return true; } catch { }
            try { if (Menu.IsVisible()) return true; } catch { }
            try { if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true; } catch { }
            return false;
        }

        static void Center(Player player, string es, string en) => player.Message(MessageHud.MessageType.Center, T(es, en));

        // Cadena -buscar el enemigo, caber detrás, fundirse y salir a su espalda- ocurre entera aquí.
        static void TryStep(Player player, int tier)
        {
            // Checks run in order: unlock, cooldown, state, target, stamina, spot. Each failure
            // shows a centre message and returns before stamina or cooldown is spent.
            int unlock = UnlockTier;
            if (tier < unlock)
            {
                Center(player,
                    "Paso de sombra se desbloquea con " + BossName(unlock, true) + ".",
                    "Shadowstep unlocks with " + BossName(unlock, false) + ".");
                return;
            }
            if (Time.time < _readyAt)
            {
                // Rounds up, so 0.3 s left shows as 1 s and 10.2 s shows as 11 s.
                int sec = Mathf.CeilToInt(_readyAt - Time.time);
                Center(player, "Paso de sombra en recarga: " + sec + " s.", "Shadowstep cooldown: " + sec + " s.");
                return;
            }
            try
            {
                // An exception during these state checks is swallowed, and the step goes on.
                if (player.IsAttached() || player.IsSwimming() || player.InPlaceMode() || player.IsTeleporting() || player.IsEncumbered())
                {
                    Center(player, "Ahora no puedes fundirte en la sombra.", "You cannot step through the shadows right now.");
                    return;
                }
            }
            catch { }

            float range = RangeAt(tier);
            Character target = Aim(player, range);
            if (target == null)
            {
                Center(player,
                    "Apunta a un enemigo a menos de " + Mathf.RoundToInt(range) + " m.",
                    "Aim at an enemy within " + Mathf.RoundToInt(range) + " m.");
                return;
            }

            // Missing config means 15, and a negative value becomes 0. At 0 both the check and the
            // spend are skipped.
            float cost = Mathf.Max(0f, Cfg(LNE_DrowShadowConfig.StaminaCost, 15f));
            if (cost > 0f && !player.HaveStamina(cost))
            {
                try { if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash(); } catch { }
                Center(player, "Te falta aguante.", "Not enough stamina.");
                return;
            }
            // Stamina is checked before the spot search but only spent after a spot is found.
            if (!FindSpotBehind(player, target, out Vector3 spot, out Quaternion facing))
            {
                Center(player, "No hay espacio en la sombra de ese enemigo.", "There is no room in that enemy's shadow.");
                return;
            }

            // The position is captured before Teleport moves the player; it feeds the effects and
            // the payload.
            Vector3 from = player.transform.position;
            if (cost > 0f) player.UseStamina(cost);
            Teleport(player, spot, facing);

            // The cooldown has a floor of 0.5 s, and _cooldown also drives the HUD fill.
            _cooldown = Mathf.Max(0.5f, CooldownAt(tier));
            _readyAt = Time.time + _cooldown;
            // The ambush window defaults to 2.5 s with a floor of 0.1 s.
            _ambushUntil = Time.time + Mathf.Max(0.1f, Cfg(LNE_DrowShadowConfig.AmbushWindow, 2.5f));
            float veil = VeilAt(tier);
            // Tiers whose veil is 0 leave the ZDO untouched.
            if (veil > 0f) SetVeil(player, veil);
            Play(from, spot);
            // Builds "S;x;y;z;x;y;z", seven fields, which matches the length and tag check in
            // Receive.
            Send(player, "S;" + V(from) + ";" + V(spot));
        }

        // Nombres para un mensaje.
        static string BossName(int tier, bool spanish)
        {
            // Indexed by tier 0 to 8; the clamp keeps any other tier inside these arrays.
            string[] es = { "el inicio", "Eikthyr", "el Anciano", "Bonemass", "Moder", "Yagluth", "la Reina", "Fader", "el Norte Profundo" };
            string[] en = { "the start", "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader", "the Deep North" };
            tier = Mathf.Clamp(tier, 0, 8);
            return spanish ? es[tier] : en[tier];
        }

        static void Masks()
        {
            // Built once; the check depends on the character mask never being 0 after the first
            // build.
            if (_charMask != 0) return;
            // World layers are included so the cast also hits walls and ground, which lets Aim
            // stop at an obstruction.
            _charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox", "Default", "static_solid", "terrain", "piece");
            _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle", "Default_small");
            _blockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        }

        // Desde la cámara, en la dirección de la mirada, con máscara de capas.
        static Character Aim(Player player, float range)
        {
            Masks();
            try
            {
                GameCamera camera = GameCamera.instance;
                Vector3 eye = camera != null ? camera.transform.position : player.GetEyePoint();
                Vector3 look = camera != null ? camera.transform.forward : player.GetLookDir();
                // The cast starts at the camera and reaches range + 10 m; the real range is
                // measured from the player's position below.
                RaycastHit[] hits = Physics.SphereCastAll(eye, 0.6f, look, range + 10f, _charMask, QueryTriggerInteraction.Ignore);
                // SphereCastAll returns hits in no set order, so they are sorted nearest first.
                Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
                foreach (RaycastHit hit in hits)
                {
                    // Skips colliders belonging to the player.
                    if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform)) continue;
                    Character c = hit.collider.GetComponentInParent<Character>();
                    // A non-character hit within 2 m is ignored. Beyond 2 m it counts as an
                    // obstruction and ends the search with no target.
                    if (c == null) { if (hit.distance > 2f) break; continue; }
                    if (c == player || c.IsDead()) continue;
                    // The first living character decides the result. If it is not an enemy, or is
                    // beyond range from the player, the result is null and nothing behind it is
                    // considered. With range 12, an enemy 15 m away gives null.
                    if (!IsEnemy(player, c) || Vector3.Distance(c.transform.position, player.transform.position) > range) return null;
                    // Line of sight runs from the player's eye to the target's centre over world
                    // layers only; a wall in between gives null.
                    if (Physics.Linecast(player.GetEyePoint(), c.GetCenterPoint(), _blockMask, QueryTriggerInteraction.Ignore)) return null;
                    return c;
                }
            }
            catch { }
            return null;
        }

        static bool IsEnemy(Player player, Character target)
        {
            // Dead or tamed characters are never enemies.
            if (target == null || target == player || target.IsDead()) return false;
            try { if (target.IsTamed()) return false; } catch { }
            Player otherPlayer = target as Player;
            if (otherPlayer != null)
            {
                // Another player counts only when both have PvP enabled.
                try { return player.IsPVPEnabled() && otherPlayer.IsPVPEnabled(); } catch { return false; }
            }
            // For other creatures BaseAI decides; if that throws, the creature is treated as an
            // enemy.
            try { return BaseAI.IsEnemy(target, player); } catch { return true; }
        }

        // Detrás es opuesto a su frente; si no se puede, en la línea desde el jugador hacia él.
        // Se prueban varios ángulos hasta hallar suelo y espacio libre.
        static bool FindSpotBehind(Player player, Character target, out Vector3 spot, out Quaternion facing)
        {
            Masks();
            Vector3 tpos = target.transform.position;
            // Behind means opposite the target's facing, flattened onto the horizontal plane.
            Vector3 dir = -target.transform.forward;
            dir.y = 0f;
            // If the facing is almost vertical, it uses the direction from the player to the
            // target, which is the far side of the target.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = tpos - player.transform.position;
                dir.y = 0f;
            }
            // If that direction is also degenerate, it falls back to world forward.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;

            // Standoff distance: a radius of 0.5 gives 1.35 m, and a radius of 5 is clamped to 3,
            // giving 3.85 m.
            float gap = Mathf.Clamp(target.GetRadius(), 0.3f, 3f) + 0.85f;
            // Eye point for the visibility check: half the target's height, kept between 0.4 and
            // 1.2 m above its feet.
            Vector3 eye = tpos + Vector3.up * Mathf.Clamp(target.GetHeight() * 0.5f, 0.4f, 1.2f);
            // Straight behind is tried first, then wider angles alternating left and right. At 110
            // degrees a spot is 70 degrees off the target's front, and directly in front is never
            // tried.
            float[] angles = { 0f, 35f, -35f, 70f, -70f, 110f, -110f };
            foreach (float angle in angles)
            {
                Vector3 side = Quaternion.Euler(0f, angle, 0f) * dir;
                Vector3 origin = tpos + side * gap;
                // The ray starts 1.8 m above the target's feet and runs 5 m down, so it finds
                // ground from 1.8 m above to 3.2 m below them.
                if (!Physics.Raycast(new Vector3(origin.x, tpos.y + 1.8f, origin.z), Vector3.down, out RaycastHit hit, 5f, _groundMask, QueryTriggerInteraction.Ignore)) continue;
                Vector3 ground = hit.point;
                // Rejects ground more than 2.2 m above or below the target.
                if (Mathf.Abs(ground.y - tpos.y) > 2.2f) continue;
                // A capsule from 0.6 to 1.6 m above the ground with radius 0.36 must be clear of
                // world geometry. Characters are not in this mask, so the target does not block
                // its own spot.
                if (Physics.CheckCapsule(ground + Vector3.up * 0.6f, ground + Vector3.up * 1.6f, 0.36f, _blockMask, QueryTriggerInteraction.Ignore)) continue;
                // The target's eye point must see 1 m above the spot, so no wall may separate
                // them.
                if (Physics.Linecast(eye, ground + Vector3.up * 1f, _blockMask, QueryTriggerInteraction.Ignore)) continue;
                Vector3 face = tpos - ground;
                face.y = 0f;
                spot = ground;
                // Faces the target. If the spot sits directly under it horizontally, -side is
                // used, which also points back toward the target.
                facing = Quaternion.LookRotation(face.sqrMagnitude > 0.0001f ? face.normalized : -side);
                return true;
            }
            spot = Vector3.zero;
            facing = Quaternion.identity;
            return false;
        }

        // Se reposiciona el transform, la mirada y el cuerpo físico, para que no vuelva al origen.
        static void Teleport(Player player, Vector3 spot, Quaternion facing)
        {
            player.transform.position = spot;
            player.transform.rotation = facing;

            // Each assignment has its own try, so one failing member does not stop the rest.
            try { player.m_lookYaw = facing; } catch { }
            try { player.SetLookDir(facing * Vector3.forward, 0f); } catch { }

            // La altura de la caída cuenta desde donde aterrizas, no desde donde saliste.
            try { player.m_maxAirAltitude = spot.y; } catch { }

            Rigidbody body = player.m_body;
            if (body != null)
            {
                body.position = spot;
                body.rotation = facing;
                // Zeroing the velocity keeps momentum from before the step from carrying the
                // player past the spot.
                body.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point, so a comma never gets mixed into the
        /// ';'-separated fields. (1.5, -2, 10.12345) becomes "1.5;-2;10.123".
        /// </summary>
        static string V(Vector3 v) => v.x.ToString("0.###", CultureInfo.InvariantCulture) + ";" + v.y.ToString("0.###", CultureInfo.InvariantCulture) + ";" + v.z.ToString("0.###", CultureInfo.InvariantCulture);

        static float P(string[] p, int i)
        {
            // A missing or unparsable field reads as 0.
            return i < p.Length && float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }

        static void Play(Vector3 from, Vector3 to)
        {
            // A failing visual effect is logged rather than thrown, so the sounds still play.
            try { LNE_DrowShadowVfx.Step(from, to); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Drow] Niebla: " + ex.Message); }
            LNE_BundleSfx.Play(SoundName, from, 1.00f, 2f, 28f);
            LNE_BundleSfx.Play(SoundName, to, 1.00f, 2f, 28f);
        }

        internal static void Receive(Player sender, string payload)
        {
            // The local player's own payload is ignored because TryStep already played its
            // effects.
            if (sender == null || sender == Player.m_localPlayer || string.IsNullOrEmpty(payload)) return;
            string[] p = payload.Split(';');
            // Only payloads tagged S with at least seven fields are played; anything else is
            // dropped.
            if (p.Length >= 7 && p[0] == "S") Play(new Vector3(P(p, 1), P(p, 2), P(p, 3)), new Vector3(P(p, 4), P(p, 5), P(p, 6)));
        }

        static void EnsureRelay(Player player)
        {
            // Adds the relay at most once per player; this runs from both Awake and every Update.
            if (player != null && player.GetComponent<LNE_DrowShadowRelay>() == null) player.gameObject.AddComponent<LNE_DrowShadowRelay>();
        }
        static void Send(Player player, string payload)
        {
            LNE_DrowShadowRelay r = player != null ? player.GetComponent<LNE_DrowShadowRelay>() : null;
            // Without a relay nothing is sent.
            if (r != null) r.Send(payload);
        }

        // Ícono con velo que se recarga y número de segundos.
        static void UpdateHud(bool visible, int tier)
        {
            // Hides an existing HUD while the ability is unavailable or there is no Hud.
            if (!visible || Hud.instance == null)
            {
                if (_hud != null && _hud.activeSelf) _hud.SetActive(false);
                return;
            }
            EnsureHud();
            if (_hud == null) return;
            if (!_hud.activeSelf) _hud.SetActive(true);

            bool locked = tier < UnlockTier;
            float remaining = Mathf.Max(0f, _readyAt - Time.time);
            // Locked shows a full overlay. With an 8 s cooldown and 2 s left the fill is 0.25. The
            // 0.1 floor avoids dividing by zero before any step has set _cooldown.
            _hudOverlay.fillAmount = locked ? 1f : (remaining > 0f ? Mathf.Clamp01(remaining / Mathf.Max(0.1f, _cooldown)) : 0f);
            // The timer shows "?" while locked, whole seconds rounded up while cooling down, and
            // nothing when ready.
            _hudTimer.text = locked ? "?" : (remaining > 0.01f ? Mathf.CeilToInt(remaining).ToString() : string.Empty);
            _hudIcon.color = locked || remaining > 0.01f ? new Color(0.55f, 0.50f, 0.60f, 0.85f) : Color.white;
            string key = KeyLabel();
            // The text is only reassigned when the key label changes.
            if (_hudKey.text != key) _hudKey.text = key;
        }

        static string KeyLabel()
        {
            KeyCode code = LNE_DrowShadowConfig.Key != null ? LNE_DrowShadowConfig.Key.Value.MainKey : KeyCode.H;
            if (code == KeyCode.None) return "-";
            string raw = code.ToString();
            // Removes the "Alpha" prefix, so Alpha3 shows as "3".
            return raw.StartsWith("Alpha", StringComparison.Ordinal) ? raw.Substring(5) : raw;
        }

        static void EnsureHud()
        {
            // Built once, under the Hud transform.
            if (_hud != null || Hud.instance == null) return;

            _hud = new GameObject("LNE_DrowShadowstepHUD");
            _hud.transform.SetParent(Hud.instance.transform, false);
            RectTransform root = _hud.AddComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(52f, 52f);
            // Anchored at the bottom-left corner of the Hud: a 52 px square offset by (193, 88).
            root.anchoredPosition = new Vector2(193f, 88f);

            GameObject iconObject = Stretch(_hud.transform, "Icon");
            _hudIcon = iconObject.AddComponent<Image>();
            _hudIcon.raycastTarget = false;
            _hudIcon.preserveAspect = true;
            // Uses the embedded icon if it loads, otherwise the sprite from LNE_DrowShadowVfx.
            _hudIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite("LNE_DrowShadowstepIcon.png") ?? LNE_DrowShadowVfx.IconSprite();

            _hudOverlay = Stretch(_hud.transform, "Cooldown").AddComponent<Image>();
            _hudOverlay.raycastTarget = false;
            _hudOverlay.color = new Color(0f, 0f, 0f, 0.70f);
            // A radial overlay that starts at the top and runs counter-clockwise; UpdateHud sets
            // its fillAmount each frame.
            _hudOverlay.type = Image.Type.Filled;
            _hudOverlay.fillMethod = Image.FillMethod.Radial360;
            _hudOverlay.fillOrigin = (int)Image.Origin360.Top;
            _hudOverlay.fillClockwise = false;
            _hudOverlay.fillAmount = 0f;

            GameObject timer = Stretch(_hud.transform, "Timer");
            _hudTimer = timer.AddComponent<Text>();
            _hudTimer.raycastTarget = false;
            _hudTimer.alignment = TextAnchor.MiddleCenter;
            _hudTimer.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _hudTimer.fontSize = 20;
            _hudTimer.fontStyle = FontStyle.Bold;
            _hudTimer.color = Color.white;
            Outline timerShadow = timer.AddComponent<Outline>();
            timerShadow.effectColor = new Color(0f, 0f, 0f, 0.92f);
            timerShadow.effectDistance = new Vector2(1f, -1f);

            // Key badge in the bottom-right corner: 57% to 100% of the width and the bottom 38% of
            // the height.
            GameObject badge = new GameObject("KeyBadge");
            badge.transform.SetParent(_hud.transform, false);
            RectTransform badgeRect = badge.AddComponent<RectTransform>();
            badgeRect.anchorMin = new Vector2(0.57f, 0f);
            badgeRect.anchorMax = new Vector2(1f, 0.38f);
            badgeRect.offsetMin = Vector2.zero;
            badgeRect.offsetMax = Vector2.zero;
            Image badgeImage = badge.AddComponent<Image>();
            badgeImage.raycastTarget = false;
            badgeImage.color = new Color(0f, 0f, 0f, 0.76f);
            GameObject keyObject = Stretch(badge.transform, "Key");
            _hudKey = keyObject.AddComponent<Text>();
            _hudKey.raycastTarget = false;
            _hudKey.alignment = TextAnchor.MiddleCenter;
            _hudKey.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _hudKey.fontSize = 13;
            _hudKey.fontStyle = FontStyle.Bold;
            _hudKey.color = Color.white;
            _hudKey.text = KeyLabel();
            Outline keyShadow = keyObject.AddComponent<Outline>();
            keyShadow.effectColor = new Color(0f, 0f, 0f, 0.92f);
            keyShadow.effectDistance = new Vector2(1f, -1f);

            // Starts inactive; UpdateHud turns it on when it should be visible.
            _hud.SetActive(false);
        }

        /// <summary>
        /// Creates a child whose rect fills its parent completely.
        /// </summary>
        static GameObject Stretch(Transform parent, string name)
        {
            GameObject item = new GameObject(name);
            item.transform.SetParent(parent, false);
            RectTransform rect = item.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return item;
        }

        // Texto del compendio del Drow, en español o en inglés.
        internal static string CompendiumText(Player player, int tier, bool spanish)
        {
            // Spanish text is used as written; English goes through LNE_Localization.English.
            string Air(string es, string en) => spanish ? es : LNE_Localization.English(en);

            StringBuilder b = new StringBuilder(1400);
            int unlock = UnlockTier;

            b.AppendLine();
            b.AppendLine("<b><color=#B98CFF>" + Air("PASO DE SOMBRA", "SHADOWSTEP") + "</color></b>");
            b.AppendLine(Air(
                "Te fundes en la sombra y sales a la espalda del enemigo que apuntas. Donde estabas, en el camino y donde apareces queda una estela de niebla oscura.",
                "You melt into the shadow and come out behind the enemy you aim at. A trail of dark mist is left where you were, along the way and where you appear."));
            // The unlock note is added only while the tier is below the unlock tier.
            b.AppendLine("• " + Air("Tecla: ", "Key: ") + Ais(KeyLabel()) + " | " + Air("Aguante: ", "Stamina: ")
                + Ais(Ait(Mathf.Max(0f, Cfg(LNE_DrowShadowConfig.StaminaCost, 15f))))
                + (tier < unlock ? " | " + Air("Se desbloquea con ", "Unlocks with ") + Ais(BossName(unlock, spanish)) : ""));
            b.AppendLine("• " + Air("Ahora: alcance ", "Now: range ") + Ais(Ait(RangeAt(tier)) + " m") + Air(", recarga ", ", cooldown ") + Ais(Ait(CooldownAt(tier)) + " s")
                + Air(", primer golpe al aparecer ", ", first hit after arriving ") + Ais("+" + Mathf.RoundToInt(AmbushAt(tier) * 100f) + "%")
                + (VeilAt(tier) > 0f ? Air(", los monstruos te pierden ", ", monsters lose you for ") + Ais(Ait(VeilAt(tier)) + " s") : "") + ".");
            b.AppendLine("• " + Air("Con cada jefe: más alcance, menos recarga y una emboscada más fuerte. Desde Bonemass, al aparecer los monstruos te pierden un momento (salvo a ",
                "With every boss: more range, less cooldown and a stronger ambush. From Bonemass on, monsters lose you for a moment when you arrive (except within ")
                + Ais(Ait(Mathf.Max(0f, Cfg(LNE_DrowShadowConfig.VeilNotice, 1f))) + " m") + ").");
            // Tier 8 is the top index, so these are the maximum values from Curve.
            b.AppendLine("• " + Air("Al máximo (Norte Profundo): ", "At most (Deep North): ") + Ais(Ait(RangeAt(8)) + " m")
                + ", " + Ais(Ait(CooldownAt(8)) + " s") + ", " + Ais("+" + Mathf.RoundToInt(AmbushAt(8) * 100f) + "%")
                + ", " + Air("velo de ", "veil of ") + Ais(Ait(VeilAt(8)) + " s") + ".");
            b.AppendLine("• " + Air("Necesita suelo y espacio detrás del enemigo, y que no haya una pared entre ustedes.",
                "It needs ground and room behind the enemy, and no wall between you."));
            return b.ToString();
        }

        /// <summary>
        /// Up to two decimals: 12.5 shows as "12.5" and 10 as "10".
        /// </summary>
        static string Ait(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        internal static string Ais(string v) => "<color=#E8C8FF><b>" + v + "</b></color>";

        // ---------------- Parches.

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        static class AwakePatch
        {
            static void Postfix(Player __instance) => EnsureRelay(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class UpdatePatch
        {
            static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                // Every player, remote ones included, gets a relay; only the local player runs the
                // ability logic.
                EnsureRelay(__instance);
                if (__instance != Player.m_localPlayer) return;
                // Exceptions are logged so they do not escape into Player.Update.
                try { UpdateLocal(__instance); }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[LNE Drow] Paso de sombra: " + ex.Message); }
            }
        }

        // La emboscada refuerza el primer golpe del jugador local dentro de la ventana tras aparecer,
        // antes que la armadura. Se gasta en ese golpe.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class AmbushPatch
        {
            static void Prefix(Character __instance, HitData hit)
            {
                // Returns at once after the window ends or once the bonus is spent.
                if (hit == null || _ambushUntil <= Time.time) return;
                Player owner = hit.GetAttacker() as Player;
                // Applies only to the local player's own attacks on others, and only to hits with
                // positive damage, so zero-damage hits do not use up the bonus.
                if (owner == null || owner != Player.m_localPlayer || __instance == owner || hit.GetTotalDamage() <= 0f) return;
                // The window is cleared before the modifier is applied, so only this one hit
                // benefits.
                _ambushUntil = 0f;
                // The bonus follows the attacker's current tier; 0.5 multiplies the hit by 1.5.
                float bonus = Mathf.Max(0f, LNE_DrowShadowstep.AmbushAt(LNE_DrowPoisonSystem.GetBossTier(owner)));
                if (bonus > 0f) hit.ApplyModifier(1f + bonus);
                try { LNE_DrowShadowVfx.Ambush(hit.m_point); } catch { }
            }
        }

        // El velo hace que los monstruos pierdan al Drow, salvo de cerca.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
        static class VeilPatch
        {
            static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
            {
                // Acts only when the monster is targeting a player whose veil is still running.
                if (__instance == null || !(__instance.m_targetCreature is Player player) || !Veiled(player)) return;
                float notice = Mathf.Max(0f, LNE_DrowShadowstep.Cfg(LNE_DrowShadowConfig.VeilNotice, 1f));
                // Compares squared distances; with notice 1, a monster within 1 m keeps its
                // target.
                if ((player.transform.position - __instance.transform.position).sqrMagnitude <= notice * notice) return;
                // Both targets and the hear/see flags are cleared after each UpdateTarget, so a
                // monster that picks the player up again loses them again until the veil ends.
                __instance.m_targetCreature = null;
                __instance.m_targetStatic = null;
                canHearTarget = canSeeTarget = false;
            }
        }
    }
}
