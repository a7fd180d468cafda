using UnityEngine;

namespace ObleTo
{
    // Plays the Undead feast on a remote player's copy: the lowering clip holds its last pose
    // while the corpse is eaten, the rising clip plays once and hands the animator back.
    internal sealed class LNE_UndeadRemoteConsumePlayback : MonoBehaviour
    {
        private LNE_NiflbornAbilityAnimationPlayer _clipPlayer;

        internal void QueuePhase(bool lowering, float speed)
        {
            AnimationClip clip = LNE_UndeadCorpseFeastSystem.GetConsumeClipForNetwork(lowering);
            Animator animator = GetComponentInChildren<Animator>();
            if (clip == null || animator == null) return;
            if (_clipPlayer == null) _clipPlayer = gameObject.AddComponent<LNE_NiflbornAbilityAnimationPlayer>();
            _clipPlayer.Play(animator, clip, speed, lowering ? clip.length : -1f);
        }

        internal void StopPlayback()
        {
            if (_clipPlayer != null) _clipPlayer.StopPlayback();
        }
    }
}
