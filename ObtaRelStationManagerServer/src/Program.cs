using Microsoft.EntityFrameworkCore;
using ObtaRel.StationManager.Server.Data;
using ObtaRel.StationManager.Server.Modbus;
using ObtaRel.StationManager.Server.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddDbContext<StationManagerDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("StationManager")));
builder.Services.AddDataProtection();

builder.Services.AddScoped<IStationManagerStore, SqliteStationManagerStore>();
builder.Services.AddScoped<SqliteTwilioSettingsStore>();
builder.Services.AddScoped<ITwilioSettingsStore>(services => services.GetRequiredService<SqliteTwilioSettingsStore>());
builder.Services.AddSingleton<IMachineCodeProvider, MachineNameCodeProvider>();
// The licence server's addresses come from configuration so that a run can point them at this
// machine; the licence file and its public key stay the service's own.
builder.Services.AddHttpClient(nameof(StationManagerLicenseService)).AddTypedClient((httpClient, services) =>
{
    var configuration = services.GetRequiredService<IConfiguration>();
    return new StationManagerLicenseService(
        httpClient,
        services.GetRequiredService<IMachineCodeProvider>(),
        services.GetRequiredService<ILogger<StationManagerLicenseService>>(),
        StationManagerLicenseService.LicenseFilePath,
        StationManagerLicenseService.PublicKeyPem,
        configuration["License:ActivationEndpoint"] ?? StationManagerLicenseService.ActivationEndpoint,
        configuration["License:RenewalEndpoint"] ?? StationManagerLicenseService.RenewalEndpoint);
});
builder.Services.AddSingleton<LatestStationValueStore>();
builder.Services.AddSingleton<ModbusTcpHoldingRegisterClient>();
builder.Services.AddSingleton<IHoldingRegisterClient>(services => services.GetRequiredService<ModbusTcpHoldingRegisterClient>());
builder.Services.AddHttpClient<TwilioAlarmNotificationSender>();
builder.Services.AddTransient<IAlarmNotificationSender>(services => services.GetRequiredService<TwilioAlarmNotificationSender>());
builder.Services.AddSingleton<StationAlarmStateService>();
builder.Services.AddScoped<AlarmEscalationNotifier>();
builder.Services.AddHostedService<StationPollingService>();
builder.Services.AddHostedService<LicenseCheckInService>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<StationManagerDbContext>().Database.EnsureCreated();
}

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.MapControllers();
app.MapFallbackToFile("index.html");

app.Run();

public partial class Program;
