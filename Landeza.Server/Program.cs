/*
 * Registers configuration, logging, MongoDB, authentication, localization, controllers and
 * workers, then builds the app and prepares it in a fixed order. When EmbeddedMongo is enabled,
 * mongod is started and awaited until it accepts connections, and only then is DbColl.Init run.
 * After that the middleware is wired: culture from the URL path, Swagger, authentication before
 * authorization, then output caching and controllers.
 */
using Landeza.Server.Common.Controllers;
using Landeza.Server.Common.Data;
using Landeza.Server.Common.Extensions;
using Landeza.Server.Common.Filters;
using Landeza.Server.Common.Json;
using Landeza.Server.Common.Models;
using Landeza.Server.Common.Models.Email;
using Landeza.Server.Common.Services;
using Landeza.Server.Common.Services.EmbeddedMongo;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using MongoDB.Entities;
using Serilog;
using Serilog.Formatting.Compact;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

// Logs go to the console and to a compact-JSON file under ContentRoot/Logs that rolls daily;
// shared: true lets several processes write the same file, and preserveStaticLogger leaves the
// static Log.Logger as it was.
builder.Services.AddSerilog((services, logger) => logger
    .ReadFrom.Configuration(configuration)
    .WriteTo.Console()
    .WriteTo.File(new CompactJsonFormatter(), Path.Combine(builder.Environment.ContentRootPath, "Logs", "log-.json"),
        rollingInterval: RollingInterval.Day, shared: true), preserveStaticLogger: true);

// Each section is bound by its class name, except PlansOptions, which gives its own Section name.
builder.Services.Configure<AppConfiguration>(configuration.GetSection(nameof(AppConfiguration)));
builder.Services.Configure<MongoSettings>(configuration.GetSection(nameof(MongoSettings)));
builder.Services.Configure<EmailConfiguration>(configuration.GetSection(nameof(EmailConfiguration)));
builder.Services.Configure<HashingOptions>(configuration.GetSection(nameof(HashingOptions)));
builder.Services.Configure<PlansOptions>(configuration.GetSection(PlansOptions.Section));

// A single MongoClient serves all three databases, and the singleton holder is created on first
// use and then reused.
builder.Services.AddSingleton(sp =>
{
    MongoSettings settings = sp.GetRequiredService<IOptions<MongoSettings>>().Value;
    MongoClient client = new(settings.ConnectionString);
    return new DbInstanceHolder
    {
        Main = new DB(client.GetDatabase(settings.Database)),
        Identity = new DB(client.GetDatabase(settings.IdentityDatabase)),
        App = new DB(client.GetDatabase(settings.AppDatabase))
    };
});
builder.Services.AddSingleton<DbColl>();
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<BanGate>();
builder.Services.AddSingleton<IPasswordHasher, PasswordHasher>();
builder.Services.AddSingleton<AuthTokenManager>();
builder.Services.AddScoped<IUsersService, UsersService>();
builder.Services.AddScoped<IDataService, DataService>();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddAuth(configuration);
// Both policies accept only a claim whose value is exactly the string "true".
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("isUser", policy => policy.RequireClaim("isUser", "true"))
    .AddPolicy("isAdmin", policy => policy.RequireClaim("isAdmin", "true"));

builder.Services.AddLocalization();
// Lets route templates use a "culture" constraint, checked by LanguageRouteConstraint.
builder.Services.AddRouting(options => options.ConstraintMap.Add("culture", typeof(LanguageRouteConstraint)));
builder.Services.AddOutputCache();
// Because SuppressModelStateInvalidFilter is set, invalid models do not get an automatic 400, so
// actions must check ModelState themselves. Inserting ServerJsonContext at index 0 makes it the
// first resolver tried.
builder.Services.AddControllers(options => options.Filters.Add<OperationCancelledExceptionFilter>())
    .AddApplicationPart(typeof(DataController).Assembly)
    .ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true)
    .AddJsonOptions(options => options.JsonSerializerOptions.TypeInfoResolverChain.Insert(0, ServerJsonContext.Default));
builder.Services.AddSwaggerGen(options => options.DocumentFilter<ExcludeFromSwaggerFilter>());

builder.Services.AddResources();
builder.Services.AddLlm(configuration);
builder.Services.AddWhisper(configuration);
builder.Services.AddEmbeddedMongo(builder);
builder.Services.AddCommonWorkers();

var app = builder.Build();

// Options are read after Build because the manager itself is resolved from the built container.
if (app.Services.GetRequiredService<IOptions<EmbeddedMongoOptions>>().Value.Enabled)
{
    EmbeddedMongoManager mongo = app.Services.GetRequiredService<EmbeddedMongoManager>();
    await mongo.StartAsync(CancellationToken.None);
    // ApplicationStopped callbacks are synchronous, so the stop call blocks until mongod has been
    // killed.
    app.Lifetime.ApplicationStopped.Register(() => mongo.StopAsync(CancellationToken.None).GetAwaiter().GetResult());
}

await app.Services.GetRequiredService<DbColl>().Init(
    app.Services.GetRequiredService<IPasswordHasher>(),
    app.Services.GetServices<IAppPolicyDefaults>().ToList(),
    app.Services.GetRequiredService<Serilog.ILogger>());

// The first language becomes the default culture, so an empty SupportedLanguages array throws at
// startup.
string[] languages = app.Services.GetRequiredService<IOptions<AppConfiguration>>().Value.SupportedLanguages;
app.UseRequestLocalization(options =>
{
    options.SetDefaultCulture(languages[0]).AddSupportedCultures(languages).AddSupportedUICultures(languages);
    // Inserted at index 0 so the path segment is tried before the query string, cookie and
    // Accept-Language providers.
    options.RequestCultureProviders.Insert(0, new PathSegmentRequestCultureProvider { IndexOfCulture = 1 });
});
app.UseSwagger();
// The Swagger JSON is always served, but the UI only in Development.
if (app.Environment.IsDevelopment()) app.UseSwaggerUI();
app.UseAuthentication();
app.UseAuthorization();
app.UseOutputCache();
app.MapControllers();

app.Run();

public partial class Program;
