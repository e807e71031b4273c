// Stand-in for ABP's distributed event bus on RabbitMQ (Volo.Abp.EventBus.RabbitMQ) over RabbitMQ.Client:
// an event is published to the exchange RabbitMQ:EventBus:ExchangeName under its type's full name as JSON;
// the queue RabbitMQ:EventBus:ClientName is bound to every event that a handler of the loaded modules takes,
// and each message is handled in its own scope and unit of work.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
    }
}

namespace Volo.Abp.EventBus.RabbitMq
{
    public class AbpEventBusRabbitMqModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var eventTypes = context.Services.GetAbpModules().Assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract)
                .SelectMany(t => t.GetInterfaces())
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDistributedEventHandler<>))
                .Select(i => i.GenericTypeArguments[0])
                .Distinct()
                .ToList();
            context.Services.AddSingleton(sp => new RabbitMqDistributedEventBus(
                sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<ILogger<RabbitMqDistributedEventBus>>(), eventTypes));
            context.Services.AddSingleton<IDistributedEventBus>(sp => sp.GetRequiredService<RabbitMqDistributedEventBus>());
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            var bus = context.ServiceProvider.GetRequiredService<RabbitMqDistributedEventBus>();
            bus.StartAsync().GetAwaiter().GetResult();
            context.ServiceProvider.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => bus.DisposeAsync().AsTask().GetAwaiter().GetResult());
        }
    }

    public sealed class RabbitMqDistributedEventBus(
        IConfiguration configuration,
        IServiceScopeFactory scopeFactory,
        ILogger<RabbitMqDistributedEventBus> logger,
        List<Type> eventTypes) : IDistributedEventBus, IAsyncDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly SemaphoreSlim _publishLock = new(1, 1);
        private readonly string _exchangeName = configuration["RabbitMQ:EventBus:ExchangeName"];
        private IConnection _connection;
        private IChannel _publishChannel;
        private IChannel _consumeChannel;

        public async Task StartAsync()
        {
            // Only the host name is read from the connection settings; ABP binds the whole
            // RabbitMQ:Connections:Default section, so settings such as port, user name and
            // password take effect there but not here.
            var factory = new ConnectionFactory { HostName = configuration["RabbitMQ:Connections:Default:HostName"] ?? "localhost" };
            _connection = await factory.CreateConnectionAsync();
            _publishChannel = await _connection.CreateChannelAsync();
            await _publishChannel.ExchangeDeclareAsync(_exchangeName, ExchangeType.Direct, durable: true);

            var queueName = configuration["RabbitMQ:EventBus:ClientName"];
            _consumeChannel = await _connection.CreateChannelAsync();
            await _consumeChannel.QueueDeclareAsync(queueName, durable: true, exclusive: false, autoDelete: false);
            foreach (var eventType in eventTypes)
                await _consumeChannel.QueueBindAsync(queueName, _exchangeName, eventType.FullName!);

            var consumer = new AsyncEventingBasicConsumer(_consumeChannel);
            consumer.ReceivedAsync += OnReceivedAsync;
            await _consumeChannel.BasicConsumeAsync(queueName, autoAck: false, consumer);
        }

        /// <summary>
        /// Publishes at once; ABP's PublishAsync by default waits until the current unit of work
        /// completes before sending, and this stub has no such option.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(eventData, JsonOptions);
            var properties = new BasicProperties { ContentType = "application/json", DeliveryMode = DeliveryModes.Persistent };
            await _publishLock.WaitAsync();
            try
            {
                // The routing key is always the type's full name; ABP also uses this name by
                // default, but takes the name from an EventName attribute where an event type has
                // one.
                await _publishChannel.BasicPublishAsync(_exchangeName, typeof(TEvent).FullName!, false, properties, body);
            }
            finally
            {
                _publishLock.Release();
            }
        }

        private async Task OnReceivedAsync(object sender, BasicDeliverEventArgs args)
        {
            var eventType = eventTypes.FirstOrDefault(t => t.FullName == args.RoutingKey);
            try
            {
                if (eventType != null)
                    await HandleAsync(eventType, JsonSerializer.Deserialize(args.Body.Span, eventType, JsonOptions));
                await _consumeChannel.BasicAckAsync(args.DeliveryTag, false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Handling event {EventName} failed", args.RoutingKey);
                await _consumeChannel.BasicNackAsync(args.DeliveryTag, false, false);
            }
        }

        private async Task HandleAsync(Type eventType, object eventData)
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            var unitOfWork = scope.ServiceProvider.GetService<UnitOfWork>();
            var handlerType = typeof(IDistributedEventHandler<>).MakeGenericType(eventType);
            foreach (var handler in scope.ServiceProvider.GetServices(handlerType))
                await (Task)handlerType.GetMethod(nameof(IDistributedEventHandler<object>.HandleEventAsync))!.Invoke(handler, [eventData])!;
            if (unitOfWork != null)
                await unitOfWork.CompleteAsync();
        }

        public async ValueTask DisposeAsync()
        {
            if (_connection != null)
                await _connection.CloseAsync();
        }
    }
}
