/*
 * Tracks a frenzy resource and a capped set of marked prey for the local troll player, and draws
 * its HUD bar and world markers. BeforeHit queues a pending hit on a target and returns a bonus
 * from that target's current stacks. Confirm, called either locally or through an RPC from the
 * target's owner, consumes one pending hit, adds frenzy and adds a prey stack. Update drives
 * sweeping, healing, frenzy decay, key activation and publishing the active flag to the player's
 * ZDO. On remote copies of a player, only that published flag drives the attack speed boost and
 * the aura, and Reset clears local state whenever the player is neither live nor remotely active.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine; using UnityEngine.UI;
namespace ObleTo.Systems;
internal sealed class LNE_TrollTribalController : MonoBehaviour
{
    /// <summary>
    /// Prey keyed by target ZDO id; each entry holds at most 4 stacks, an expiry time and its
    /// screen marker.
    /// </summary>
    private readonly Dictionary<ZDOID, Prey> _prey = new Dictionary<ZDOID, Prey>();
    /// <summary>
    /// Hits announced by BeforeHit that are waiting for Confirm, keyed by target ZDO id.
    /// </summary>
    private readonly Dictionary<ZDOID, Pending> _pending = new Dictionary<ZDOID, Pending>();
    /// <summary>
    /// Scratch list reused by Sweep so entries are never removed from a dictionary while it is
    /// being enumerated.
    /// </summary>
    private readonly List<ZDOID> _remove = new List<ZDOID>();
    private static readonly int MarkerOcclusionMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    /// <summary>
    /// ZDO key through which other clients learn that this player's frenzy is running.
    /// </summary>
    private static readonly int FrenzyNetworkKey = "LNE_TrollFrenzyActive_v1".GetStableHashCode();
    /// <summary>
    /// _lastHit starts at -100 so the 8 second decay grace in TickResource has already passed at
    /// startup.
    /// </summary>
    private Player _player; private ZNetView _registered; private float _frenzy, _lastHit = -100, _activeUntil, _activeDuration, _readyAt, _nextGain, _fireUntil, _nextSweep, _healElapsed, _originalSpeed, _writtenSpeed;
    private bool _speedWritten;
    private GameObject _hud, _markers; private Image _fill; private Text _status, _preyCount, _abilityState, _abilityKey, _title; private Font _font;
    private LNE_GlyphAura _savageAura;
    /// <summary>
    /// Active also requires IsLive, so it is false on remote players; those use RemoteActive
    /// instead.
    /// </summary>
    internal bool Active => Time.time < _activeUntil && IsLive;
    internal bool RegenSuppressed => Time.time < _fireUntil || (_player && _player.GetSEMan().GetStatusEffects().Any(se => se is SE_Burning fire && fire.m_fireDamageLeft > 0));
    private bool IsLive => _player && _player == Player.m_localPlayer && !_player.IsDead() && LNE_TrollTribalSystem.IsTroll(_player);
    private void Awake() { _player = GetComponent<Player>(); Register(); }
    /// <summary>
    /// Called from Awake and again on every Update because the view may not be valid yet at Awake;
    /// the _registered check keeps the handler from being registered twice on the same view. RPC
    /// confirmations go through as not locally verified.
    /// </summary>
    private void Register() { var view = _player?.m_nview; if (view == null || !view.IsValid() || _registered == view) return; view.Register<ZDOID>("LNE_TrollTribalHit_v1", (sender, id) => Confirm(id, sender, false)); _registered = view; }

    internal void SuppressRegeneration() => _fireUntil = Time.time + LNE_TrollTribalConfig.FirePause.Value;
    internal float BeforeHit(Character target)
    {
        if (!IsLive || target.m_nview == null || !target.m_nview.IsValid()) return 0;
        var id = target.m_nview.GetZDO().m_uid;
        // The target's owner is recorded on the first pending hit, and unverified confirmations
        // are later checked against it.
        if (!_pending.TryGetValue(id, out var pending)) _pending[id] = pending = new Pending { Target = target, Owner = target.m_nview.GetZDO().GetOwner() };
        // Each pending hit stays valid for 5 seconds, and at most 16 can be queued per target.
        if (pending.Times.Count < 16) pending.Times.Enqueue(Time.time + 5);
        // Bonus is min(4, hits) × DamagePerStack while the prey is unexpired; with 3 stacks and
        // 0.05 per stack it returns 0.15, and it returns 0 otherwise.
        return _prey.TryGetValue(id, out var prey) && prey.Expires > Time.time ? Mathf.Min(4, prey.Hits) * LNE_TrollTribalConfig.DamagePerStack.Value : 0;
    }
    internal void Confirm(ZDOID id, long sender, bool locallyVerified)
    {
        // A confirmation that is not verified locally counts only if it comes from the owner
        // recorded in BeforeHit.
        if (!IsLive || !_pending.TryGetValue(id, out var pending) || !locallyVerified && sender != pending.Owner) return;
        // Expired timestamps are dropped first; if none remain, the confirmation matches nothing
        // and is ignored.
        while (pending.Times.Count > 0 && pending.Times.Peek() < Time.time) pending.Times.Dequeue(); if (pending.Times.Count == 0) { _pending.Remove(id); return; }
        // One timestamp is consumed per confirmation, so each BeforeHit can be confirmed at most
        // once.
        pending.Times.Dequeue(); if (pending.Times.Count == 0) _pending.Remove(id);
        // Frenzy gain is capped at 100, paused while active and throttled to once every 0.35 s.
        _lastHit = Time.time; if (!Active && Time.time >= _nextGain) { _frenzy = Mathf.Min(100, _frenzy + LNE_TrollTribalConfig.Gain.Value); _nextGain = Time.time + 0.35f; }
        // Sweeps before the capacity check so expired prey free their slots.
        var target = pending.Target; Sweep(); if (target == null || target.IsDead()) return;
        // New prey is added only below capacity, while existing prey is always refreshed.
        if (!_prey.TryGetValue(id, out var entry)) { if (_prey.Count >= LNE_TrollTribalSystem.Capacity(_player)) return; _prey[id] = entry = new Prey { Target = target }; }
        entry.Hits = Mathf.Min(4, entry.Hits + 1); entry.Expires = Time.time + LNE_TrollTribalSystem.PreySeconds(_player);
    }
    private void Update()
    {
        // A remote player with frenzy published is not reset, which keeps its speed boost and aura
        // running.
        Register(); if (!IsLive) { if (!RemoteActive) Reset(); return; }
        if (Time.time >= _nextSweep) { _nextSweep = Time.time + 0.2f; Sweep(); }
        TickHealing(Time.deltaTime);
        TickResource(Time.deltaTime);
        if (InputAllowed() && LNE_TrollTribalConfig.Key.Value.IsDown() && TryActivate()) _player.Message(MessageHud.MessageType.Center, LNE_Localization.Select("¡Frenesí!", "Frenzy!"));
        PublishActive(); UpdateHud();
    }
    internal void TickHealing(float deltaTime)
    {
        // Any blocking condition zeroes the timer, so healing needs 5 uninterrupted seconds.
        if (!IsLive || _player.m_nview == null || !_player.m_nview.IsValid() || !_player.m_nview.IsOwner() || _player.IsTeleporting() || _player.InCutscene() || RegenSuppressed || _player.GetHealth() >= _player.GetMaxHealth()) { _healElapsed = 0; return; }
        // Clamping each delta to 0.25 s keeps a long frame hitch from counting as more than a
        // quarter second.
        _healElapsed += Mathf.Clamp(deltaTime, 0, .25f); if (_healElapsed < 5) return;
        _healElapsed = 0; float healing = LNE_TrollTribalSystem.PassiveHealing(_player);
        if (healing > 0) { _player.Heal(healing, true); LNE_RaceVfxKit.HealPulse(_player.transform, LNE_RaceVfxKit.HealGreen); }
    }
    /// <summary>
    /// Decay starts only after 8 s without a confirmed hit and outside frenzy, runs at Decay per
    /// second and stops at 0.
    /// </summary>
    internal void TickResource(float deltaTime) { if (!Active && Time.time - _lastHit > 8) _frenzy = Mathf.Max(0, _frenzy - LNE_TrollTribalConfig.Decay.Value * deltaTime); }
    internal bool TryActivate()
    {
        if (!IsLive || _frenzy < 100 || Active || Time.time < _readyAt) return false;
        // Duration is the base plus per-boss time × tier; with 10, 2 and tier 3 that gives 16 s.
        // The cooldown counts from the end of the activation.
        _frenzy = 0; _activeDuration = LNE_TrollTribalConfig.Duration.Value + LNE_TrollTribalConfig.DurationPerBoss.Value * LNE_DeepNorthProgress.NumericalTier(LNE_TrollTribalSystem.BossCount(_player));
        _activeUntil = Time.time + _activeDuration; _readyAt = _activeUntil + LNE_TrollTribalConfig.Cooldown.Value; return true;
    }
    private void PublishActive()
    {
        // Only the owner of the local player's ZDO writes the flag, and only when its value
        // changes.
        if (_player != Player.m_localPlayer || _player?.m_nview == null || !_player.m_nview.IsValid() || !_player.m_nview.IsOwner()) return;
        var zdo = _player.m_nview.GetZDO(); if (zdo.GetBool(FrenzyNetworkKey) != Active) zdo.Set(FrenzyNetworkKey, Active);
    }
    private bool RemoteActive => _player && _player != Player.m_localPlayer && !_player.IsDead() && LNE_TrollTribalSystem.IsTroll(_player) && _player.m_nview != null && _player.m_nview.IsValid() && _player.m_nview.GetZDO().GetBool(FrenzyNetworkKey);
    private bool InputAllowed() => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && (!Chat.instance || !Chat.instance.HasFocus()) && !_player.InCutscene() && !_player.IsTeleporting();
    private void Sweep()
    {
        // Prey is dropped when its target is destroyed, dead, tamed or expired, and its marker is
        // destroyed with it.
        _remove.Clear(); foreach (var pair in _prey) if (pair.Value.Target == null || pair.Value.Target.IsDead() || pair.Value.Target.IsTamed() || pair.Value.Expires <= Time.time) _remove.Add(pair.Key);
        foreach (var id in _remove) { if (_prey[id].Marker != null) Object.Destroy(_prey[id].Marker); _prey.Remove(id); }
        // Timestamps are enqueued in increasing order, so when Last() has passed, the whole
        // pending entry is stale.
        _remove.Clear(); foreach (var pair in _pending) if (pair.Value.Target == null || pair.Value.Times.Count == 0 || pair.Value.Times.Last() < Time.time) _remove.Add(pair.Key);
        foreach (var id in _remove) _pending.Remove(id);
    }
    private void LateUpdate()
    {
        var animator = _player?.m_zanim?.m_animator;
        // The base speed is re-captured only on the first write or when other code has changed the
        // speed, so the boost never compounds: with base 1 and Speed 0.25, each frame writes 1.25
        // rather than 1.5625.
        if ((IsLive && Active || RemoteActive) && _player.InAttack() && animator != null) { if (!_speedWritten || !Mathf.Approximately(animator.speed, _writtenSpeed)) _originalSpeed = animator.speed; _writtenSpeed = _originalSpeed * (1 + LNE_TrollTribalConfig.Speed.Value); _player.m_zanim.SetSpeed(_writtenSpeed); _speedWritten = true; }
        else RestoreSpeed();
        // Only UpdateMarkers depends on IsLive; the aura is updated on every frame.
        if (IsLive) UpdateMarkers(); UpdateSavageVisual((IsLive && Active) || RemoteActive);
    }
    private void UpdateSavageVisual(bool active)
    {
        // The burst and aura are created once, on the transition into frenzy.
        if (active && _savageAura == null && _player != null && !_player.IsDead())
        {
            LNE_GlyphVfx.TribalBurst(_player.transform);
            _savageAura = LNE_GlyphVfx.TribalAura(_player.transform);
            _savageAura.SetLevel(3);
        }
        else if (!active && _savageAura != null) { _savageAura.End(0.5f); _savageAura = null; }
    }
    /// <summary>
    /// Speed is restored only if the animator still holds the value written here, so a speed set by
    /// other code is kept.
    /// </summary>
    private void RestoreSpeed() { var animator = _player?.m_zanim?.m_animator; if (_speedWritten && animator != null && Mathf.Approximately(animator.speed, _writtenSpeed)) _player.m_zanim.SetSpeed(_originalSpeed); _speedWritten = false; }
    private void Reset()
    {
        RestoreSpeed();
        _healElapsed = 0;
        // _activeUntil is zeroed before PublishActive, so an owner publishes false.
        _frenzy = 0; _activeUntil = 0; _fireUntil = 0; PublishActive(); foreach (var prey in _prey.Values) if (prey.Marker != null) Object.Destroy(prey.Marker); _prey.Clear(); _pending.Clear();
        // Destroying the HUD lets UpdateHud rebuild it from scratch when the player is live again.
        if (_hud != null) Object.Destroy(_hud); if (_markers != null) Object.Destroy(_markers); _hud = null; _markers = null;
    }
    private void OnDestroy() => Reset();
    /// <summary>
    /// Creates a child UI rect that is anchored at its parent's centre, at the given offset and
    /// size.
    /// </summary>
    private RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); var r = (RectTransform)go.transform; r.anchorMin = r.anchorMax = new Vector2(.5f, .5f); r.sizeDelta = size; r.anchoredPosition = pos; return r; }
    private Image Picture(Transform parent, string name, Vector2 pos, Vector2 size, Color color, Sprite sprite = null) { var i = Rect(parent, name, pos, size).gameObject.AddComponent<Image>(); i.color = color; i.sprite = sprite; i.raycastTarget = false; return i; }
    private Text Label(Transform parent, string name, Vector2 pos, Vector2 size, int fontSize)
    {
        var t = Rect(parent, name, pos, size).gameObject.AddComponent<Text>(); t.font = _font; t.fontSize = fontSize; t.alignment = TextAnchor.MiddleCenter; t.color = new Color(.94f, .83f, .62f); t.raycastTarget = false; t.gameObject.AddComponent<Outline>().effectColor = Color.black; return t;
    }
    private void UpdateHud()
    {
        if (!Hud.instance) return;
        // Built lazily once Hud.instance exists; the Unity null check also catches a destroyed
        // HUD.
        if (!_hud)
        {
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            // Re-anchored to the bottom centre, so the bar sits 160 px above the bottom of the
            // screen.
            var root = Rect(Hud.instance.transform, "LNE_TrollFrenzyHUD", new Vector2(0, 160), new Vector2(220, 56)); var rootRect = (RectTransform)root; rootRect.anchorMin = rootRect.anchorMax = new Vector2(.5f, 0); _hud = root.gameObject;
            Picture(root, "BarTrack", new Vector2(0,20), new Vector2(220,18), new Color(.025f,.035f,.045f,.9f)); _fill = Picture(root, "BarFill", new Vector2(0,20), new Vector2(216,14), Color.white, LNE_EmbeddedIconLoader.LoadSprite("LNE_OrcFuryBarFill_v3.png")); _fill.type = Image.Type.Filled; _fill.fillMethod = Image.FillMethod.Horizontal; _fill.fillOrigin = 0;
            _status = Label(root, "Status", new Vector2(0,20), new Vector2(216,18), 12); _title = Label(root, "Title", new Vector2(0,40), new Vector2(220,18), 12);
            _preyCount = Label(root, "PreyCount", new Vector2(0,0), new Vector2(240,18), 10);
            var skill = Rect(root, "FrenzySlot", Vector2.zero, new Vector2(56,62));
            var icon = Picture(skill, "Icon", Vector2.zero, new Vector2(40,40), Color.white, LNE_EmbeddedIconLoader.LoadSprite("LNE_TrollFrenzyIcon.png"));
            _abilityKey = Label(icon.transform, "Key", new Vector2(0,8), new Vector2(38,16), 11); _abilityKey.rectTransform.anchorMin = _abilityKey.rectTransform.anchorMax = new Vector2(.5f,0); _abilityKey.fontStyle = FontStyle.Bold; _abilityKey.color = Color.white;
            _abilityState = Label(skill, "State", Vector2.zero, new Vector2(62,22), 10);
            LNE_CompactRaceHud.Configure(_hud, "Troll");
        }
        // While active, the bar shows the remaining time fraction, so 4 s left of 16 fills 0.25;
        // otherwise it shows frenzy out of 100.
        float value = Active ? Mathf.Clamp01((_activeUntil - Time.time) / _activeDuration) : _frenzy / 100;
        _fill.fillAmount = value; _fill.color = Active ? new Color(1f, 1f, .78f) : Color.white;
        string title = LNE_Localization.Select("Frenesí", "Frenzy");
        _title.text = title; _status.text = Active ? Mathf.CeilToInt(_activeUntil - Time.time) + " s" : Mathf.FloorToInt(_frenzy) + " / 100";
        _abilityKey.text = "[" + LNE_TrollTribalConfig.Key.Value + "]";
        // The cooldown countdown is shown only after the frenzy has ended.
        _abilityState.text = Time.time < _readyAt && !Active ? Mathf.CeilToInt(_readyAt - Time.time) + "s" : "";
        _preyCount.text = LNE_Localization.Select("Presas", "Prey") + " " + _prey.Count + "/" + LNE_TrollTribalSystem.Capacity(_player) + (RegenSuppressed ? " · " + LNE_Localization.Select("Regeneración suspendida", "Regeneration suppressed") : "");
        bool uiVisible = !Menu.IsVisible();
        // The whole HUD is hidden while the menu is visible, and the markers follow this through
        // _hud.activeSelf.
        _hud.SetActive(uiVisible);
    }

    private void UpdateMarkers()
    {
        // Markers need a camera, the game HUD and this controller's HUD.
        var camera = Utils.GetMainCamera(); if (!camera || !Hud.instance || !_hud) return;
        // Full-screen container, so marker positions are local to the whole HUD rect.
        if (_markers == null) { _markers = new GameObject("LNE_TrollPersonalMarks", typeof(RectTransform)); _markers.transform.SetParent(Hud.instance.transform, false); var r = (RectTransform)_markers.transform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
        var canvas = Hud.instance.GetComponentInParent<Canvas>();
        foreach (var entry in _prey.Values)
        {
            if (entry.Target == null) continue;
            // Each prey gets its marker lazily, the first time it is drawn.
            if (entry.Marker == null) { var root = Rect(_markers.transform, "Prey", Vector2.zero, new Vector2(36,48)); entry.Marker = root.gameObject; Picture(root, "HunterMark", new Vector2(0,6), new Vector2(32,32), Color.white, LNE_EmbeddedIconLoader.LoadSprite("LNE_TrollHunterMark.png")); entry.Text = Label(root, "Stacks", new Vector2(0,-18), new Vector2(58,16), 11); }
            // The marker is anchored 0.4 above the top of the target.
            Vector3 world = entry.Target.transform.position + Vector3.up * (entry.Target.GetHeight() + .4f); Vector3 screen = camera.WorldToScreenPoint(world);
            // Visible only on screen, in front of the camera, within 80 m and with the inventory
            // closed.
            bool visible = _hud.activeSelf && !InventoryGui.IsVisible() && screen.z > 0 && screen.x > 0 && screen.x < Screen.width && screen.y > 0 && screen.y < Screen.height && Vector3.Distance(camera.transform.position, world) < 80f;
            // Hidden when level geometry blocks the line from the camera.
            if (visible) visible = !Physics.Linecast(camera.transform.position, world, MarkerOcclusionMask, QueryTriggerInteraction.Ignore);
            entry.Marker.SetActive(visible);
            if (!visible) continue;
            // Overlay canvases need a null camera for the conversion; other modes use the canvas
            // camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_markers.transform, new Vector2(screen.x, screen.y), canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null, out var local);
            ((RectTransform)entry.Marker.transform).anchoredPosition = local;
            // Shows stacks as a percentage: 2 stacks at 0.05 display "+10%".
            entry.Text.text = "+" + (entry.Hits * LNE_TrollTribalConfig.DamagePerStack.Value * 100).ToString("0") + "%";
        }
    }
    private sealed class Prey { internal Character Target; internal int Hits; internal float Expires; internal GameObject Marker; internal Text Text; }
    /// <summary>
    /// Holds expiry times of hits not yet confirmed, oldest first, along with the owner recorded
    /// for the target.
    /// </summary>
    private sealed class Pending { internal Character Target; internal readonly System.Collections.Generic.Queue<float> Times = new System.Collections.Generic.Queue<float>(); internal long Owner; }
}
