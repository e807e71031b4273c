// Stand-in for ABP's MVC integration (Volo.Abp.AspNetCore.Mvc): application services served as controllers on
// conventional routes, one unit of work per request, exceptions answered as {"error":{"code","message"}}.
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.AspNetCore.Mvc;

public class AbpAspNetCoreMvcModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddControllers(options =>
            {
                options.Conventions.Add(new AbpServiceConvention());
                options.Filters.Add<AbpUowActionFilter>();
            })
            .ConfigureApplicationPartManager(manager =>
            {
                foreach (var assembly in services.GetAbpModules().Assemblies)
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
                manager.FeatureProviders.Add(new AbpAppServiceControllerFeatureProvider());
            })
            .AddControllersAsServices();
        services.AddAbpAuthorization();
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        var app = context.GetApplicationBuilder();
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}

public class AbpAppServiceControllerFeatureProvider : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo typeInfo)
        => typeof(ApplicationService).IsAssignableFrom(typeInfo) && typeInfo.IsPublic && !typeInfo.IsAbstract && !typeInfo.ContainsGenericParameters;
}

public class AbpServiceConvention : IApplicationModelConvention
{
    /// <summary>
    /// Only these six prefixes choose a verb in this stub, whereas ABP also maps Put to PUT, Insert
    /// and Post to POST, and Patch to PATCH.
    /// </summary>
    private static readonly (string Prefix, string Verb)[] Verbs =
    [
        ("Get", "GET"), ("Create", "POST"), ("Add", "POST"), ("Update", "PUT"), ("Delete", "DELETE"), ("Remove", "DELETE")
    ];

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers.Where(c => typeof(ApplicationService).IsAssignableFrom(c.ControllerType)))
        {
            // Only the AppService suffix is removed in this stub, whereas ABP also strips suffixes
            // such as ApplicationService and Service.
            var controllerName = Kebab(Regex.Replace(controller.ControllerType.Name, "AppService$", ""));
            foreach (var action in controller.Actions)
                ConfigureAction(controllerName, action);
        }
    }

    private static void ConfigureAction(string controllerName, ActionModel action)
    {
        var name = Regex.Replace(action.ActionMethod.Name, "Async$", "");
        var (prefix, verb) = Verbs.FirstOrDefault(v => name.StartsWith(v.Prefix));
        var rest = verb == null ? name : name[prefix.Length..];
        verb ??= "POST";
        if (rest == "List")
            rest = "";

        var hasId = action.Parameters.Any(IsIdParameter);
        var template = $"api/app/{controllerName}" + (hasId ? "/{id}" : "") + (rest.Length > 0 ? "/" + Kebab(rest) : "");
        var selector = action.Selectors[0];
        action.Selectors.Clear();
        action.Selectors.Add(selector);
        selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template));
        selector.ActionConstraints.Add(new HttpMethodActionConstraint([verb]));
        selector.EndpointMetadata.Add(new HttpMethodMetadata([verb]));

        foreach (var parameter in action.Parameters)
        {
            var source = IsIdParameter(parameter) ? BindingSource.Path
                : IsSimple(parameter.ParameterType) || verb is "GET" or "DELETE" ? BindingSource.Query
                : BindingSource.Body;
            parameter.BindingInfo = new BindingInfo { BindingSource = source };
        }
    }

    private static bool IsIdParameter(ParameterModel parameter)
        => parameter.ParameterName == "id" && parameter.ParameterType == typeof(Guid);

    private static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime);
    }

    private static string Kebab(string name) => Regex.Replace(name, "(?<!^)([A-Z])", "-$1").ToLowerInvariant();
}

public class AbpUowActionFilter(ILogger<AbpUowActionFilter> logger) : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Only the first model-state error is returned in this stub, whereas ABP's response lists
        // every validation error.
        if (!context.ModelState.IsValid)
        {
            var error = context.ModelState.Values.SelectMany(v => v.Errors).First();
            context.Result = Error(StatusCodes.Status400BadRequest, "Validation", string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception?.Message : error.ErrorMessage);
            return;
        }

        var unitOfWork = context.HttpContext.RequestServices.GetService<UnitOfWork>();
        var executed = await next();
        var exception = executed.Exception;
        if (exception == null && unitOfWork != null)
        {
            try
            {
                await unitOfWork.CompleteAsync();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
        if (exception == null)
            return;

        if (unitOfWork != null)
            await unitOfWork.DisposeAsync();
        executed.Result = ToResult(exception, context.HttpContext.User.Identity?.IsAuthenticated == true);
        executed.ExceptionHandled = true;
    }

    private IActionResult ToResult(Exception exception, bool authenticated)
    {
        switch (exception)
        {
            case BusinessException business:
                return Error(StatusCodes.Status403Forbidden, business.Code, business.Message);
            case EntityNotFoundException:
                return Error(StatusCodes.Status404NotFound, "EntityNotFound", exception.Message);
            case AbpAuthorizationException:
                return Error(authenticated ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized, "Authorization", exception.Message);
            case ValidationException:
                return Error(StatusCodes.Status400BadRequest, "Validation", exception.Message);
            default:
                logger.LogError(exception, "Unhandled exception");
                return Error(StatusCodes.Status500InternalServerError, "InternalError", "An internal error occurred during your request!");
        }
    }

    private static ObjectResult Error(int statusCode, string code, string message)
        => new(new { error = new { code, message } }) { StatusCode = statusCode };
}
