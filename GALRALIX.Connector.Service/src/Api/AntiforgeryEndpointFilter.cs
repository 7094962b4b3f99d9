using Microsoft.AspNetCore.Antiforgery;

namespace GALRALIX.Connector.Service.Api;

/// <summary>
/// Checks the antiforgery cookie against the X-CSRF-TOKEN header before a state-changing endpoint
/// runs; the admin pages read the header value from /api/antiforgery/token.
/// </summary>
public static class AntiforgeryEndpointFilter
{
    public static TBuilder ValidateAntiforgery<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            var antiforgery = context.HttpContext.RequestServices.GetRequiredService<IAntiforgery>();
            try
            {
                await antiforgery.ValidateRequestAsync(context.HttpContext);
            }
            catch (AntiforgeryValidationException)
            {
                return Results.BadRequest(new { error = "Pedido recusado: token de segurança em falta ou inválido. Recarregue a página." });
            }

            return await next(context);
        });
}
