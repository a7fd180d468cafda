/*
 * Lets the local player preview and save per-race, per-model position, rotation and scale
 * corrections for their visible equipment. Init attaches this component and an early-frame helper,
 * and registers the lnefit console command. Tick first calls Restore on every target pose. It then
 * rebuilds the target list every 0.15 s, handles opening and closing, and applies key nudges to a
 * draft profile. LateUpdate later calls Apply on each target with either the draft or the saved
 * profile, and moves the camera. OnGUI draws the window whose buttons save, remove, copy or
 * reclassify through LNE_EquipmentFitProfiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using ObleTo.Systems;
using UnityEngine;

namespace ObleTo.UI;

// Herramienta para ajustar, en vivo, la posición, rotación y escala del equipo visual sobre la
// raza actual. Sólo afecta al cliente local: no usa RPCs ni toca otros jugadores.
[DefaultExecutionOrder(15000)]
internal sealed class LNE_EquipmentFitEditor : MonoBehaviour
{
	/// <summary>
	/// Changed only by Open and Close, so it is true exactly between a successful Open and the next
	/// Close.
	/// </summary>
	internal static bool IsOpen { get; private set; }

	private const int ClosedBlockFrames = 1;
	/// <summary>
	/// Starting at -100 keeps BlocksMenu false at startup. If Close runs on frame 500, BlocksMenu
	/// stays true through frame 501.
	/// </summary>
	private static int _closedFrame = -100;
	// Cierre reciente: mantiene los bloqueos de input del menú de raza un frame más.
	internal static bool BlocksMenu => IsOpen || Time.frameCount <= _closedFrame + ClosedBlockFrames;

	/// <summary>
	/// Set once by Init and cleared by OnDestroy. The console command reaches the editor through
	/// it.
	/// </summary>
	private static LNE_EquipmentFitEditor _instance;
	/// <summary>
	/// A missing config entry counts as disabled, so the editor cannot be opened until the setting
	/// exists and is on.
	/// </summary>
	private static bool DebugModeEnabled => LNE_RaceServerConfig.EnableDebugLogs?.Value ?? false;
	private readonly List<Target> _targets = new();
	private LNE_EquipmentFitProfiles _profiles;
	/// <summary>
	/// _loaded makes EnsureLoaded read the file once until a reload. _loadOk gates saving and
	/// classifying. _typing is true while a number field has focus and silences key shortcuts.
	/// _requestOpen defers opening until no other UI is visible.
	/// </summary>
	private bool _loaded, _loadOk, _typing, _requestOpen;
	private Player _owner;
	private string _race = "";
	/// <summary>
	/// _model holds 0 or 1. Its starting value of -1 forces the first Tick to treat the model as
	/// changed. _selected indexes _targets.
	/// </summary>
	private int _model = -1, _selected;
	/// <summary>
	/// Either "objeto" (this prefab only) or "tipo" (every item of the same slot and type). The
	/// value is copied into each draft by Select.
	/// </summary>
	private string _scope = "objeto";
	/// <summary>
	/// _draft is the profile being edited. _opening is its snapshot taken at Select, compared later
	/// to show unsaved changes.
	/// </summary>
	private LNE_EquipmentFitProfile _draft, _opening;
	private string _status = "";
	/// <summary>
	/// 0 is position, 1 is rotation and 2 is scale. This value picks which vector Values and
	/// SetValues read and write.
	/// </summary>
	private int _mode;
	/// <summary>
	/// Text buffers for the three number fields. RefreshNumbers overwrites them whenever the draft
	/// or mode changes.
	/// </summary>
	private string[] _numbers = new string[3];
	/// <summary>
	/// Both are in unscaled time, so the rescan and key repeat keep working when the game's time
	/// scale changes.
	/// </summary>
	private float _nextScan, _nextRepeat;
	private Vector2 _scroll;
	private Rect _window;
	private bool _cursorWasVisible;
	private CursorLockMode _cursorWasLocked;
	/// <summary>
	/// Yaw in degrees around the player's up axis, measured from the player's forward. At 0 the
	/// camera stands in front of the player looking back, and at 180 it stands behind.
	/// </summary>
	private float _cameraYaw = 180f;
	private float _cameraDistance = 3f;
	private float _cameraHeight = 1.2f;

	/// <summary>
	/// Does nothing on a second call, so the component, the helper and the console command are
	/// added only once.
	/// </summary>
	internal static void Init(ObleToPlugin plugin)
	{
		if (_instance != null) return;
		_instance = plugin.gameObject.AddComponent<LNE_EquipmentFitEditor>();
		plugin.gameObject.AddComponent<LNE_EquipmentFitEarlyFrame>().Editor = _instance;
		// With no argument the command toggles the editor. Opening is only requested here, because
		// OtherUI counts the visible console and would block an immediate Open.
		new Terminal.ConsoleCommand("lnefit", "Editor visual: lnefit | lnefit reload | lnefit path", args =>
		{
			if (_instance == null) return;
			if (!DebugModeEnabled)
			{
				args.Context.AddString("LNE: activa Enable Debug Logs para usar el editor de ajuste de equipo.");
				return;
			}
			if (args.Args.Length > 1 && args.Args[1].Equals("path", StringComparison.OrdinalIgnoreCase))
				args.Context.AddString(_instance.ProfilePath);
			else if (args.Args.Length > 1 && args.Args[1].Equals("reload", StringComparison.OrdinalIgnoreCase))
			{
				// Close restores the previews first. Clearing _loaded makes EnsureLoaded read the
				// file again. Setting _nextScan to 0 rebuilds the targets on the next Tick, so
				// their Saved profiles come from the new data.
				_instance.Close(); _instance._loaded = false; _instance.EnsureLoaded(); _instance._nextScan = 0f;
				args.Context.AddString(_instance._loadOk ? "LNE: ajustes recargados." : _instance._status);
			}
			else if (!IsOpen) { _instance._requestOpen = true; args.Context.AddString("Cierra la consola para abrir el editor de equipo."); }
			else _instance.Close();
		});
	}

	private string ProfilePath => Path.Combine(Paths.ConfigPath, "ObleTo.EquipmentFit.json");

	/// <summary>
	/// A failed load still sets _loaded. It is not retried until lnefit reload, and meanwhile
	/// _status holds the error while saving and classifying stay refused.
	/// </summary>
	private void EnsureLoaded()
	{
		if (_loaded) return;
		_loaded = true;
		_profiles ??= new(ProfilePath);
		_loadOk = _profiles.Load(out string error);
		// Overrides del editor con prioridad sobre la detección automática.
		if (_loadOk) LNE_RaceBonePositions.SetHeadwearTypeOverrides(_profiles.HeadwearKinds);
		if (!_loadOk) { _status = "No se pudieron cargar los ajustes: " + error; Debug.LogWarning("[LNE Ajuste] " + _status); }
	}

	/// <summary>
	/// Checks in this order: the racial component's current drop prefab name, then the cached
	/// custom-data entry, and finally "humano" when both are missing or blank.
	/// </summary>
	private static string Race(Player player)
	{
		// El editor representa la raza del jugador local, no el nombre visual del peer.
		var racial = player.GetComponent<LNE_RacialEquipment>();
		if (racial != null && racial.CurrentRaceItem?.m_dropPrefab != null)
			return racial.CurrentRaceItem.m_dropPrefab.name;
		return player.m_customData != null && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out var cached) && !string.IsNullOrWhiteSpace(cached) ? cached : "humano";
	}

	private static bool OtherUI()
		=> Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible()
			|| Chat.instance != null && Chat.instance.HasFocus() || LNE_RaceSelectionUI.IsAnyRacePanelOpen;

	private void RestoreAll() { foreach (var t in _targets) t.Pose.Restore(); }

	internal void Tick()
	{
		// Restoring every pose at the start of the frame means LateUpdate always applies offsets
		// to the game's own pose. Applied offsets therefore never stack from frame to frame.
		RestoreAll();
		var player = Player.m_localPlayer;
		// With no usable local player, everything is dropped, including a pending open request.
		if (player == null || player.m_visEquipment == null || player.IsDead() || player.IsTeleporting() || player.InCutscene())
		{ Close(); _targets.Clear(); _owner = null; _requestOpen = false; return; }
		EnsureLoaded();
		// Any model index other than 0 collapses to 1. This matches the masculino/femenino labels
		// in DrawWindow.
		var race = Race(player); var model = player.m_visEquipment.GetModelIndex() == 0 ? 0 : 1;
		// A different player, race or model invalidates every identity, so the editor closes and
		// forces an immediate rescan.
		if (_owner != player || _race != race || _model != model) { Close(); _targets.Clear(); _owner = player; _race = race; _model = model; _nextScan = 0; }
		if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 0.15f; RefreshTargets(); }
		if (IsOpen && OtherUI()) { Close(); return; }
		// The request is consumed even when debug mode has since been turned off, so it cannot
		// fire later.
		if (_requestOpen && !OtherUI()) { _requestOpen = false; if (DebugModeEnabled) Open(); return; }
		if (Input.GetKeyDown(KeyCode.F8) && !OtherUI()) { if (IsOpen) Close(); else if (DebugModeEnabled) Open(); return; }
		if (!IsOpen) return;
		Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
		if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
		if (_typing) return;
		// Tab wraps around the targets. With 3 targets and _selected 2, it selects (2+1)%3 = 0.
		// Math.Max avoids a modulo by zero when the list is empty.
		if (Input.GetKeyDown(KeyCode.Tab)) { Select((_selected + 1) % Math.Max(1, _targets.Count)); return; }
		// Enter parses the typed fields without clearing focus, and saves only if all three parse.
		if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
		{ if (ApplyNumbers(false)) Save(false); return; }
		if (Input.GetKeyDown(KeyCode.P)) SetMode(0);
		if (Input.GetKeyDown(KeyCode.R)) SetMode(1);
		if (Input.GetKeyDown(KeyCode.T)) SetMode(2);
		int axis = -1, direction = 0;
		// Left and right move axis 2 (right) for position, axis 1 for rotation, and axis 0 for
		// scale. Holding both arrows leaves direction 0, and no step is taken.
		if (Input.GetKey(KeyCode.LeftArrow)) { axis = _mode == 0 ? 2 : _mode == 1 ? 1 : 0; direction--; }
		if (Input.GetKey(KeyCode.RightArrow)) { axis = _mode == 0 ? 2 : _mode == 1 ? 1 : 0; direction++; }
		// Up and down set direction outright, so Down wins over Up when both are held. The same
		// holds for PageDown over PageUp.
		if (Input.GetKey(KeyCode.UpArrow)) { axis = _mode == 1 ? 0 : 1; direction = 1; }
		if (Input.GetKey(KeyCode.DownArrow)) { axis = _mode == 1 ? 0 : 1; direction = -1; }
		if (Input.GetKey(KeyCode.PageUp)) { axis = _mode == 0 ? 0 : 2; direction = 1; }
		if (Input.GetKey(KeyCode.PageDown)) { axis = _mode == 0 ? 0 : 2; direction = -1; }
		// El primer pulso aplica un solo paso y después arranca la repetición acelerable.
		bool firstPress = Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.RightArrow)
			|| Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
			|| Input.GetKeyDown(KeyCode.PageUp) || Input.GetKeyDown(KeyCode.PageDown);
		// Holding a key gives one step, then a 0.3 s pause, then a step every 0.07 s until
		// release.
		if (axis < 0 || direction == 0 || !firstPress && Time.unscaledTime < _nextRepeat) return;
		float step = ObleTo.Systems.LNE_EquipmentFitProfile.Step(_mode, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift), Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
		// The step is added to one component of the current vector. SetValues then limits the
		// vector and refreshes the text fields.
		var v = Values(); v[axis] += step * direction; SetValues(v); _nextRepeat = Time.unscaledTime + (firstPress ? .3f : .07f);
	}

	/// <summary>
	/// Skips instances with no parent, a zero hash, or a prefab without ItemDrop data. Helmets take
	/// their type from the headwear classification and everything else from EquipmentType, with an
	/// empty type becoming "otro".
	/// </summary>
	private void Add(List<Target> next, GameObject instance, int hash, string slot, string label)
	{
		if (instance == null || instance.transform.parent == null || hash == 0 || ObjectDB.instance == null) return;
		var prefab = ObjectDB.instance.GetItemPrefab(hash);
		if (prefab == null) return;
		var drop = prefab.GetComponent<ItemDrop>();
		if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
		var shared = drop.m_itemData.m_shared;
		string type = slot == "casco" ? LNE_RaceBonePositions.HeadwearType(hash) : LNE_RaceBonePositions.EquipmentType(hash);
		if (string.IsNullOrEmpty(type)) type = "otro";
		var identity = new LNE_EquipmentFitProfile { race = _race, model = _model, slot = slot, item = prefab.name, type = type };
		string name = shared.m_name;
		if (Localization.instance != null) name = Localization.instance.Localize(name);
		// Headwear classified as "capucha" is labelled "Capucha" whatever slot label was passed.
		// Saved is the profile LNE_EquipmentFitProfiles.Find resolves for this identity.
		next.Add(new() { Instance = instance, Identity = identity, Label = type == "capucha" ? "Capucha" : label, DisplayName = name, Pose = new(instance.transform), Saved = _profiles.Find(identity, false) });
	}

	private void RefreshTargets()
	{
		if (_owner == null || _owner.m_visEquipment == null) return;
		// The current selection is captured before the list is replaced, so it can be found again
		// among the new targets.
		var selected = _targets.Count > _selected ? _targets[_selected] : null;
		var visuals = _owner.m_visEquipment; var next = new List<Target>();
		// La mano activa se identifica por slot: las armas a dos manos pueden repetir el mismo prefab.
		Add(next, visuals.m_rightItemInstance, visuals.m_currentRightItemHash, "mano_derecha", "Mano derecha");
		Add(next, visuals.m_leftItemInstance, visuals.m_currentLeftItemHash, "mano_izquierda", "Mano izquierda");
		Add(next, visuals.m_helmetItemInstance, visuals.m_currentHelmetItemHash, "casco", "Casco");
		Add(next, visuals.m_rightBackItemInstance, visuals.m_currentRightBackItemHash, "espalda_derecha", "Guardado: derecha");
		Add(next, visuals.m_leftBackItemInstance, visuals.m_currentLeftBackItemHash, "espalda_izquierda", "Guardado: izquierda");
		// A match needs the same identity key and the same GameObject. A re-spawned instance of
		// the same item therefore counts as a change.
		int keep = selected == null ? -1 : next.FindIndex(t => t.Identity.Key == selected.Identity.Key && t.Instance == selected.Instance);
		_targets.Clear(); _targets.AddRange(next);
		// When the selection is lost while open, Select(0) rebuilds the draft from stored values,
		// discarding the preview.
		if (keep >= 0) _selected = keep; else { _selected = 0; if (IsOpen) { Select(0); _status = "Cambio de equipo: vista previa anterior descartada."; } }
	}

	private void Open()
	{
		// Refuses to open when the local player differs from _owner, which happens before Tick has
		// adopted the current player.
		if (Player.m_localPlayer == null || Player.m_localPlayer != _owner || OtherUI()) return;
		RefreshTargets();
		if (_targets.Count == 0) { _owner.Message(MessageHud.MessageType.Center, "Equipa un casco, arma o escudo para ajustar."); return; }
		_cursorWasVisible = Cursor.visible; _cursorWasLocked = Cursor.lockState;
		IsOpen = true;
		// Anchors the window 455 px from the right edge, never left of x=10. The size is clamped
		// to the screen.
		_window = new(Mathf.Max(10, Screen.width - 455), 30, Mathf.Min(440, Screen.width - 20), Mathf.Min(730, Screen.height - 60));
		// Equipment stored on the back starts with the camera behind the player.
		_cameraYaw = _targets[_selected].Identity.slot.StartsWith("espalda", StringComparison.Ordinal) ? 180f : 0f;
		_cameraDistance = 3f; _cameraHeight = 1.2f; _status = _loadOk ? "Vista local. Elige objeto o tipo y ajusta con las teclas." : _status;
		Select(_selected);
		Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
	}

	private void Close()
	{
		// Returns early when already closed, so repeated calls leave the saved cursor state and
		// _closedFrame untouched.
		if (!IsOpen) return;
		RestoreAll();
		IsOpen = false;
		_closedFrame = Time.frameCount;
		_draft = null;
		_opening = null;
		_typing = false;
		// Called so the click that closed the window is not passed on as gameplay input.
		LNE_RacePanelGameplayInputBlock.SuppressClosingClick();
		Cursor.visible = _cursorWasVisible;
		Cursor.lockState = _cursorWasLocked;
	}

	private void Select(int index)
	{
		// Descartar la vista previa al cambiar de objeto evita guardar accidentalmente otro prefab.
		_selected = Mathf.Clamp(index, 0, Math.Max(0, _targets.Count - 1));
		if (_targets.Count == 0) { _draft = null; _opening = null; return; }
		// The draft keeps the target's identity but takes the current scope. Its values come from
		// a stored profile when one exists.
		var target = _targets[_selected]; _draft = target.Identity.Copy(); _draft.scope = _scope;
		// The exact scope is tried first. For "objeto" it falls back to the general Find result,
		// so the draft shows whatever currently applies.
		var scoped = _profiles.FindScope(_draft); if (scoped == null && _scope == "objeto") scoped = _profiles.Find(_draft, false);
		if (scoped != null) { _draft.position = new(scoped.position.Value); _draft.rotation = new(scoped.rotation.Value); _draft.scale = new(scoped.scale.Value); }
		_opening = _draft.Copy(); RefreshNumbers();
		if (IsOpen) _cameraYaw = target.Identity.slot.StartsWith("espalda", StringComparison.Ordinal) ? 180f : 0f;
	}

	private Vector3 Values() => _draft == null ? Vector3.zero : _mode == 0 ? _draft.position.Value : _mode == 1 ? _draft.rotation.Value : _draft.scale.Value;

	private void SetValues(Vector3 value)
	{
		if (_draft == null) return;
		// Every write passes through Limit for the current mode, whether it came from keys or
		// typed numbers.
		value = ObleTo.Systems.LNE_EquipmentFitProfile.Limit(value, _mode);
		if (_mode == 0) _draft.position = new(value); else if (_mode == 1) _draft.rotation = new(value); else _draft.scale = new(value);
		RefreshNumbers();
	}

	/// <summary>
	/// Uses invariant culture with up to four decimals, so 1.5 shows as "1.5" and 0.00012 as
	/// "0.0001".
	/// </summary>
	private void RefreshNumbers() { var v = Values(); for (int i = 0; i < 3; i++) _numbers[i] = v[i].ToString("0.####", CultureInfo.InvariantCulture); }

	private void SetMode(int mode) { _mode = mode; RefreshNumbers(); }

	/// <summary>
	/// Commas become dots, so "1,5" reads as 1.5. All three fields must parse to finite values
	/// before SetValues runs, so a bad field leaves the draft unchanged.
	/// </summary>
	private bool ApplyNumbers(bool clearFocus = true)
	{
		var value = Vector3.zero;
		for (int i = 0; i < 3; i++)
		{
			if (!float.TryParse(_numbers[i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float n) || float.IsNaN(n) || float.IsInfinity(n))
			{ _status = "Escribe tres numeros finitos."; return false; }
			value[i] = n;
		}
		SetValues(value);
		// The if only covers FocusControl. _typing is reset in both cases.
		if (clearFocus) GUI.FocusControl(""); _typing = false;
		return true;
	}

	/// <summary>
	/// When the load failed, saving is refused, so the file is never overwritten by data that was
	/// never read.
	/// </summary>
	private void Save(bool remove)
	{
		if (_draft == null) return;
		if (!_loadOk) { _status = "Corrige el archivo de ajustes y usa lnefit reload antes de guardar."; return; }
		if (!_profiles.Save(_draft, remove, out string error)) { _status = "No se pudo guardar: " + error; return; }
		string json = LNE_EquipmentFitProfile.Export(_draft);
		// A removal copies and logs nothing. Only a successful save exports the JSON.
		if (!remove) { GUIUtility.systemCopyBuffer = json; ObleToPlugin.ObleToLogger.LogInfo("[LNE Ajuste] " + json); }
		// Volver a resolver el ámbito (objeto/tipo) y los valores ya guardados con la misma regla
		// que usa Select: así no queda desajuste entre el borrador y lo que realmente se aplica.
		foreach (var target in _targets) target.Saved = _profiles.Find(target.Identity, false);
		// Re-selecting rebuilds _draft and _opening from what was stored, so the unsaved-changes
		// marker clears.
		Select(_selected);
		_status = remove ? "Ajuste eliminado. Se vuelve al ajuste heredado." : "Guardado en EquipmentFit.json; datos copiados al portapapeles y al log.";
		// In "tipo" scope, an object-specific profile still overrides the type profile once the
		// editor closes.
		if (!remove && _scope == "tipo" && _profiles.Find(_draft, true) != null) _status += " Este objeto tiene un ajuste propio con prioridad al cerrar.";
	}

	/// <summary>
	/// Only headwear can be reclassified. A null kind stores automatic detection.
	/// </summary>
	private void ClassifyHeadwear(string kind)
	{
		if (_draft == null || _draft.slot != "casco") return;
		if (!_loadOk) { _status = "Corrige el archivo y usa lnefit reload antes de clasificar."; return; }
		if (!_profiles.SaveHeadwearKind(_draft.item, kind, out string error)) { _status = "No se pudo guardar la clasificacion: " + error; return; }
		// Poses are restored before the overrides change. The targets are then rebuilt, since Add
		// derives each helmet's type and label from the classification.
		RestoreAll();
		LNE_RaceBonePositions.SetHeadwearTypeOverrides(_profiles.HeadwearKinds);
		RefreshTargets(); Select(_selected);
		_status = "Clasificacion guardada para este prefab: " + (kind ?? "automatica") + ". Vista previa anterior descartada.";
	}

	/// <summary>
	/// DefaultExecutionOrder(15000) runs this after scripts with default order. The profiles are
	/// therefore applied after those scripts have posed the equipment in the frame.
	/// </summary>
	private void LateUpdate()
	{
		if (_owner == null || _owner != Player.m_localPlayer || _owner.m_visEquipment == null) return;
		for (int i = 0; i < _targets.Count; i++)
		{
			var target = _targets[i];
			// While open, the selected target previews the draft. In "tipo" scope, other targets
			// with the same slot and type preview it too, unless they have their own object
			// profile.
			var source = IsOpen && _draft != null && (i == _selected || _draft.scope == "tipo" && target.Identity.slot == _draft.slot
				&& target.Identity.type == _draft.type && _profiles.Find(target.Identity, true) == null) ? _draft : target.Saved;
			if (source == null) continue; // sin ajuste vigente: restaurado, el juego queda dueño.
			Transform frame = null;
			Vector3 middle = default, ear = default;
			// Only helmets receive a head frame with its middle and ear points. Other slots pass a
			// null frame and zero vectors.
			if (target.Identity.slot == "casco")
				frame = LNE_RaceBonePositions.HeadwearFrame(_owner.m_visEquipment, out middle, out ear);
			target.Pose.Apply(source, _owner.transform, frame, middle, ear);
		}
		if (!IsOpen) return;
		Cursor.visible = true;
		Cursor.lockState = CursorLockMode.None;
		FrameCamera();
	}

	private void FrameCamera()
	{
		var camera = GameCamera.instance;
		if (camera == null || camera.m_camera == null || _owner == null) return;
		var anchor = _owner.transform.position + _owner.transform.up * _cameraHeight;
		// The player's forward is rotated by the yaw around their up axis. With yaw 90, distance 3
		// and height 1.2, the camera sits 3 m to one side of a point 1.2 m above the feet and
		// looks back at it.
		var direction = Quaternion.AngleAxis(_cameraYaw, _owner.transform.up) * _owner.transform.forward;
		var position = anchor + direction * _cameraDistance;
		camera.m_camera.transform.position = position;
		camera.m_camera.transform.rotation = Quaternion.LookRotation(anchor - position, _owner.transform.up);
	}

	private void OnGUI()
	{
		if (!IsOpen || _draft == null || _targets.Count <= _selected) return;
		int previousDepth = GUI.depth;
		// A lower depth draws the window above other IMGUI windows. The previous depth is put back
		// afterwards.
		GUI.depth = -200;
		_window = GUI.Window(GetInstanceID(), _window, DrawWindow, "LNE · Ajuste de equipo · F8");
		GUI.depth = previousDepth;
	}

	private void DrawWindow(int id)
	{
		if (_draft == null || _targets.Count <= _selected) return;
		var target = _targets[_selected];
		// Closing is deferred to the end, so EndScrollView and DragWindow still run in this same
		// layout pass.
		bool close = false;
		_scroll = GUILayout.BeginScrollView(_scroll);
		GUILayout.Label("Raza: " + _race + " · " + (_model == 0 ? "masculino" : "femenino"));
		GUILayout.Label("Objeto: " + target.DisplayName + "\nPrefab: " + target.Identity.item + "\nTipo: " + target.Identity.type + " · " + target.Label);
		GUILayout.Label("Cambiar seleccion descarta la vista previa sin guardar.");
		GUILayout.Label("Ambito: misma raza, sexo y ubicacion.");
		if (target.Identity.slot == "casco")
		{
			string current = _profiles.HeadwearKind(target.Identity.item) ?? "auto";
			GUILayout.Label("Tratar como: " + current + ". Cambiar guarda la clasificacion y descarta la vista previa.");
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("Auto")) ClassifyHeadwear(null);
			if (GUILayout.Button("Casco")) ClassifyHeadwear("casco");
			if (GUILayout.Button("Capucha")) ClassifyHeadwear("capucha");
			GUILayout.EndHorizontal();
		}
		var labels = new string[_targets.Count];
		for (int i = 0; i < labels.Length; i++) labels[i] = _targets[i].Label;
		// A two-column grid of slot labels. Picking a different one discards the current preview
		// through Select.
		int next = GUILayout.SelectionGrid(_selected, labels, 2);
		if (next != _selected) { Select(next); GUI.FocusControl(""); }
		GUILayout.BeginHorizontal();
		// A toggle acts only when it switches into a scope not already active, and the draft is
		// then rebuilt for that scope.
		if (GUILayout.Toggle(_scope == "objeto", "Solo este objeto", "Button") && _scope != "objeto") { _scope = "objeto"; Select(_selected); }
		if (GUILayout.Toggle(_scope == "tipo", "Todos de este tipo", "Button") && _scope != "tipo") { _scope = "tipo"; Select(_selected); }
		GUILayout.EndHorizontal();
		if (_scope == "tipo" && _profiles.Find(target.Identity, true) != null) GUILayout.Label("Este objeto tiene un ajuste propio. Tiene prioridad sobre el tipo al cerrar.");
		int nextMode = GUILayout.Toolbar(_mode, new[] { "Posicion [P]", "Giro [R]", "Tamaño [T]" });
		if (nextMode != _mode) { SetMode(nextMode); GUI.FocusControl(""); }
		GUILayout.Label(_mode == 0 ? "←/→ derecha · ↑/↓ altura · RePag/AvPag adelante/atras\nMetros; paso 1 mm. Shift: 0.1 mm · Ctrl: 1 cm."
			: _mode == 1 ? "←/→ giro Y · ↑/↓ giro X · RePag/AvPag giro Z\nGrados; paso 1°. Shift: 0.1° · Ctrl: 5°."
			: "←/→ X · ↑/↓ Y · RePag/AvPag Z (ejes locales)\nMultiplicador; paso 0.01. Shift: 0.001 · Ctrl: 0.05.");
		GUILayout.Label(_mode == 0 ? "Adelante / Arriba / Derecha" : "X / Y / Z (ejes locales)");
		GUILayout.BeginHorizontal();
		for (int i = 0; i < 3; i++) { GUI.SetNextControlName("lnefit_number_" + i); _numbers[i] = GUILayout.TextField(_numbers[i], 18); }
		if (GUILayout.Button("Aplicar cifras")) ApplyNumbers();
		GUILayout.EndHorizontal(); _typing = GUI.GetNameOfFocusedControl().StartsWith("lnefit_number_", StringComparison.Ordinal);
		GUILayout.Label("Pos: " + LNE_EquipmentFitProfile.Numbers(_draft.position.Value) + "\nGiro: " + LNE_EquipmentFitProfile.Numbers(_draft.rotation.Value) + "\nEscala: " + LNE_EquipmentFitProfile.Numbers(_draft.scale.Value));
		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Frente")) _cameraYaw = 0f;
		if (GUILayout.Button("Espalda")) _cameraYaw = 180f;
		if (GUILayout.Button("Lado izq.")) _cameraYaw = -90f;
		if (GUILayout.Button("Lado der.")) _cameraYaw = 90f;
		GUILayout.EndHorizontal();
		GUILayout.Label("Camara: giro / distancia / altura");
		_cameraYaw = GUILayout.HorizontalSlider(_cameraYaw, -180f, 180f);
		_cameraDistance = GUILayout.HorizontalSlider(_cameraDistance, .6f, 7f);
		_cameraHeight = GUILayout.HorizontalSlider(_cameraHeight, .2f, 3.5f);
		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Guardar [Enter]") && ApplyNumbers()) Save(false);
		// Resets only the draft to zero offset and unit scale. Nothing is stored until Save.
		if (GUILayout.Button("Cero") && _draft != null) { _draft.position = new(Vector3.zero); _draft.rotation = new(Vector3.zero); _draft.scale = new(Vector3.one); RefreshNumbers(); GUI.FocusControl(""); }
		// Discards edits by rebuilding the draft from stored values.
		if (GUILayout.Button("Descartar")) { Select(_selected); GUI.FocusControl(""); }
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		if (GUILayout.Button("Copiar datos"))
		{ if (ApplyNumbers() && _draft != null) { GUIUtility.systemCopyBuffer = LNE_EquipmentFitProfile.Export(_draft); _status = "Datos copiados al portapapeles."; } }
		// Removal uses the same scope and identity as the draft.
		if (GUILayout.Button("Eliminar guardado")) Save(true);
		if (GUILayout.Button("Cerrar [Esc]")) close = true;
		GUILayout.EndHorizontal();
		// Compares the draft against the snapshot taken at the last Select.
		GUILayout.Label((_opening != null && _draft != null && !_draft.SameValues(_opening) ? "CAMBIOS SIN GUARDAR\n" : "") + _status);
		GUILayout.Label("Archivo local: " + ProfilePath + "\nLas correcciones se suman al ajuste racial. Objeto tiene prioridad sobre tipo.");
		GUILayout.EndScrollView();
		// Only the top 22 px strip drags the window, so the controls below stay clickable.
		GUI.DragWindow(new(0, 0, _window.width, 22));
		if (close) Close();
	}

	/// <summary>
	/// Both handlers close first and then restore again, since Close returns early when already
	/// closed.
	/// </summary>
	private void OnDisable() { Close(); RestoreAll(); }
	private void OnDestroy() { Close(); RestoreAll(); if (_instance == this) _instance = null; }

	/// <summary>
	/// Holds one equipped visual: its GameObject, its pose helper, its identity, the stored profile
	/// that applies to it, and display text.
	/// </summary>
	private sealed class Target
	{
		internal GameObject Instance;
		internal LNE_EquipmentFitPose Pose;
		internal LNE_EquipmentFitProfile Identity, Saved;
		internal string Label = "", DisplayName = "";
	}
}
