// Stands in for the DrataNix API server: an ASP.NET Core application answering the calls the app
// makes (region discovery, sign-in, the regional API under one path prefix per region, signed
// checklist document downloads, geocoding), each computed from the State loaded from a seed file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DrataNix.Api.Model;

namespace DrataNixApi
{
    public static partial class DrataNixApiServer
    {
        // Permissions a route needs: null = no sign-in; empty = any signed-in user; else any of them.
        static readonly int[] Public = null;
        static readonly int[] SignedIn = new int[0];

        public static string DefaultSeedPath => Path.Combine(AppContext.BaseDirectory, "seed.json");

        // Builds the server for url (port 0 picks a free one); console receives the one-time codes.
        public static WebApplication Create(string url, string seedPath, TextWriter console)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders().AddConsole().SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            builder.Services.AddSingleton(State.Load(seedPath ?? DefaultSeedPath, console ?? Console.Out));

            var app = builder.Build();
            // Some services build "{region url}/geofence/..." with a doubled slash.
            app.Use((context, next) =>
            {
                if (context.Request.Path.Value.Contains("//"))
                    context.Request.Path = new PathString(Regex.Replace(context.Request.Path.Value, "/{2,}", "/"));
                return next(context);
            });
            app.UseRouting();
            MapPublicRoutes(app);
            MapRoutes(app);
            return app;
        }

        // The address the started server listens on, e.g. http://127.0.0.1:5080.
        public static string BoundAddress(WebApplication app) =>
            app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();

        public static State StateOf(WebApplication app) => app.Services.GetRequiredService<State>();

        static void MapPublicRoutes(WebApplication app)
        {
            // Region discovery (the app's ApiDiscoveryUrl setting).
            Map(app, "GET", "/regions", Public, c =>
            {
                var partner = c.Query("partnerId");
                int? partnerId = string.IsNullOrEmpty(partner) ? (int?)null : int.Parse(partner);
                return c.State.Regions.Where(r => partnerId == null || r.PartnerId == null || r.PartnerId == partnerId)
                    .Select(r => new ApiDetail { Name = r.Name, Url = $"{c.Host}/{r.Prefix}/", PartnerId = r.PartnerId ?? partnerId, Code = r.Code, IsDefault = r.IsDefault })
                    .ToList();
            });

            // #1 sign-in: a form, answered with tokens or a numbered error.
            Map(app, "POST", "/{region}/v2/user/authenticate", Public, c =>
            {
                if (!c.State.Regions.Any(r => r.Prefix == c.Region))
                    throw new ApiError(404, "There is no such region.");
                var form = c.Form ?? throw new ApiError(400, "A form body is expected.");
                return c.State.Authenticate(c.Region, form["username"], form["password"], form["otp"], form["trust_device"], form["trusted_device_token"]);
            });

            // #12 geocoding, in Google's shape.
            Map(app, "GET", "/geocode/json", Public, c => c.State.Geocode(c.Query("address"), c.Query("key")));

            // Checklist documents behind the signed URLs of v1/checklistFiles/urls.
            Map(app, "GET", "/files/{id}", Public, c =>
            {
                var file = c.State.ChecklistFiles.FirstOrDefault(f => f.ChecklistFileId == c.Route("id"));
                if (file == null || c.Query("sig") != c.State.Sign(file.ChecklistFileId))
                    throw new ApiError(403, "The signature does not match.");
                return new FileReply { Bytes = file.Bytes, ContentType = file.FileContentType };
            });

            // Uploaded checklist photos, where submissions loaded with image URLs point.
            Map(app, "GET", "/uploads/{guid}", Public, c =>
            {
                var upload = c.State.Uploads.FirstOrDefault(u => u.FileGuid == (string)c.Http.Request.RouteValues["guid"])
                    ?? throw new ApiError(404, "There is no such file.");
                return new FileReply { Bytes = Convert.FromBase64String(upload.Base64), ContentType = upload.ContentType };
            });
        }

        // Maps a route whose handler runs under the state's lock; its result is written as
        // Newtonsoft JSON (or as the bytes of a FileReply), an ApiError as its status and body.
        static void Map(WebApplication app, string method, string pattern, int[] permissions, Func<Call, object> handler)
        {
            var state = StateOf(app);
            app.MapMethods(pattern, new[] { method }, async (HttpContext http) =>
            {
                var call = new Call(http, state);
                if (http.Request.HasFormContentType)
                    call.Form = await http.Request.ReadFormAsync();
                else
                    call.Body = await new StreamReader(http.Request.Body).ReadToEndAsync();

                int status = 200;
                object result;
                string json = null;
                lock (state)
                {
                    try
                    {
                        if (permissions != null)
                            call.SignIn(permissions);
                        result = handler(call);
                        if (!(result is FileReply))
                            json = JsonConvert.SerializeObject(result);
                    }
                    catch (ApiError e)
                    {
                        status = e.Status;
                        result = null;
                        json = JsonConvert.SerializeObject(e.Body);
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentNullException || e is JsonException)
                    {
                        status = 400;
                        result = null;
                        json = JsonConvert.SerializeObject(new ErrorResponse { Error = "invalid_request", Message = e.Message });
                    }
                }

                http.Response.StatusCode = status;
                if (result is FileReply file)
                {
                    http.Response.ContentType = file.ContentType;
                    await http.Response.Body.WriteAsync(file.Bytes);
                    return;
                }
                http.Response.ContentType = "application/json; charset=utf-8";
                await http.Response.WriteAsync(json);
            });
        }
    }

    public class FileReply
    {
        public byte[] Bytes { get; set; }
        public string ContentType { get; set; }
    }

    // One request as a handler sees it: the caller, the route, query and body, and the checks
    // that turn into 401/403/404 answers.
    public class Call
    {
        public HttpContext Http { get; }
        public State State { get; }
        public UserRecord User { get; private set; }
        public string Body { get; set; }
        public IFormCollection Form { get; set; }

        public Call(HttpContext http, State state)
        {
            Http = http;
            State = state;
        }

        public string Region => (string)Http.Request.RouteValues["region"];
        public string Host => $"{Http.Request.Scheme}://{Http.Request.Host}";
        public string Query(string name) => Http.Request.Query[name];
        public int Route(string name) => int.Parse((string)Http.Request.RouteValues[name]);
        public int QueryInt(string name) => int.Parse(Query(name));
        public DateTime Ticks(string name) => new DateTime(long.Parse(Query(name)), DateTimeKind.Utc);
        public bool Flag(string name) => bool.Parse(Query(name));
        public T Json<T>() => JsonConvert.DeserializeObject<T>(Body) ?? throw new ApiError(400, "A JSON body is expected.");

        public List<int> Ids(string name) =>
            string.IsNullOrEmpty(Query(name)) ? null : Query(name).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

        public void SignIn(int[] permissions)
        {
            string header = Http.Request.Headers.Authorization;
            var token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            if (token == null || !State.Sessions.TryGetValue(token, out var session) || session.Region != Region)
                throw new ApiError(401, new ErrorResponse { Error = "invalid_token", Message = "Authorization has been denied for this request." });
            User = State.Users.First(u => u.Id == session.UserId);
            if (permissions.Length > 0 && !permissions.Any(User.PermissionIds.Contains))
                throw new ApiError(403, "You do not have permission for this request.");
        }

        public OrganisationRecord Organisation(int id)
        {
            var organisation = State.Organisation(id);
            if (organisation == null || organisation.Region != Region || !User.OrganisationIds.Contains(id))
                throw new ApiError(403, $"You have no access to organisation {id}.");
            return organisation;
        }

        // The items of the route's organisation {orgId}.
        public List<T> OfOrganisation<T>(IEnumerable<T> items, Func<T, int> organisationId)
        {
            var id = Organisation(Route("orgId")).Id;
            return items.Where(i => organisationId(i) == id).ToList();
        }

        public AssetRecord Asset(int id)
        {
            var asset = State.Assets.FirstOrDefault(a => a.Id == id) ?? throw new ApiError(404, $"Asset {id} does not exist.");
            Organisation(asset.OrganisationId);
            return asset;
        }

        public AssetRecord Asset(string routeName = "assetId") => Asset(Route(routeName));

        public TripRecord Trip()
        {
            var trip = State.Trips.FirstOrDefault(t => t.TripId == Route("tripId")) ?? throw new ApiError(404, $"Trip {Route("tripId")} does not exist.");
            Asset(trip.AssetId);
            return trip;
        }
    }
}
