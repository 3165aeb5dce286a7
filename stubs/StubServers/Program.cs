// Stand-in servers for the parties around the DordaVik library (stubs/ — replacements, not the
// real services): the insurance centre, the hospital's insurance platform, the HIS service, the
// card-reader middleware, the mobile-pay, one-code-pay, e-prescription and cloud-image services.
// All of them listen on one loopback port, each under its own path prefix, and keep their state
// in one SQLite file; seed data comes from data/.
//
// dotnet run --project stubs/StubServers -- [--port 18780] [--db FILE] [--data DIR]
using StubServers;

string port = "18780";
string db = Path.Combine(Path.GetTempPath(), "dordavik-stubservers.db");
string data = Path.Combine(AppContext.BaseDirectory, "data");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = args[i + 1];
    else if (args[i] == "--db") db = args[i + 1];
    else if (args[i] == "--data") data = args[i + 1];
}

Store.Open(db, data);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
var app = builder.Build();

Center.Map(app);          // /center      national interface (infno messages)
Platform.Map(app);        // /insu        insurance platform service (code + params)
His.Map(app);             // /his         HIS service
CardMiddleware.Map(app);  // /card        card-reader middleware on the workstation
MobilePayCenter.Map(app); // /mp          mobile-pay centre
OneCodePayServer.Map(app);// /onecodepay  one-code-pay service
PresCirCenter.Map(app);   // /prescir     e-prescription centre
CloudImageServer.Map(app);// /cloudimage  cloud-image service
PlatformScreens.Map(app);  // /insu        platform services of the management screens
CenterScreens.Map(app);    // /center      centre functions of the management screens

app.MapGet("/", () => "StubServers");
Console.WriteLine("StubServers listening on http://127.0.0.1:" + port);
app.Run();
