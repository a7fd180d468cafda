using UnityEngine;

namespace ObleTo
{
    // Per-player relay of the Undead feast: the owner's lowering, rising and consumed-corpse
    // messages reach every other client's copy of that player.
    internal sealed class LNE_UndeadCorpseFeastNetworkRelay : MonoBehaviour
    {
        private Player _player;
        private bool _registered;

        internal void Initialize(Player player)
        {
            if (_player == null) _player = player;
            TryRegister();
        }

        private void Update()
        {
            // The net view may not be valid yet when Initialize runs.
            if (!_registered) TryRegister();
        }

        private void TryRegister()
        {
            if (_registered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid()) return;
            _player.m_nview.Register<string>(LNE_UndeadCorpseFeastSystem.GetConsumeRpcName(), RPC_Consume);
            _registered = true;
        }

        internal void Broadcast(string payload)
        {
            TryRegister();
            if (!_registered || _player.m_nview == null || !_player.m_nview.IsValid() || string.IsNullOrWhiteSpace(payload)) return;
            _player.m_nview.InvokeRPC(ZNetView.Everybody, LNE_UndeadCorpseFeastSystem.GetConsumeRpcName(), payload);
        }

        private void RPC_Consume(long sender, string payload)
        {
            // HandleRemoteConsume skips the local player's own echo.
            LNE_UndeadCorpseFeastSystem.HandleRemoteConsume(_player, payload);
        }
    }
}
