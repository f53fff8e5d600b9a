/*
 * Builds and runs the local web host. It sets up console logging through Serilog, the JSON format,
 * HTTP clients and the configuration, then scans this assembly for public concrete classes named
 * …Accessor, …Engine or …Manager and registers each as a singleton. It hands those that implement
 * IManagerService to the local invoker and maps its endpoint. All registrations must come before
 * Build.
 */
using System.Text.Json.Serialization;
using App.Local.Accessors;
using App.Local.Managers;
using App.Local.Utilities.Authentication;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Endpoints;
using App.ServiceInvoker.Interfaces;
using Serilog;

// UseSerilog() with no arguments writes through this static logger, so it must exist before the
// host is built.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseSerilog();
// Names as declared and enums as names, as the cloud writes them.
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
builder.Services.AddHttpClient();
// Clients asked for by the name "LongRunning" get a 30-minute timeout; unnamed clients keep the
// default of 100 seconds.
builder.Services.AddHttpClient("LongRunning", c => c.Timeout = TimeSpan.FromMinutes(30));
builder.Services.AddHttpContextAccessor();

// A missing section gives a default-built configuration rather than null.
var appConfiguration = builder.Configuration.GetSection("LocalAppConfiguration").Get<LocalAppConfiguration>() ?? new LocalAppConfiguration();
// The starter kits ship beside the program.
appConfiguration.StarterKitPath = Path.GetFullPath(appConfiguration.StarterKitPath, AppContext.BaseDirectory);
// A relative path is resolved against the program's folder and an absolute one is kept. This
// happens before registration, so every consumer sees full paths.
appConfiguration.DesktopStarterKitPath = Path.GetFullPath(appConfiguration.DesktopStarterKitPath, AppContext.BaseDirectory);
builder.Services.AddSingleton(appConfiguration);
// Being singletons, these two hold one token and one user for the whole process, and each
// request's parse overwrites them.
builder.Services.AddSingleton<TokenStoreService>();
builder.Services.AddSingleton<LocalUserContextService>();
builder.Services.AddSingleton<LocalizerFactory>();
builder.Services.AddSingleton<IAuthHandler, LocalAuthHandler>();

// Every accessor, engine and manager in the build, one instance each: managers such as AppRunManager and
// LocalIdeationManager keep state across calls, and so do the services they lean on.
var serviceTypes = typeof(LocalInsightsManager).Assembly.GetTypes()
    .Where(t => t is { IsClass: true, IsAbstract: false, IsPublic: true, IsGenericTypeDefinition: false }
                && (t.Name.EndsWith("Accessor") || t.Name.EndsWith("Engine") || t.Name.EndsWith("Manager")))
    .ToArray();
foreach (var type in serviceTypes)
{
    builder.Services.AddSingleton(type);
    // Each interface from an App.Local namespace resolves to the same instance as the class
    // itself. When two classes share an interface, the later registration wins for a single
    // resolve.
    foreach (var contract in type.GetInterfaces().Where(i => i.Namespace?.StartsWith("App.Local") == true))
        builder.Services.AddSingleton(contract, sp => sp.GetRequiredService(type));
}
builder.Services.AddSingleton<LegacyGiteaRemoteReconciler>();
builder.Services.AddSingleton<ISupabasePatStore, SecureLocalSupabasePatStore>();
builder.Services.AddSingleton<IAzureDeleteCredentialProbe, AzureSdkDeleteCredentialProbe>();
// Code asking for IInsightsLogger gets the scanned LocalInsightsManager instance, not a second
// object.
builder.Services.AddSingleton<IInsightsLogger>(sp => sp.GetRequiredService<LocalInsightsManager>());
// Only the scanned types that implement IManagerService are made callable through the invoker.
builder.Services.AddLocalInvoker(serviceTypes.Where(t => typeof(IManagerService).IsAssignableFrom(t)).ToArray());

var app = builder.Build();
app.MapLocalInvokerEndpoint();
app.Run();
