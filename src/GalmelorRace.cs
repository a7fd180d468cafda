/*
 * Two Unity components: one tears down a PlayableGraph and its own GameObject once a delay passes,
 * and one relays explosion points for a player over the network. The relay registers a string RPC
 * on the player's network view, keeps one serialized point pending and sends it to everybody once
 * registration works. Remote copies spawn explosions from that RPC and also from a nonce read from
 * player state every 0.1 s of unscaled time.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;

namespace ObleTo
{
    internal sealed class LNE_MuspelheimPlayableGraphDestroyer : MonoBehaviour
    {
        private UnityEngine.Playables.PlayableGraph _graph;
        private float _destroyTime;

        internal void Init(UnityEngine.Playables.PlayableGraph graph, float duration)
        {
            _graph = graph;
            // Duration is floored at 0.1 s, so Init(graph, 0) still waits 0.1 s before teardown.
            _destroyTime = Time.time + Mathf.Max(0.1f, duration);
        }

        private void Update()
        {
            if (Time.time < _destroyTime) return;
            // The IsValid guard also stops OnDestroy, which follows this Destroy, from destroying
            // the graph a second time.
            if (_graph.IsValid()) _graph.Destroy();
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }
    }

    internal sealed class LNE_MuspelheimLivingFireNetworkRelay : MonoBehaviour
    {
        private Player _player;
        private bool _registered;
        private int _lastExplosionVisualNonce;
        private bool _explosionVisualNonceInitialized;
        private float _nextExplosionVisualPoll;
        private string _pendingExplosionPayload;

        internal void Initialize(Player player)
        {
            // Only the first player is kept; later calls just retry registration.
            if (_player == null) _player = player;
            TryRegister();
        }

        private void Update()
        {
            // Retried each frame because the network view may not be valid yet when Initialize
            // runs.
            if (!_registered) TryRegister();
            if (Time.unscaledTime >= _nextExplosionVisualPoll)
            {
                _nextExplosionVisualPoll = Time.unscaledTime + 0.1f;
                PollExplosionVisualState();
            }
            FlushPendingExplosion();
        }

        private void TryRegister()
        {
            if (_registered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid())
                return;
            try
            {
                _player.m_nview.Register<string>(LNE_MuspelheimLivingFireSystem.GetExplosionRpcName(), RPC_Explosion);
                _registered = true;
            }
            catch
            {
            }
        }

        internal void BroadcastExplosion(Vector3 point)
        {
            // Only the newest point is kept, so a second broadcast before a send replaces the
            // first.
            _pendingExplosionPayload = LNE_MuspelheimLivingFireSystem.SerializePoint(point);
            TryRegister();
            FlushPendingExplosion();
        }

        private void FlushPendingExplosion()
        {
            if (!_registered || string.IsNullOrWhiteSpace(_pendingExplosionPayload) || _player == null || _player.m_nview == null || !_player.m_nview.IsValid())
                return;
            try
            {
                _player.m_nview.InvokeRPC(ZNetView.Everybody, LNE_MuspelheimLivingFireSystem.GetExplosionRpcName(), _pendingExplosionPayload);
                // Cleared only after a send that does not throw, so a failed send is retried from
                // Update.
                _pendingExplosionPayload = null;
            }
            catch
            {
            }
        }

        private void PollExplosionVisualState()
        {
            // The local player is skipped, so only remote copies spawn these visuals.
            if (_player == null || _player == Player.m_localPlayer) return;
            int nonce;
            Vector3 point;
            if (!LNE_MuspelheimLivingFireSystem.TryReadExplosionState(_player, out nonce, out point))
                return;
            // The first read only sets a baseline, so state already present does not replay an
            // explosion.
            if (!_explosionVisualNonceInitialized)
            {
                _lastExplosionVisualNonce = nonce;
                _explosionVisualNonceInitialized = true;
                return;
            }
            if (nonce == _lastExplosionVisualNonce)
                return;
            // The nonce is consumed even for a dead player, so that explosion is dropped, not
            // delayed.
            _lastExplosionVisualNonce = nonce;
            if (!_player.IsDead())
            {
                LNE_MuspelheimLivingFireSystem.SpawnRemoteExplosion(point);
            }
        }

        private void RPC_Explosion(long sender, string payload)
        {
            if (_player == null || _player == Player.m_localPlayer) return;
            Vector3 point;
            // A payload that fails to parse is ignored.
            if (!LNE_MuspelheimLivingFireSystem.TryDeserializePoint(payload, out point))
                return;
            LNE_MuspelheimLivingFireSystem.SpawnRemoteExplosion(point);
        }
    }
}
