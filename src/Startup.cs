/*
 * Sets up the web API. ConfigureServices registers controllers with Newtonsoft JSON and the custom
 * invalid-model response, an open CORS policy, and JWT bearer authentication keyed by "Jwt:Key"
 * with issuer and audience checks off. It also registers AppState and DirectorAppHelper as
 * singletons, and the remaining services as transient. Configure then wires routing, CORS,
 * authentication, authorization and controller endpoints in the order the framework needs.
 */
using System.Security.Claims;
using System.Text;
using IMSExtentionLibrary;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using test.Business;
using test.Options;

namespace test
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {  
            // Invalid request bodies are answered by ModelStateValidator, so clients get the
            // {error:[{FieldName, ErrorMessage}]} shape instead of the default problem details.
            services.AddControllers().ConfigureApiBehaviorOptions(options => options.InvalidModelStateResponseFactory = ModelStateValidator.ValidateModelState)
                    .AddNewtonsoftJson(options =>
                    {
                        // The default contract resolver keeps property names as declared in C#, so
                        // "UNAME" and "enableDirApp" appear with their declared casing.
                        options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver();
                        // Default and null values are written out, so every property appears in
                        // each response.
                        options.SerializerSettings.DefaultValueHandling = DefaultValueHandling.Include;
                        options.SerializerSettings.NullValueHandling = NullValueHandling.Include;
                        // Reference cycles are skipped instead of throwing during serialization.
                        options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                    });

            services.AddCors(options =>
            {
                // Allows any origin, method and header; UseCors below applies this policy by name.
                options.AddPolicy("CorsPolicy",
                    builder => builder
                    .AllowAnyOrigin()
                    .AllowAnyMethod()
                    .AllowAnyHeader()
                    );
            });


            // "Bearer" becomes the default scheme, so [Authorize] endpoints read the token from
            // the Authorization header.
            services.AddAuthentication("Bearer")
                .AddJwtBearer(options =>
                {
                    options.RequireHttpsMetadata = false;
                    // Keeps the raw token in the authentication properties after validation.
                    options.SaveToken = true;
                    options.TokenValidationParameters =
                        new TokenValidationParameters()
                        {
                            ValidateIssuerSigningKey = true,
                            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(Configuration.GetSection("Jwt:Key").Value)),
                            ValidateIssuer = false,
                            ValidateAudience = false
                        };
                });

            services.AddAuthorization();
            // A single AppState instance shares the session dictionary across all requests; a
            // scoped or transient registration would lose sessions between requests.
            services.AddSingleton<AppState>();
            services.AddSingleton<DirectorAppHelper>();
            services.AddTransient<ServerAccessLogService>();
            services.AddTransient<JwtTokenValidator>();
            services.AddTransient<IClientService, ClientService>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {

            // Detailed exception pages are shown only when the environment is Development.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            app.UseRouting();
            
            // Placed between UseRouting and UseEndpoints, so the policy also covers preflight
            // requests for routed endpoints.
            app.UseCors("CorsPolicy");

            // Authentication must run before authorization, so the user identity exists when
            // policies are checked; swapping the two would reject every [Authorize] endpoint.
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            }
            );      
        }      
    }
}
