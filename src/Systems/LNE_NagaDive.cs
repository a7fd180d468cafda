using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Inmersión voluntaria de las razas submarinas (Naga y Mírmidon Abisal).
    /// Valheim solo te deja caminar hasta la cintura del agua; quien pulsa
    /// <see cref="LNE_NagaDiveConfig.DiveKey"/> se sumerge más, con control
    /// vertical y un extra de velocidad bajo el agua. Todo local y efímero:
    /// sin RPC ni guardado de mundo.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_NagaDive
    {
        /// <summary>
        /// Compared with the hash from LNE_RaceBodyHiding.RaceHashOf. GetStableHashCode gives the
        /// same value on every run and machine, so these can be computed once.
        /// </summary>
        private static readonly int NagaRaceHash = "LNE_Naga".GetStableHashCode();
        /// <summary>
        /// Status effect hashes are the fallback check when the mesh lookup finds no diver race.
        /// </summary>
        private static readonly int NagaEffectHash = "SE_RaceNaga".GetStableHashCode();
        private static readonly int MyrmidonRaceHash = "LNE_Mirmidon".GetStableHashCode();
        private static readonly int MyrmidonEffectHash = "SE_RaceAbyssalMyrmidon".GetStableHashCode();

        private static Player _player;
        /// <summary>
        /// A negative value means no base depth has been captured yet, and RestoreDepth then leaves
        /// m_swimDepth untouched.
        /// </summary>
        private static float _baseDepth = -1f;
        private static float _depth;
        private static bool _diving;
        private static bool _fast;
        private static float _outOfWater;
        /// <summary>
        /// Static and never cleared by Stop, so the hint appears at most once per game session.
        /// </summary>
        private static bool _hinted;
        /// <summary>
        /// Only the first exception is logged, so a fault that repeats every frame cannot flood the
        /// log.
        /// </summary>
        private static bool _warned;

        private static bool _diveInLoaded;
        private static bool _diveInResolved;

        /// <summary>Vista submarina completa activa (para el parche de niebla).</summary>
        internal static bool IsDiving => _diving;

        /// <summary>
        /// Resolved on first access and cached. While the sighsorry.DiveIn plugin is loaded, this
        /// feature stays off, and a failed lookup counts as not loaded.
        /// </summary>
        private static bool DiveInLoaded
        {
            get
            {
                if (!_diveInResolved)
                {
                    _diveInResolved = true;
                    try { _diveInLoaded = Chainloader.PluginInfos.ContainsKey("sighsorry.DiveIn"); }
                    catch { _diveInLoaded = false; }
                }

                return _diveInLoaded;
            }
        }

        /// <summary>True si el equipo guarda la variante Naga o Mírmidon Abisal.</summary>
        internal static bool IsDiverRace(Player player)
        {
            if (player == null) return false;

            // 1) Por aspecto de la malla: funciona igual en host y clientes
            //    (el visual se replica por red; el status effect puede no
            //    existir fuera del host).
            try
            {
                int raceHash = LNE_RaceBodyHiding.RaceHashOf(player.m_visEquipment);
                if (raceHash == NagaRaceHash || raceHash == MyrmidonRaceHash) return true;
            }
            catch
            {
            }

            // 2) Respaldo: la raza activa deja su status effect exclusivo.
            try
            {
                var seMan = player.GetSEMan();
                if (seMan != null && (seMan.HaveStatusEffect(NagaEffectHash) ||
                                      seMan.HaveStatusEffect(MyrmidonEffectHash)))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>Tecla pulsada, con combinaciones (Ctrl/Shift/Alt+tecla).</summary>
        private static bool Held(ConfigEntry<KeyboardShortcut> entry, KeyCode fallback)
        {
            // A null entry falls back to the bare fallback key with no modifiers. MainKey None
            // means unbound and is never held.
            KeyboardShortcut shortcut = entry != null ? entry.Value : new KeyboardShortcut(fallback);
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier)) return false;
            }

            return true;
        }

        /// <summary>Hay un panel de juego abierto (chat, inventario, menú):
        /// las teclas de movimiento deben ser libres para escribir.</summary>
        private static bool InputBlocked()
        {
            // Each check has its own try, so one panel throwing does not skip the checks after it.
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            }
            catch
            {
            }

            try
            {
                if (Console.IsVisible()) return true;
            }
            catch
            {
            }

            try
            {
                if (Menu.IsVisible()) return true;
            }
            catch
            {
            }

            try
            {
                if (InventoryGui.instance != null && InventoryGui.IsVisible()) return true;
            }
            catch
            {
            }

            return false;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void AfterPlayerUpdate(Player __instance)
        {
            // The state is static and tracks a single player, so only the local player is handled.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                Tick(__instance, Time.deltaTime);
            }
            catch (System.Exception e)
            {
                // On any failure, swim depth and camera are restored so the player is not left
                // stuck at a modified depth.
                Stop();
                if (!_warned)
                {
                    _warned = true;
                    UnityEngine.Debug.LogWarning("[LNE NagaDive] " + e);
                }
            }
        }

        private static void Tick(Player p, float dt)
        {
            // A missing config entry counts as enabled.
            bool optIn = LNE_NagaDiveConfig.Enabled == null || LNE_NagaDiveConfig.Enabled.Value;
            if (!optIn || DiveInLoaded || p.IsDead() || p.IsAttached() || !IsDiverRace(p))
            {
                Stop();
                return;
            }

            // Cambio de personaje/spawn: restaurar el personaje anterior.
            if (_player != p)
            {
                Stop();
                _player = p;
                // The vanilla swim depth must be captured before anything writes m_swimDepth. Stop
                // runs first so the previous player gets its own base back.
                _baseDepth = p.m_swimDepth;
                _depth = _baseDepth;
            }

            bool swimming = p.IsSwimming();
            bool blocked = InputBlocked();
            bool diveHeld = !blocked && Held(LNE_NagaDiveConfig.DiveKey, KeyCode.C);
            bool riseHeld = !blocked && Held(LNE_NagaDiveConfig.RiseKey, KeyCode.Space);
            _fast = swimming && !blocked && Held(LNE_NagaDiveConfig.FastKey, KeyCode.LeftShift);

            // Counts seconds without swimming. A single swimming frame resets it.
            if (swimming) _outOfWater = 0f;
            else _outOfWater += dt;

            if (!_diving && diveHeld && swimming)
            {
                _diving = true;
                // The dive resumes no shallower than the base depth.
                _depth = Mathf.Max(_depth, _baseDepth);
                if (!_hinted)
                {
                    _hinted = true;
                    p.Message(MessageHud.MessageType.TopLeft,
                        LNE_Localization.Select("Te sumerges. Espacio: subir · Shift: más rápido",
                            "You dive. Space: swim up · Shift: faster"));
                }
            }

            // Más de un segundo fuera del agua: se acabó la inmersión.
            if (_diving && _outOfWater > 1f) _diving = false;

            if (_diving)
            {
                // Example: 2.5 × 1.6 = 4 units per second, so a 0.02 s frame moves the depth by
                // 0.08.
                float speed = (LNE_NagaDiveConfig.DiveSpeed != null
                                   ? LNE_NagaDiveConfig.DiveSpeed.Value
                                   : 2.5f) * (_fast ? FastFactor() : 1f);
                // Holding both keys cancels out.
                if (diveHeld) _depth += speed * dt;
                if (riseHeld) _depth -= speed * dt;

                // Límites: no pasar de la superficie (con un margen) ni
                // atravesar el fondo.
                float liquid = p.GetLiquidLevel();
                // This is the surface height relative to the player's position. The depth may sit
                // at most 0.3 above it.
                float localTop = liquid - p.transform.position.y;
                _depth = Mathf.Min(_depth, localTop + 0.3f);
                // The Clamp runs after the Min, so the base depth wins over the surface cap. Max
                // keeps the upper bound from falling below the base in shallow water.
                _depth = Mathf.Clamp(_depth, _baseDepth, Mathf.Max(_baseDepth, MaxDepthHere(p)));

                // Rising back to the base depth without the dive key ends the dive. The 0.01
                // absorbs float error.
                if (_depth <= _baseDepth + 0.01f && !diveHeld) _diving = false;
            }

            // While not diving, the base depth is rewritten every frame.
            if (_diving) p.m_swimDepth = _depth;
            else RestoreDepth();

            UpdateCamera(_diving);
        }

        private static float FastFactor() => LNE_NagaDiveConfig.FastMultiplier != null
                                                 ? LNE_NagaDiveConfig.FastMultiplier.Value
                                                 : 1.6f;

        /// <summary>Profundidad máxima bajo el punto: el menor entre la cota
        /// configurada y la distancia hasta el fondo.</summary>
        private static float MaxDepthHere(Player p)
        {
            float liquid = p.GetLiquidLevel();
            // Used when ZoneSystem is missing or throws: 200 below the player, so in practice the
            // config cap decides.
            float ground = p.transform.position.y - 200f;
            try
            {
                if (ZoneSystem.instance != null)
                    ground = ZoneSystem.instance.GetGroundHeight(p.transform.position);
            }
            catch
            {
            }

            float cap = LNE_NagaDiveConfig.MaxDepth != null ? LNE_NagaDiveConfig.MaxDepth.Value : 60f;
            // Example: liquid 30 and ground 10 give 19.6, below the cap of 60. The result can be
            // negative over high ground, and the caller's Max with the base covers that.
            return Mathf.Min(cap, liquid - ground - 0.4f);
        }

        private static void RestoreDepth()
        {
            if (_player != null && _baseDepth >= 0f) _player.m_swimDepth = _baseDepth;
            _depth = _baseDepth;
        }

        private static void Stop()
        {
            RestoreDepth();
            _diving = false;
            _fast = false;
            _outOfWater = 0f;
            UpdateCamera(false);
            // Clearing the player makes the next Tick capture the base depth again.
            _player = null;
            _baseDepth = -1f;
        }

        // ---------- Vista por debajo del agua ----------
        // Mientras dura la inmersión se anula la distancia mínima de la
        // cámara al agua, para que pueda bajar con el personaje; al salir
        // se restaura el valor original.

        private static GameCamera _camera;
        /// <summary>
        /// NaN marks that no original camera value is saved.
        /// </summary>
        private static float _baseMinWater = float.NaN;

        private static void UpdateCamera(bool underwater)
        {
            var cam = GameCamera.instance;
            if (underwater)
            {
                if (cam == null) return;
                if (_camera != cam)
                {
                    // The camera instance changed, so the old camera gets its value back before
                    // the new original is saved.
                    RestoreCamera();
                    _camera = cam;
                    _baseMinWater = cam.m_minWaterDistance;
                }

                // Written every frame while diving, in case something else resets it.
                cam.m_minWaterDistance = -1000f;
            }
            else
            {
                RestoreCamera();
            }
        }

        private static void RestoreCamera()
        {
            if (_camera != null && !float.IsNaN(_baseMinWater)) _camera.m_minWaterDistance = _baseMinWater;
            _camera = null;
            _baseMinWater = float.NaN;
        }

        // ---------- Velocidad extra bajo el agua ----------
        // ×FastMultiplier mientras se nada con la tecla rápida pulsada.

        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        [HarmonyPostfix]
        private static void AfterSpeedMods(SEMan __instance, ref float speed)
        {
            // _fast is only true while swimming with the fast key held. Only the tracked player's
            // SEMan is affected.
            if (!_fast || _player == null || __instance == null || __instance.m_character != _player) return;
            if (!_player.IsSwimming()) return;

            speed *= FastFactor();
        }

        // ---------- Agua oscura por debajo de la superficie ----------
        // Tras SetEnv, si la cámara queda bajo la superficie durante la
        // inmersión, se activa una niebla oscura con densidad mínima
        // configurable; por encima de la superficie se deja intacto.

        private static readonly Color FogColor = new Color(0.05f, 0.20f, 0.24f, 1f);

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyPostfix]
        private static void AfterSetEnv()
        {
            if (!_diving) return;

            // Desactivable por configuración.
            if (LNE_NagaDiveConfig.UnderwaterFog != null && !LNE_NagaDiveConfig.UnderwaterFog.Value) return;

            var cam = Utils.GetMainCamera();
            if (cam == null) return;

            var eye = cam.transform.position;
            // With the camera above the surface, the environment fog is left as SetEnv set it.
            if (eye.y >= Floating.GetLiquidLevel(eye, 1f, LiquidType.Water)) return;

            float density = LNE_NagaDiveConfig.FogDensity != null ? LNE_NagaDiveConfig.FogDensity.Value : 0.045f;
            RenderSettings.fog = true;
            RenderSettings.fogColor = FogColor;
            // Max keeps the fog from ever being thinner than the environment's own.
            RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity, density);
        }
    }
}
