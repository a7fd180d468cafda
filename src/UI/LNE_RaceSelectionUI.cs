using UnityEngine;
using UnityEngine.EventSystems;

namespace ObleTo.UI
{
    // The race picker opened at the mirror. The detail panel opens from it.
    public static class LNE_RaceSelectionUI
    {
        private static bool _isOpen;

        public static bool IsOpen => _isOpen;

        /// <summary>True while this picker or the detail panel is open.</summary>
        public static bool IsAnyRacePanelOpen => _isOpen || LNE_RaceDetailPanelUI.IsOpen;

        public static void Show()
        {
            _isOpen = true;
            ActivateUiInput();
        }

        /// <summary>Frees the cursor and makes sure an event system takes UI clicks.</summary>
        public static void ActivateUiInput()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (EventSystem.current != null) EventSystem.current.enabled = true;
        }

        /// <summary>Locks and hides the cursor again once no race panel is left open.</summary>
        public static void RestoreGameplayCursor()
        {
            if (IsAnyRacePanelOpen) return;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }
    }
}
