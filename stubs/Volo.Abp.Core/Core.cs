// Stand-in for ABP's core (Volo.Abp.Core, Volo.Abp.Timing, Volo.Abp.Guids, Volo.Abp.MultiTenancy,
// Volo.Abp.Security, Volo.Abp.Authorization): only the members this project calls.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Volo.Abp
{
    public class BusinessException : Exception
    {
        /// <summary>
        /// Message falls back to the code in this stub, whereas ABP's BusinessException passes only
        /// the message to the base exception.
        /// </summary>
        public BusinessException(string code = null, string message = null)
            : base(message ?? code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : Exception
    {
        public AbpAuthorizationException(string message = "The current user is not allowed to do this.")
            : base(message)
        {
        }
    }
}

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency
    {
    }

    public interface IAbpLazyServiceProvider
    {
        T LazyGetRequiredService<T>();
    }

    public class AbpLazyServiceProvider(IServiceProvider serviceProvider) : IAbpLazyServiceProvider
    {
        private readonly Dictionary<Type, object> _resolved = new();

        public T LazyGetRequiredService<T>()
        {
            if (!_resolved.TryGetValue(typeof(T), out var service))
                _resolved[typeof(T)] = service = serviceProvider.GetRequiredService<T>();
            return (T)service;
        }
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator
    {
        /// <summary>
        /// Makes version 7 Guids in this stub, whereas ABP's default generator is its sequential
        /// Guid generator.
        /// </summary>
        public Guid Create() => Guid.CreateVersion7();
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }

        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant
    {
        private static readonly AsyncLocal<Guid?> Current = new();

        public Guid? Id => Current.Value;

        public IDisposable Change(Guid? id)
        {
            var previous = Current.Value;
            Current.Value = id;
            return new Restore(() => Current.Value = previous);
        }

        private sealed class Restore(Action action) : IDisposable
        {
            public void Dispose() => action();
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
    }

    public class CurrentUser(IHttpContextAccessor httpContextAccessor) : ICurrentUser
    {
        public Guid? Id => Guid.TryParse(httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
    }
}
