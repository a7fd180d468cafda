/*
 * Drives the race panel preview. The rotator ticks it about 30 times a second on unscaled time.
 * The input component forwards drags, scrolls and double clicks to the preview's orbit, pan, zoom
 * and reset calls.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ObleTo.UI
{
    internal sealed class LNE_RacePanelPreviewRotator : MonoBehaviour
    {
        /// <summary>
        /// One thirtieth of a second between preview ticks.
        /// </summary>
        private const float PreviewRenderInterval = 33.333335E-3f;
        private float _nextRenderTime;
        private float _lastRenderTime;
        private void OnEnable()
        {
            // A zero next time makes the first Update tick at once, and Dirty asks for a fresh
            // render.
            _nextRenderTime = 0f;
            _lastRenderTime = Time.unscaledTime;
            LNE_RacePanelPreview.Dirty = true;
        }

        private void Update()
        {
            float time = Time.unscaledTime;
            if (time < _nextRenderTime)
                return;
            // Delta is clamped to 0 to 0.25 s, so a 2 s stall advances the preview by only 0.25 s.
            float delta = Mathf.Min(.25f, Mathf.Max(0f, time - _lastRenderTime));
            _lastRenderTime = time;
            _nextRenderTime = time + PreviewRenderInterval;
            LNE_RacePanelPreview.Tick(delta);
        }
    }

    internal sealed class LNE_RacePanelPreviewInput : MonoBehaviour,
        IPointerDownHandler, IBeginDragHandler, IDragHandler, IScrollHandler,
        IPointerClickHandler
    {
        public void OnPointerDown(PointerEventData eventData) { }

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            // Left drag orbits; any other button, such as right or middle, pans.
            if (eventData.button == PointerEventData.InputButton.Left)
                LNE_RacePanelPreview.Orbit(eventData.delta);
            else
                LNE_RacePanelPreview.Pan(eventData.delta);
        }

        public void OnScroll(PointerEventData eventData)
        {
            LNE_RacePanelPreview.Zoom(eventData.scrollDelta.y);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only a left double click resets the view; single clicks do nothing.
            if (eventData.button == PointerEventData.InputButton.Left && eventData.clickCount >= 2)
                LNE_RacePanelPreview.ResetView();
        }
    }
}
