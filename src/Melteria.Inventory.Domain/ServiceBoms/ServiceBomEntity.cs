/*
 * Lists the consumable quantities used by one service, with an optional branch id. SetLines
 * replaces the whole list with no status check or validation, and an empty sequence clears it.
 */
using Melteria.Inventory.Args.ServiceBoms;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Inventory.Domain.ServiceBoms;

public class ServiceBomEntity : CreationAuditedAggregateRoot<Guid>
{
    private readonly List<BomLine> _lines = new();

    public Guid ServiceId { get; private set; }
    public Guid? BranchId { get; private set; }
    public IReadOnlyCollection<BomLine> Lines => _lines;

    private ServiceBomEntity()
    {
    }

    public static ServiceBomEntity Create(CreateServiceBomArgs args) => new()
    {
        Id = args.Id,
        ServiceId = args.ServiceId,
        BranchId = args.BranchId
    };

    public void SetLines(IEnumerable<BomLine> lines)
    {
        _lines.Clear();
        _lines.AddRange(lines);
    }
}
