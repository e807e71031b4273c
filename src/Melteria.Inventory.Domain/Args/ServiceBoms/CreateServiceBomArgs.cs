/*
 * Arguments for creating a bill of materials; a null BranchId makes it the branch-less fallback.
 */
namespace Melteria.Inventory.Args.ServiceBoms;

public class CreateServiceBomArgs
{
    public Guid Id { get; set; }
    public Guid ServiceId { get; set; }
    public Guid? BranchId { get; set; }
}
