/*
 * Adds a numeric quantity field beside the craft button and drives the crafting GUI's multi-craft
 * amount, duration and touch flag from it. The InventoryGui.Awake patch records the GUI's own
 * durations and builds the field. The UpdateRecipe prefix shows or hides the field and reapplies
 * the amount on each update, and the OnCraftPressed prefix commits typed text before the craft
 * starts. Choosing a recipe, or the end of DoCrafting, resets the amount to 1.
 */
using System;
using Valheim.SettingsGui;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using GUIFramework;
using Splatform;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class InventoryGui_Awake_CraftQuantity_Patch
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (__instance == null)
                {
                    return;
                }

                // The baseline single and multi durations are captured before ApplyCraftQuantity
                // starts overwriting m_multiCraftDuration.
                _craftQuantityBaseDuration = __instance.m_craftDuration;
                _craftQuantityBaseMultiDuration = __instance.m_multiCraftDuration;

                // A multi amount of 1 or less is replaced by 5, because GetCraftQuantityDuration
                // divides by one less than this value.
                if (__instance.m_multiCraftAmount > 1)
                {
                    _craftQuantityVanillaMultiAmount = __instance.m_multiCraftAmount;
                }
                else
                {
                    _craftQuantityVanillaMultiAmount = 5;
                }

                CreateCraftQuantityUI(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new Type[] { typeof(Player), typeof(float) })]
        private static class InventoryGui_UpdateRecipe_CraftQuantity_Patch
        {
            // ___m_touchMultiCrafting is the GUI's private flag, passed by reference so it can be
            // set here.
            private static void Prefix(InventoryGui __instance, ref bool ___m_touchMultiCrafting)
            {
                if (_craftQuantityRoot != null)
                {
                    bool active = CraftQuantityEnabled.Value && __instance != null && __instance.InCraftTab();
                    _craftQuantityRoot.SetActive(active);
                }

                if (!CraftQuantityEnabled.Value || __instance == null)
                {
                    return;
                }

                if (!__instance.InCraftTab())
                {
                    // A quantity chosen or crafted in the craft tab is not carried into the
                    // other tabs, which craft one at a time.
                    ___m_touchMultiCrafting = false;
                    return;
                }

                ApplyCraftQuantity(__instance, ref ___m_touchMultiCrafting);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class InventoryGui_OnCraftPressed_CraftQuantity_Patch
        {
            private static void Prefix(InventoryGui __instance, ref bool ___m_touchMultiCrafting)
            {
                if (!CraftQuantityEnabled.Value || __instance == null)
                {
                    return;
                }

                if (!__instance.InCraftTab())
                {
                    return;
                }

                // Text not yet committed through onEndEdit is parsed here, with a missing field
                // read as "1", so the craft uses what the field shows.
                OnCraftQuantityEndEdit(_craftQuantityInput != null ? _craftQuantityInput.text : "1");
                ApplyCraftQuantity(__instance, ref ___m_touchMultiCrafting);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetRecipe")]
        private static class InventoryGui_SetRecipe_CraftQuantity_Patch
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (!CraftQuantityEnabled.Value)
                {
                    return;
                }

                // A newly selected recipe always starts at a quantity of 1.
                SetCraftQuantityAmount(1);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) })]
        private static class InventoryGui_DoCrafting_CraftQuantity_Patch
        {
            private static void Postfix(InventoryGui __instance)
            {
                if (!CraftQuantityEnabled.Value || __instance == null)
                {
                    return;
                }

                // After the craft is queued, set back to 1 for the next craft
                SetCraftQuantityAmount(1);
            }
        }
        private static GameObject _craftQuantityRoot;
        private static TMP_InputField _craftQuantityInput;

        /// <summary>
        /// Clamps the configured maximum to the range 1 to 100, and gives 100 before the entry is
        /// bound. Example: 250 becomes 100, and 0 becomes 1.
        /// </summary>
        private static int GetCraftQuantityMaximum()
        {
            if (CraftQuantityMaximum == null)
            {
                return 100;
            }

            return Mathf.Clamp(CraftQuantityMaximum.Value, 1, 100);
        }

        private static void SetCraftQuantityAmount(int amount)
        {
            // SetTextWithoutNotify updates the field without raising onValueChanged, so
            // OnCraftQuantityChanged is not called back.
            _craftQuantityAmount = Mathf.Clamp(amount, 1, GetCraftQuantityMaximum());

            if (_craftQuantityInput != null)
            {
                _craftQuantityInput.SetTextWithoutNotify(_craftQuantityAmount.ToString());
            }
        }

        /// <summary>
        /// Handles live typing: empty or non-numeric text keeps the previous amount. The text
        /// itself is not rewritten, so with a maximum of 100, typing 150 stores 100 while the field
        /// still shows 150 until editing ends.
        /// </summary>
        private static void OnCraftQuantityChanged(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            if (!int.TryParse(value, out int parsed))
            {
                return;
            }

            _craftQuantityAmount = Mathf.Clamp(parsed, 1, GetCraftQuantityMaximum());
        }

        /// <summary>
        /// Ends an edit. Unparseable text becomes 1, and the clamped amount is written back into
        /// the field.
        /// </summary>
        private static void OnCraftQuantityEndEdit(string value)
        {
            int parsed;

            if (!int.TryParse(value, out parsed))
            {
                parsed = 1;
            }

            SetCraftQuantityAmount(parsed);
        }

        /// <summary>
        /// Interpolates linearly from the single-craft duration to the vanilla multi-craft
        /// duration. Example: a base of 2 s, a multi duration of 6 s and a vanilla amount of 5 give
        /// 1 s per extra item, so 10 items take 2 + 9 = 11 s. A negative step is treated as 0.
        /// </summary>
        private static float GetCraftQuantityDuration(int amount)
        {
            if (amount <= 1)
            {
                return _craftQuantityBaseDuration;
            }

            int vanillaAmount = Mathf.Max(2, _craftQuantityVanillaMultiAmount);
            float deltaPerItem = (_craftQuantityBaseMultiDuration - _craftQuantityBaseDuration) / (vanillaAmount - 1);

            if (deltaPerItem < 0f)
            {
                deltaPerItem = 0f;
            }

            return _craftQuantityBaseDuration + (deltaPerItem * (amount - 1));
        }

        private static void ApplyCraftQuantity(InventoryGui gui, ref bool touchMultiCrafting)
        {
            if (gui == null || !CraftQuantityEnabled.Value)
            {
                return;
            }

            if (!gui.InCraftTab())
            {
                return;
            }

            // Clamps again in case the maximum was lowered after the amount was chosen, and
            // updates the field to match.
            int amount = Mathf.Clamp(_craftQuantityAmount, 1, GetCraftQuantityMaximum());

            if (amount != _craftQuantityAmount)
            {
                SetCraftQuantityAmount(amount);
            }

            gui.m_multiCraftAmount = amount;
            // The touch multi-craft flag is set only when more than one item is wanted.
            touchMultiCrafting = amount > 1;

            if (amount > 1)
            {
                gui.m_multiCraftDuration = GetCraftQuantityDuration(amount);
            }
            else
            {
                // For a single craft, the GUI's original multi-craft duration is put back.
                gui.m_multiCraftDuration = _craftQuantityBaseMultiDuration;
            }
        }

        /// <summary>
        /// Builds the quantity field: a background image copying the craft button's look, a masked
        /// text area and a TextMeshPro label, wired into a TMP_InputField. It is placed 130 units
        /// left of the craft button's position, under the same parent. It starts hidden, and the
        /// UpdateRecipe prefix shows it in the craft tab.
        /// </summary>
        private static void CreateCraftQuantityUI(InventoryGui gui)
        {
            if (gui == null || gui.m_craftButton == null)
            {
                return;
            }

            // A field left over from an earlier InventoryGui is destroyed first, so only one
            // exists.
            if (_craftQuantityRoot != null)
            {
                UnityEngine.Object.Destroy(_craftQuantityRoot);
            }

            RectTransform parent = gui.m_craftButton.GetComponent<RectTransform>();
            if (parent == null)
            {
                return;
            }

            GameObject root = new GameObject("LannoTor_CraftQuantity", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(TMP_InputField));
            root.transform.SetParent(parent.parent, false);

            RectTransform rootRect = root.GetComponent<RectTransform>();
            // The anchors sit at the centre of the craft button's anchor box, so the
            // anchored-position offset is measured from the same point as the button's.
            Vector2 center = new Vector2(
                (parent.anchorMin.x + parent.anchorMax.x) * 0.5f,
                (parent.anchorMin.y + parent.anchorMax.y) * 0.5f);

            rootRect.anchorMin = center;
            rootRect.anchorMax = center;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.sizeDelta = new Vector2(55f, 32f);
            rootRect.anchoredPosition = parent.anchoredPosition + new Vector2(-130f, 0f);

            UnityEngine.UI.Image background = root.GetComponent<UnityEngine.UI.Image>();
            UnityEngine.UI.Image craftImage = gui.m_craftButton.GetComponent<UnityEngine.UI.Image>();

            if (craftImage != null)
            {
                background.sprite = craftImage.sprite;
                background.type = craftImage.type;
                background.material = craftImage.material;
                background.color = craftImage.color;
            }
            else
            {
                background.color = new Color(0f, 0f, 0f, 0.75f);
            }

            GameObject textAreaObject = new GameObject("Text Area", typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D));
            textAreaObject.transform.SetParent(root.transform, false);

            RectTransform textArea = textAreaObject.GetComponent<RectTransform>();
            textArea.anchorMin = Vector2.zero;
            textArea.anchorMax = Vector2.one;
            textArea.offsetMin = new Vector2(6f, 2f);
            textArea.offsetMax = new Vector2(-6f, -2f);

            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(textAreaObject.transform, false);

            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();

            if (gui.m_recipeName != null)
            {
                text.font = gui.m_recipeName.font;
            }

            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            text.enableWordWrapping = false;

            TMP_InputField field = root.GetComponent<TMP_InputField>();
            field.textViewport = textArea;
            field.textComponent = text;
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // Three characters allow up to 999 to be typed; the amount is clamped afterwards.
            field.characterLimit = 3;
            field.targetGraphic = background;
            field.colors = gui.m_craftButton.colors;
            // Set before the listeners are added, so no callback fires for it.
            field.text = "1";

            field.onValueChanged.AddListener(OnCraftQuantityChanged);
            field.onEndEdit.AddListener(OnCraftQuantityEndEdit);

            _craftQuantityRoot = root;
            _craftQuantityInput = field;

            SetCraftQuantityAmount(1);

            root.SetActive(false);
        }
    }
}
