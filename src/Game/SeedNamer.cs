/*
 * Connects one seed item to the game's text input dialog: GetText supplies the current name, and
 * SetText stores a new name and refreshes the inventory.
 */
namespace ValheimCapsules.Game
{
    /// <summary>Receives the name typed for a filled seed from the game's text input dialog.</summary>
    internal sealed class SeedNamer : TextReceiver
    {
        private readonly ItemDrop.ItemData _item;
        private readonly Inventory _inventory;

        public SeedNamer(ItemDrop.ItemData item, Inventory inventory)
        {
            _item = item;
            _inventory = inventory;
        }

        public string GetText()
        {
            return CapsuleSeedItem.GetName(_item) ?? "";
        }

        public void SetText(string text)
        {
            // Blank input, or a seed emptied after the dialog opened, leaves the old name
            // untouched; the message shows the name as read back after SetName.
            if (string.IsNullOrWhiteSpace(text) || !CapsuleSeedItem.IsFull(_item))
            {
                return;
            }
            CapsuleSeedItem.SetName(_item, text);
            _inventory.Changed(false, false);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Capsule named “" + CapsuleSeedItem.GetName(_item) + "”.", 0, null, false);
        }
    }
}
