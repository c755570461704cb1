/*
 * Treats every "Scavenging Kit" item in the inventory as one pool of charges. It can sum them, or
 * spend one charge from the kit with the fewest and remove that kit when UseCharges reports false.
 */
namespace Derelicts
{
    public static class ScavengingKit
    {
        public static int GetTotalScavengingKitCharges()
        {
            InventoryItem[] kits = GameManager.State.Inventory.GetAllItems("Scavenging Kit");
            int sum = 0;
            foreach (InventoryItem kit in kits)
            {
                sum += kit.Charges;
            }

            return sum;
        }
        
        public static void UseCharge()
        {
            InventoryItem[] kits = GameManager.State.Inventory.GetAllItems("Scavenging Kit");

            InventoryItem toUse = null;
            // Starting bound: a kit holding 100000 charges or more is never picked, and among ties
            // the first kit wins because the comparison is strict.
            int selectedCharge = 100000;
            foreach (InventoryItem kit in kits)
            {
                int charge = kit.Charges;
                if (charge < selectedCharge)
                {
                    selectedCharge = charge;
                    toUse = kit;
                }
            }

            // With no kits nothing is spent, but the actions menu still refreshes.
            if (toUse != null && !toUse.UseCharges(1))
            {
                GameManager.State.Inventory.RemoveItem(toUse);
            }
            
            UIManager.Instance.actionsMenu.UpdateMenu();
        }
    };
}
