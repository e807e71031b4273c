/*
 * Permission name constants, built by appending an action suffix to each group's Default; for
 * example PurchaseOrders.Approve equals "Inventory.PurchaseOrders.Approve".
 */
namespace Melteria.Inventory;

public static class InventoryPermissions
{
    public static class PurchaseOrders
    {
        public const string Default = "Inventory.PurchaseOrders";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
        public const string Approve = Default + ".Approve";
        public const string Receive = Default + ".Receive";
    }

    /// <summary>
    /// Bills of materials get only create, edit and delete beyond Default, with no approve or
    /// receive permission.
    /// </summary>
    public static class Boms
    {
        public const string Default = "Inventory.Boms";
        public const string Create = Default + ".Create";
        public const string Edit = Default + ".Edit";
        public const string Delete = Default + ".Delete";
    }
}
