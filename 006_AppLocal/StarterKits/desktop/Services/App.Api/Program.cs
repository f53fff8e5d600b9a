using App.Api;
using App.Api.Managers;

var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<AppConfiguration>(builder.Configuration.GetSection("AppConfiguration"));
builder.Services.AddSingleton<GreetingManager>();
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

var app = builder.Build();
app.UseCors();
app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));
app.MapPost("/api/GreetingManager/Greet", (Contracts.Dto.GreetingRequestDto request, GreetingManager manager) => manager.Greet(request));
app.Run();
