/*
 * Two self-driving effects for the Tiefling's fire. The first is an orb whose glow, particle
 * rates, light and spin speeds are set from a charge value and an instability value. The second is
 * a chain effect that travels along an arc and bursts where it ends. The orb repaints itself each
 * frame only while Auto is non-negative, and its LateUpdate turns the sigil group toward the main
 * camera. Both release their GameObject through LNE_RaceVfxKit when they finish.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo {
internal sealed class LNE_TieflingOrbFx : MonoBehaviour {
internal MeshRenderer Core, Halo, Ring;
internal LNE_VfxBillboard RingSpin;
internal Transform Sigils;
internal MeshRenderer[] SigilRenderers;
internal ParticleSystem[] Flames;
internal ParticleSystem Sparks, Embers;
internal Light Light;
/// <summary>
/// A negative value means no self-painting; a value of 0 or more is repainted as the charge each
/// frame, until the light is switched off.
/// </summary>
internal float Auto = -1f;
private float _spin = 90f, _orbit, _orbitSpeed = 140f;
private void Update() {
if (Auto < 0f) return;
if (Light != null && !Light.enabled) Auto = -1f; else Paint(Auto, 0f);
}
private void LateUpdate() {
float dt = Time.deltaTime;
if (RingSpin != null) RingSpin.Roll += _spin * dt;
_orbit += _orbitSpeed * dt;
Camera cam = Camera.main;
if (Sigils == null || cam == null) return;
Sigils.rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, _orbit);
if (SigilRenderers == null) return;
// Counter-rotating each sigil by the orbit angle keeps it upright while the whole group circles.
for (int i = 0; i < SigilRenderers.Length; i++) if (SigilRenderers[i] != null) SigilRenderers[i].transform.localRotation = Quaternion.Euler(0f, 0f, -_orbit);
}
internal void Paint(float charge, float unstable) {
float time = Time.time;
// Perlin noise gives a flicker factor between 0.85 and 1, and the instance ID offsets the noise so
// that two orbs do not flicker in step.
float flicker = 0.85f + 0.15f * Mathf.PerlinNoise(time * 7f, GetInstanceID() * 0.01f);
Color core = Color.Lerp(new Color(1f, 0.62f, 0.25f, 1f), new Color(1f, 0.92f, 0.72f, 1f), charge);
if (unstable > 0f) core = Color.Lerp(core, LNE_TieflingInfernalSystem.WhiteHot, unstable * Mathf.PingPong(time * (6f + 18f * unstable), 1f));
LNE_RaceVfxKit.Tint(Core, core, (1.4f + 0.8f * charge) * flicker);
LNE_RaceVfxKit.Tint(Halo, new Color(1f, 0.3f, 0.06f, 1f), (0.5f + 0.5f * charge + 0.6f * unstable) * flicker);
LNE_RaceVfxKit.Tint(Ring, new Color(1f, 0.2f, 0.05f, 1f), 0.2f + 0.8f * charge + 0.35f * unstable);
if (SigilRenderers != null) {
Color s = Color.Lerp(new Color(1f, 0.4f, 0.1f, 1f), LNE_TieflingInfernalSystem.WhiteHot, unstable * 0.5f);
for (int i = 0; i < SigilRenderers.Length; i++) LNE_RaceVfxKit.Tint(SigilRenderers[i], s, (0.3f + 0.9f * charge + 0.4f * unstable) * flicker);
}
if (Flames != null && Flames.Length > 0) {
LNE_RaceVfxKit.SetRate(Flames[0], 26f + 30f * charge + 30f * unstable);
if (Flames.Length > 1) LNE_RaceVfxKit.SetRate(Flames[1], 12f + 18f * charge + 24f * unstable);
}
LNE_RaceVfxKit.SetRate(Sparks, 8f + 24f * charge + 30f * unstable);
LNE_RaceVfxKit.SetRate(Embers, 3f + 8f * charge + 16f * unstable);
_spin = 90f + 260f * charge + 500f * unstable;
_orbitSpeed = 140f + 200f * charge + 380f * unstable;
if (Light != null) { Light.intensity = Mathf.Lerp(0.9f, 2.6f, charge) * (1f + 0.6f * unstable) * flicker; Light.range = Mathf.Lerp(1.6f, 4.5f, charge); }
}
internal void Vanish() { Auto = -1f; LNE_RaceVfxKit.Release(gameObject, 0.6f); enabled = false; }
}
internal sealed class LNE_TieflingChainFx : MonoBehaviour {
Vector3 _from, _to;
float _start, _seconds;
bool _done;
/// <summary>
/// The 0.05 s floor keeps the division in Update away from zero.
/// </summary>
internal void Setup(Vector3 from, Vector3 to, float seconds) { _from = from; _to = to; _seconds = Mathf.Max(0.05f, seconds); _start = Time.time; }
private void Update() {
if (_done) return;
float t = Mathf.Clamp01((Time.time - _start) / _seconds);
// The arc height peaks at 0.8 m when t is 0.5 and returns to zero at both ends.
transform.position = Vector3.Lerp(_from, _to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.8f;
if (t < 1f) return;
_done = true;
LNE_TieflingVfx.StrikeBurst(_to);
LNE_RaceVfxKit.Release(gameObject, 0.6f);
}
}
}
