/*
 * Two components tied to a stun tracked by LNE_TaurenStunStatusEffect. LNE_TaurenStunWorldVfx
 * creates one instance of a stun prefab and keeps it above the character each frame. It copies the
 * camera's rotation and spins and bobs the icon using settings read every frame. Once the stun
 * ends, the target dies, or the deadline passes, it removes itself and the instance.
 * LNE_TaurenStunRuntimeController calls UpdateStunRuntime every frame while the target is stunned,
 * and calls StopStunAnimation when it is removed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    internal sealed class LNE_TaurenStunWorldVfx : MonoBehaviour
    {
        private Character _target;
        private GameObject _vfxInstance;
        private Transform _iconTransform;
        private Vector3 _iconBaseLocalPosition;
        private float _endTime;
        private float _randomBobOffset;
        private Transform _head;
        private Collider _body;
        private float _nextAnchorSearch;

        internal void Show(Character target, GameObject prefab, float duration)
        {
            if (target == null || prefab == null)
                return;

            _target = target;
            // Calling Show again can extend the deadline but never shorten it, and duration has a
            // floor of 0.1 seconds. For example, with a deadline of 12 at time 10, a duration of 1
            // keeps 12, while a duration of 5 gives 15.
            _endTime = Mathf.Max(_endTime, Time.time + Mathf.Max(0.1f, duration));

            // Repeated calls reuse the one existing instance.
            if (_vfxInstance == null)
            {
                _vfxInstance = Instantiate(prefab, Vector3.zero, Quaternion.identity);
                _vfxInstance.name = "LNE_VFX_Stun_Instance";
                _vfxInstance.SetActive(true);

                FindIconTransform();
                // The random phase keeps several stunned characters from bobbing in sync.
                _randomBobOffset = UnityEngine.Random.Range(0f, 10f);
            }

            UpdateTransform();
        }

        /// <summary>
        /// Looks for a direct child named "icon", then falls back to the first SpriteRenderer,
        /// including inactive ones. The base position is stored so that bobbing is applied relative
        /// to it.
        /// </summary>
        private void FindIconTransform()
        {
            if (_vfxInstance == null)
                return;

            _iconTransform = _vfxInstance.transform.Find("icon");

            if (_iconTransform == null)
            {
                var renderer = _vfxInstance.GetComponentInChildren<SpriteRenderer>(true);
                if (renderer != null)
                    _iconTransform = renderer.transform;
            }

            if (_iconTransform != null)
            {
                _iconBaseLocalPosition = _iconTransform.localPosition;
            }
            else
            {
                Debug.LogWarning("[LNE Tauren Stun] El prefab LNE_VFX_Stun no tiene un hijo llamado 'icon' ni un SpriteRenderer.");
            }
        }

        private void LateUpdate()
        {
            // Destroy(this) removes only this component; OnDestroy then destroys the spawned
            // instance.
            if (_target == null || _target.IsDead() || Time.time >= _endTime || !LNE_TaurenStunStatusEffect.IsStunned(_target))
            {
                Destroy(this);
                return;
            }

            UpdateTransform();

            if (_iconTransform == null)
                return;

            // Rotación personalizable
            float rotationZ = LNE_TaurenStunStatusEffect.GetWorldVfxRotationSpeed();
            // The speed setting is treated as degrees per second around the icon's local Z axis.
            _iconTransform.Rotate(0f, 0f, rotationZ * Time.deltaTime, Space.Self);

            // Bobbing personalizable
            if (LNE_TaurenStunStatusEffect.GetWorldVfxBobbingEnabled())
            {
                // For example, a bob speed of 2 and an amount of 0.1 move the icon between -0.1
                // and +0.1 with a period of π seconds.
                float bobY = Mathf.Sin((Time.time + _randomBobOffset) * LNE_TaurenStunStatusEffect.GetWorldVfxBobSpeed()) * LNE_TaurenStunStatusEffect.GetWorldVfxBobAmount();
                _iconTransform.localPosition = _iconBaseLocalPosition + (Vector3.up * bobY);
            }
            else
            {
                _iconTransform.localPosition = _iconBaseLocalPosition;
            }
        }

        private void UpdateTransform()
        {
            if (_target == null || _vfxInstance == null)
                return;

            Vector3 anchor = GetAnchorPosition();
            _vfxInstance.transform.position = anchor;

            // Orientación hacia la cámara como Billboard
            var cam = Camera.main;
            if (cam != null)
            {
                // Copying the camera's rotation keeps the flat icon facing the view.
                _vfxInstance.transform.rotation = cam.transform.rotation;
            }

            // The scale is floored at 0.01, so it never collapses to zero or goes negative.
            float scale = Mathf.Max(0.01f, LNE_TaurenStunStatusEffect.GetWorldVfxScale());
            _vfxInstance.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// The height is the largest of three values: the center plus the configured height, the
        /// collider top plus 0.30×scale, and the head plus 0.55×scale. For example, with a center
        /// of 1.0 and height 1.5 (giving 2.5), a collider top of 1.9 (2.2) and a head at 1.7
        /// (2.25), the result is 2.5. X and Z follow the head when one is found.
        /// </summary>
        private Vector3 GetAnchorPosition()
        {
            Vector3 target = _target.GetCenterPoint();
            float minAnchor = target.y + LNE_TaurenStunStatusEffect.GetWorldVfxHeight();

            // The search repeats at most once per second while either the head or the collider is
            // missing, and stops once both are found.
            if (Time.time >= _nextAnchorSearch && (_head == null || _body == null))
            {
                _nextAnchorSearch = Time.time + 1f;
                _head = FindHead(_target);
                _body = _target.GetComponent<Collider>();
            }

            // The scale is floored at 1, so the offsets grow for larger characters but never
            // shrink.
            float scale = Mathf.Max(1f, _target.transform.lossyScale.y);

            // Use the character's collider as a safe lower bound. Head bones can vary
            // between humanoid prefabs.
            if (_body != null && _body.enabled)
                minAnchor = Mathf.Max(minAnchor, _body.bounds.max.y + (0.30f * scale));

            if (_head != null)
            {
                Vector3 headPosition = _head.position;
                minAnchor = Mathf.Max(minAnchor, headPosition.y + (0.55f * scale));
                target.x = headPosition.x;
                target.z = headPosition.z;
            }

            return new Vector3(target.x, minAnchor, target.z);
        }

        /// <summary>
        /// Tries the humanoid Animator's head bone first, taken from the "Visual" child if there is
        /// one. It then searches depth-first for "Head" and then "head". Any exception makes that
        /// attempt fail quietly.
        /// </summary>
        private static Transform FindHead(Character character)
        {
            if (character == null)
                return null;

            try
            {
                Transform visual = character.transform.Find("Visual");
                var animator = visual != null
                    ? visual.GetComponent<Animator>()
                    : character.GetComponentInChildren<Animator>();

                if (animator != null && animator.isHuman)
                {
                    Transform bone = animator.GetBoneTransform(HumanBodyBones.Head);
                    if (bone != null)
                        return bone;
                }
            }
            catch
            {
            }

            try
            {
                Transform head = Utils.FindChild(character.transform, "Head", Utils.IterativeSearchType.DepthFirst);
                if (head == null)
                    head = Utils.FindChild(character.transform, "head", Utils.IterativeSearchType.DepthFirst);
                return head;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removing the component for any reason also destroys the spawned effect.
        /// </summary>
        private void OnDestroy()
        {
            if (_vfxInstance != null)
            {
                Destroy(_vfxInstance);
            }
            _vfxInstance = null;
            _iconTransform = null;
            _target = null;
        }
    }

    internal sealed class LNE_TaurenStunRuntimeController : MonoBehaviour
    {
        private Character _target;

        internal void Init(Character target)
        {
            _target = target;
        }

        /// <summary>
        /// The controller removes itself when the target is gone or no longer stunned.
        /// </summary>
        private void Update()
        {
            if (_target == null || !LNE_TaurenStunStatusEffect.IsStunned(_target))
            {
                Destroy(this);
                return;
            }

            LNE_TaurenStunStatusEffect.UpdateStunRuntime(_target);
        }

        /// <summary>
        /// The stun animation is stopped whenever this component goes away while its target still
        /// exists.
        /// </summary>
        private void OnDestroy()
        {
            if (_target != null)
                LNE_TaurenStunStatusEffect.StopStunAnimation(_target);

            _target = null;
        }
    }
}
