/*
 * Tests a quantity field that the plugin adds next to the craft button. Open builds an
 * InventoryGui whose craft button sits in a panel, with one arrow recipe costing 2 wood and 10
 * wood on the player. It then activates the GUI, selects the recipe and finds the added field by
 * its object name. Craft types a quantity, presses craft and advances UpdateRecipe by the given
 * seconds. It returns the player's arrow count.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LannoTor.Tests
{
    public class CraftQuantityTests : PluginTest
    {
        /// <summary>
        /// Shared by Open and Craft, so Open must run first in each test.
        /// </summary>
        private InventoryGui _gui;
        private TMP_InputField _field;
        private Player _player;

        private GameObject Open()
        {
            GameObject panel = new GameObject("Panel", typeof(RectTransform));
            GameObject button = new GameObject("Craft", typeof(RectTransform), typeof(Button));
            button.transform.SetParent(panel.transform, false);
            button.GetComponent<RectTransform>().anchoredPosition = new Vector2(200f, 10f);
            GameObject go = new GameObject("Gui");
            // Keeping the object inactive delays Unity's Awake until the craft button and recipe
            // have been set.
            go.SetActive(false);
            _gui = go.AddComponent<InventoryGui>();
            _gui.m_craftButton = button.GetComponent<Button>();
            GameObject wood = Item("Wood");
            _player = LocalPlayer();
            _player.GetInventory().AddItem(wood, 10);
            _gui.m_availableRecipes.Add(new Recipe
            {
                m_item = Item("Arrow").GetComponent<ItemDrop>(),
                m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2 } }
            });
            go.SetActive(true);
            _gui.SetRecipe(0, false);
            GameObject root = panel.transform.Find("LannoTor_CraftQuantity").gameObject;
            _field = root.GetComponent<TMP_InputField>();
            return root;
        }

        private int Craft(string text, float seconds)
        {
            _field.text = text;
            _gui.OnCraftPressed();
            _gui.UpdateRecipe(_player, seconds);
            return _player.GetInventory().CountItems("$item_arrow");
        }

        [Fact]
        public void CraftsTheTypedQuantity()
        {
            GameObject root = Open();
            Assert.False(root.activeSelf);
            // The field starts hidden. It sits 130 left of the button, so 200 - 130 = 70 at the
            // same y of 10, and it appears on the first UpdateRecipe.
            Assert.Equal(new Vector2(70f, 10f), root.GetComponent<RectTransform>().anchoredPosition);
            _gui.UpdateRecipe(_player, 0f);
            Assert.True(root.activeSelf);

            // 3.9 s is not enough, and the further 0.2 s completes the craft. It yields three
            // arrows for 3 × 2 = 6 wood, leaving 4, and resets the field to 1.
            Assert.Equal(0, Craft("3", 3.9f));
            _gui.UpdateRecipe(_player, 0.2f);
            Assert.Equal(3, _player.GetInventory().CountItems("$item_arrow"));
            Assert.Equal(4, _player.GetInventory().CountItems("$item_wood"));
            Assert.Equal("1", _field.text);

            // Leaving the craft tab hides the field. The next press then crafts the single arrow
            // the field holds, for 4 in total.
            _gui.m_inCraftTab = false;
            _gui.UpdateRecipe(_player, 0f);
            Assert.False(root.activeSelf);
            _gui.OnCraftPressed();
            _gui.UpdateRecipe(_player, 2f);
            Assert.Equal(4, _player.GetInventory().CountItems("$item_arrow"));
        }

        [Fact]
        public void ClampsParsesAndResets()
        {
            Open();
            Setting<bool>("CraftQuantity", "Enabled").Value = false;
            // With the feature off, typing 3 still crafts one. Unparsable text also falls back to
            // one, for 2 in total.
            Assert.Equal(1, Craft("3", 2f));
            Setting<bool>("CraftQuantity", "Enabled").Value = true;
            Assert.Equal(2, Craft("abc", 2f));

            // Input is clamped to MaximumCraftAmount, 100 by default, and the field is rewritten
            // to the clamped value.
            Craft("250", 0f);
            Assert.Equal("100", _field.text);
            Setting<int>("CraftQuantity", "MaximumCraftAmount").Value = 10;
            Craft("250", 0f);
            Assert.Equal("10", _field.text);

            _field.text = "7";
            // Selecting a recipe resets the field to 1.
            _gui.SetRecipe(0, false);
            Assert.Equal("1", _field.text);
        }
    }
}
