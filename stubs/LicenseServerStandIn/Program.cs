// Stand-in for the Evtavan licence server, which can't be had here. A small HTTP server on 127.0.0.1
// (port from the first argument) that answers the endpoints LicenseClient calls, in the JSON shapes of
// Evtavan.Licensing.Models, and always refuses: no key is valid, none is activated or deactivated.
// It makes no key and accepts none. Start: dotnet run --project stubs/LicenseServerStandIn -- 5080
using System.Net;
using System.Text.Json;
using Evtavan.Licensing.Models;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"License server stand-in listening on http://127.0.0.1:{port} (refuses every key)");

while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Answer(ctx));
}

static void Answer(HttpListenerContext ctx)
{
    var req = ctx.Request;
    var route = $"{req.HttpMethod} {req.Url!.AbsolutePath.TrimEnd('/')}";
    object body;
    var status = 200;
    try
    {
        switch (route)
        {
            case "GET /api/license/validate":
                var key = req.QueryString["key"];
                var product = req.QueryString["product"];
                body = new ValidateResponse
                {
                    Valid = false,
                    Message = string.IsNullOrWhiteSpace(key)
                        ? "No license key was given."
                        : $"License key {key} is not valid for {(string.IsNullOrWhiteSpace(product) ? "this product" : product)}.",
                };
                break;
            case "POST /api/license/activate":
                var act = ReadSeat(req);
                body = new ActivateResponse
                {
                    Activated = false,
                    Message = string.IsNullOrWhiteSpace(act.LicenseKey)
                        ? "No license key was given."
                        : $"License key {act.LicenseKey} is not recognised by the license server.",
                };
                break;
            case "POST /api/license/deactivate":
                var deact = ReadSeat(req);
                body = new DeactivateResponse
                {
                    Deactivated = false,
                    Message = $"License key {deact.LicenseKey} has no activation on machine {deact.MachineId}.",
                };
                break;
            default:
                status = 404;
                body = new { message = $"No endpoint {route}." };
                break;
        }
    }
    catch (JsonException ex)
    {
        status = 400;
        body = new { message = "The request body is not valid JSON: " + ex.Message };
    }

    Console.WriteLine($"{route} -> {status}");
    var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType());
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

// Body of activate / deactivate as LicenseClient sends it: {"licenseKey":"...","machineId":"..."}.
static Seat ReadSeat(HttpListenerRequest req) =>
    JsonSerializer.Deserialize<Seat>(req.InputStream, JsonSerializerOptions.Web) ?? new Seat(null, null);

record Seat(string? LicenseKey, string? MachineId);
