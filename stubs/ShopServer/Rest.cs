// Part of the shop stand-in (stubs/ShopServer); not part of the product.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ShopServer;

/// <summary>Shared pieces of the WordPress REST conventions: error bodies, paging, Basic auth.</summary>
public static class Rest
{
    public static IResult Error(int status, string code, string message, long? resourceId = null)
    {
        var data = new JsonObject { ["status"] = status };
        if (resourceId is { } id) data["resource_id"] = id;
        return Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["data"] = data }, statusCode: status);
    }

    public static async Task<JsonObject?> ReadJsonAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    public static IResult InvalidJson() => Error(400, "rest_invalid_json", "O corpo do pedido não é JSON válido.");

    /// <summary>per_page (1..100, default 10) and page, with the X-WP-Total headers WordPress sends.</summary>
    public static IResult Page(HttpRequest request, IEnumerable<JsonObject> items)
    {
        var all = items.ToList();
        // An out-of-range per_page is clamped to 1..100 here, unlike WordPress, which rejects a
        // per_page below 1 or above 100 with a 400 error.
        var perPage = Math.Clamp(int.TryParse(request.Query["per_page"], out var p) ? p : 10, 1, 100);
        var page = Math.Max(1, int.TryParse(request.Query["page"], out var n) ? n : 1);
        request.HttpContext.Response.Headers["X-WP-Total"] = all.Count.ToString();
        request.HttpContext.Response.Headers["X-WP-TotalPages"] = ((all.Count + perPage - 1) / perPage).ToString();
        return Results.Json(all.Skip((page - 1) * perPage).Take(perPage).Select(x => x.DeepClone()).ToList());
    }

    public static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> BasicAuth(
        string user, string password, string code)
        => async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var expected = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            if (AuthenticationHeaderValue.TryParse(header, out var auth) && auth.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) && auth.Parameter == expected)
                return await next(context);
            return Error(401, code, "Credenciais inválidas.");
        };
}
