// Stand-in for Dignite's ABP notification module (Dignite.Abp.Notifications): a dispatched notification is
// written to the log with its name, user and placeholders; nothing is delivered.
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Dignite.Abp.Notifications;

public class DigniteAbpNotificationsModule : AbpModule
{
}

public class NotificationData
{
    public Dictionary<string, object> Properties { get; } = new();

    public Dictionary<string, string> Placeholders { get; } = new();

    public NotificationData WithPlaceholder(string name, string value)
    {
        Placeholders[name] = value;
        return this;
    }
}

public interface INotificationDispatchService
{
    Task DispatchAsync(string notificationName, NotificationData data);
}

public class LoggingNotificationDispatchService(ILogger<LoggingNotificationDispatchService> logger)
    : INotificationDispatchService, ITransientDependency
{
    public Task DispatchAsync(string notificationName, NotificationData data)
    {
        logger.LogInformation("Notification {NotificationName} to {User}: {Placeholders}",
            notificationName,
            string.Join(", ", data.Properties.Select(p => $"{p.Key}={p.Value}")),
            string.Join(", ", data.Placeholders.Select(p => $"{p.Key}={p.Value}")));
        return Task.CompletedTask;
    }
}
