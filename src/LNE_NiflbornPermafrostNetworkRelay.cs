/*
 * Relays permafrost visual payloads between peers over the player's ZNetView. A string RPC named
 * by GetVisualRpcName is registered, and registration is retried every Update until the network
 * view is valid. Broadcast sends a payload to everybody, and received payloads reach
 * HandleRemoteVisual.
 */
using UnityEngine;

namespace ObleTo
{
    internal sealed class LNE_NiflbornPermafrostNetworkRelay : MonoBehaviour
    {
        private Player _player;
        private bool _registered;

        internal void Initialize(Player player)
        {
            // Only the first player given is kept; later calls just retry registration.
            if (_player == null) _player = player;
            TryRegister();
        }

        private void Update()
        {
            if (!_registered) TryRegister();
        }

        private void TryRegister()
        {
            if (_registered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid()) return;
            try
            {
                _player.m_nview.Register<string>(LNE_NiflbornPermafrostSystem.GetVisualRpcName(), RPC_Visual);
                _registered = true;
            }
            catch { }
        }

        internal void Broadcast(string payload)
        {
            TryRegister();
            // Calls made before registration succeeds, and blank payloads, are dropped without
            // sending.
            if (!_registered || _player == null || _player.m_nview == null
                || !_player.m_nview.IsValid() || string.IsNullOrWhiteSpace(payload)) return;
            try
            {
                _player.m_nview.InvokeRPC(ZNetView.Everybody,
                    LNE_NiflbornPermafrostSystem.GetVisualRpcName(), payload);
            }
            catch { }
        }

        private void RPC_Visual(long sender, string payload)
        {
            // A relay on the local player ignores the RPC, so only copies of remote players apply
            // the payload.
            if (_player == null || _player == Player.m_localPlayer) return;
            LNE_NiflbornPermafrostSystem.HandleRemoteVisual(_player, payload);
        }
    }
}
