/*
 * Configures and starts the gRPC host. It sets up PostgreSQL through AppDbContext, a per-request
 * AuthConfig built from the caller's claims, JWT bearer authentication and the service endpoints.
 * Config.Settings is set first so that helpers created with new() see the configuration. The
 * schema is created before the app takes requests.
 */
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using RMS.GrpcService.Context;
using RMS.GrpcService.HelperSettings;
using RMS.GrpcService.Services;
using RMS.GrpcService.Services.AuthHelper;
using RMS.GrpcService.Services.AuthUtility;
using RMS.Utility.Forms;

var builder = WebApplication.CreateBuilder(args);

Config.Settings = builder.Configuration;

builder.Services.AddGrpc();
builder.Services.AddDbContext<AppDbContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddHttpContextAccessor();
// Read once at startup and shared by every request's AuthConfig.
var organization = builder.Configuration.GetSection("Organization").Get<OrganizationOptions>()!;
// Scoped, so each request gets an AuthConfig from its own user. Outside a request HttpContext is
// null, and so is the principal passed.
builder.Services.AddScoped(sp => AuthConfigFactory.FromPrincipal(sp.GetRequiredService<IHttpContextAccessor>().HttpContext?.User, organization));

var jwt = builder.Configuration.GetSection("Jwt");
var jwtOptions = jwt.Get<JwtOptions>()!;
// Also bound for injection as IOptions<JwtOptions>, while jwtOptions feeds the validation
// parameters here.
builder.Services.Configure<JwtOptions>(jwt);
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options => options.TokenValidationParameters = new TokenValidationParameters {
        ValidIssuer = jwtOptions.Issuer,
        ValidAudience = jwtOptions.Audience,
        IssuerSigningKey = jwtOptions.SigningKey,
    })
    // The cookie scheme that the technician jobs read the caller from takes the caller of the bearer token.
    .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, options => options.ForwardAuthenticate = JwtBearerDefaults.AuthenticationScheme);
builder.Services.AddAuthorization();

var app = builder.Build();

// AppDbContext is scoped, so it is resolved from a scope that is created for the schema step and
// disposed after it.
using (var scope = app.Services.CreateScope()) {
    await scope.ServiceProvider.GetRequiredService<AppDbContext>().CreateSchemaAsync();
}

// Authentication must come before authorization so that the user is set when the policies run.
app.UseAuthentication();
app.UseAuthorization();

app.MapGrpcService<AuthenticationService>();
app.MapGrpcService<AnnouncementService>();
app.MapGrpcService<CommiteeService>();
app.MapGrpcService<InquiryService>();
app.MapGrpcService<PanicService>();
app.MapGrpcService<DashboardService>();
app.MapGrpcService<ManagementService>();
app.MapGrpcService<ProviderService>();
app.MapGrpcService<FacilityService>();
app.MapGrpcService<FacilityBookingService>();
app.MapGrpcService<ComplaintService>();
app.MapGrpcService<DocBannerService>();
app.MapGrpcService<VisitorService>();
app.MapGrpcService<TechnicianService>();
app.MapGrpcService<UserService>();
app.MapGrpcService<ResidenceService>();

app.Run();

public partial class Program { }
