/*
 * Runs a two-step text prompt, name then description, that turns an eligible item in the local
 * player's inventory into a named masterwork. Update watches for T while the inventory is open and
 * the player is not typing in a field, takes the item last shown in a tooltip, and opens the
 * game's text input with this object as receiver. SetText for the name stores the sanitized name
 * and defers the description prompt to the next Update; SetText for the description saves both
 * through LNE_DwarfRacialPassive. Target, stage and pending name persist across frames and
 * ResetFlow clears them after each finish, cancel or invalid target.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ObleTo
{
    internal sealed class LNE_DwarfMasterworkTextReceiver : MonoBehaviour, TextReceiver
    {
        /// <summary>
        /// Tells SetText which prompt it is answering; None means no flow is active.
        /// </summary>
        private enum InputStage { None, Name, Description }

        private ItemDrop.ItemData _target;
        private InputStage _stage = InputStage.None;
        private string _pendingName = "";
        /// <summary>
        /// Set by SetText after a valid name and consumed by the next Update.
        /// </summary>
        private bool _requestDescriptionNextFrame;

        private void Update()
        {
            // Continue with the description prompt only in a fresh frame after the name prompt closed.
            if (_requestDescriptionNextFrame)
            {
                _requestDescriptionNextFrame = false;
                if (!TargetStillValid()) { ResetFlow(); return; }
                RequestDescription();
                return;
            }

            // Hiding the inventory forgets the tooltip item so a later T press cannot act on a
            // stale one.
            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                LNE_DwarfRacialPassive.ClearLastTooltipItem();
                return;
            }

            // Avoid hijacking normal chat, filters, search fields or other text inputs.
            if (!Input.GetKeyDown(KeyCode.T)) return;
            if (IsTypingIntoInputField()) return;

            ItemDrop.ItemData item = LNE_DwarfRacialPassive.LastTooltipItem;
            Player player = Player.m_localPlayer;
            // Eligibility of the item and player is decided by LNE_DwarfRacialPassive; an
            // ineligible press is ignored silently.
            if (!LNE_DwarfRacialPassive.CanNameMasterwork(item, player)) return;
            if (TextInput.m_instance == null)
            {
                ShowCenter(LNE_DwarfRacialPassive.T("No se encontró el TextInput de Valheim.", LNE_Localization.English("Valheim TextInput was not found.")));
                return;
            }

            BeginNaming(item);
        }

        /// <summary>
        /// Starts a fresh flow and discards any earlier state; the 40-character limit matches the
        /// name sanitize in SetText.
        /// </summary>
        private void BeginNaming(ItemDrop.ItemData item)
        {
            _target = item;
            _pendingName = "";
            _stage = InputStage.Name;
            _requestDescriptionNextFrame = false;

            string title = LNE_DwarfRacialPassive.T("Nombre de la Obra Maestra", LNE_Localization.English("Masterwork Name"));
            TextInput.m_instance.RequestText(this, title, 40);
        }

        private void RequestDescription()
        {
            if (TextInput.m_instance == null) { ResetFlow(); return; }
            _stage = InputStage.Description;
            string title = LNE_DwarfRacialPassive.T("Descripción de la Obra Maestra", LNE_Localization.English("Masterwork Description"));
            // The 180-character limit matches the description sanitize in SetText.
            TextInput.m_instance.RequestText(this, title, 180);
        }

        /// <summary>
        /// The name prompt is prefilled with the pending name, which is empty on a new flow; the
        /// description prompt always starts empty.
        /// </summary>
        public string GetText()
        {
            if (_stage == InputStage.Name) return _pendingName ?? "";
            if (_stage == InputStage.Description) return "";
            return "";
        }

        public void SetText(string text)
        {
            // Checked on every answer because the item may have been dropped, moved or used up
            // while the prompt was open.
            if (!TargetStillValid()) { ResetFlow(); return; }
            if (_stage == InputStage.Name)
            {
                string nameValue = LNE_DwarfRacialPassive.Sanitize(text, 40, false);
                // A blank name cancels the whole flow rather than asking again.
                if (string.IsNullOrWhiteSpace(nameValue))
                {
                    ShowCenter(LNE_DwarfRacialPassive.T("Debes escribir un nombre para la Obra Maestra.", LNE_Localization.English("You must enter a name for the Masterwork.")));
                    ResetFlow();
                    return;
                }
                _pendingName = nameValue;
                _requestDescriptionNextFrame = true;
                return;
            }

            if (_stage == InputStage.Description)
            {
                string desc = LNE_DwarfRacialPassive.Sanitize(text, 180, false);
                // On success the message shows the name as read back from storage; on failure it
                // shows the reason from SaveMasterworkName. Either way the flow is reset
                // afterwards.
                if (LNE_DwarfRacialPassive.SaveMasterworkName(_target, Player.m_localPlayer, _pendingName, desc, out string msg))
                    ShowCenter(LNE_DwarfRacialPassive.T("Obra Maestra bautizada: ", LNE_Localization.English("Masterwork named: ")) + LNE_DwarfRacialPassive.GetCustomName(_target));
                else
                    ShowCenter(msg);
                ResetFlow();
            }
        }

        private bool TargetStillValid()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _target == null) return false;
            // The exact item reference must still be in the inventory; any exception counts as
            // invalid.
            try { return player.GetInventory()?.GetAllItems()?.Contains(_target) == true; } catch { return false; }
        }

        private static bool IsTypingIntoInputField()
        {
            try
            {
                EventSystem es = EventSystem.current;
                GameObject selected = es != null ? es.currentSelectedGameObject : null;
                if (selected == null) return false;
                Transform t = selected.transform;
                // Checks the selected object and at most four of its ancestors.
                for (int i = 0; i < 5 && t != null; i++)
                {
                    // Match the concrete type name to catch every InputField variant.
                    Component[] components = t.GetComponents<Component>();
                    foreach (Component component in components)
                    {
                        if (component == null) continue;
                        string typeName = component.GetType().Name ?? "";
                        if (typeName.IndexOf("InputField", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    t = t.parent;
                }
            }
            catch { }
            // Any exception or no match counts as not typing, so the T press is handled.
            return false;
        }
        private void ResetFlow()
        {
            _target = null;
            _stage = InputStage.None;
            _pendingName = "";
            _requestDescriptionNextFrame = false;
        }

        private static void ShowCenter(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Failures to show the message are swallowed.
            try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true); } catch { }
        }
    }
}
