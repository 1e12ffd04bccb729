// Stands in for the DrataNix API server's regional API: the calls under "/{region}/" that need
// a bearer token, with the permission ids each one needs, answered from and applied to the State.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using v3 = DrataNix.Api.Model.v3;

namespace DrataNixApi
{
    public static partial class DrataNixApiServer
    {
        static void MapRoutes(WebApplication app)
        {
            // ---- user and organisation (#2-#9, #11)
            Map(app, "GET", "/{region}/v3/user", SignedIn, c => c.State.UserView(c.User, c.Region, c.Query("roleIds")));
            Map(app, "GET", "/{region}/v2/user/organisations", SignedIn, c => c.State.OrganisationsOf(c.User, c.Region));
            Map(app, "GET", "/{region}/v3/organisation/{orgId}/organisationinfo", SignedIn, c => c.State.OrganisationInfo(c.Organisation(c.Route("orgId"))));
            Map(app, "GET", "/{region}/v3/organisation/{orgId}/departments", new[] { 53, 54 }, c => c.OfOrganisation(c.State.Departments, d => d.OrganisationId));
            Map(app, "GET", "/{region}/v3/organisation/{orgId}/drivers", new[] { 30, 31 }, c => c.OfOrganisation(c.State.Drivers, d => d.OrganisationId));
            Map(app, "GET", "/{region}/v3/organisation/{orgId}/projects", new[] { 38, 39 }, c => c.OfOrganisation(c.State.Projects, p => p.OrganisationId));
            Map(app, "GET", "/{region}/v3/organisation/{orgId}/expensetypes", new[] { 82, 83 }, c => c.OfOrganisation(c.State.ExpenseTypes, t => t.OrganisationId));
            Map(app, "GET", "/{region}/v2/organisation/{orgId}/detailedTaggedAssets", new[] { 66 }, c =>
                c.OfOrganisation(c.State.TaggedAssets, t => t.OrganisationId).Select(c.State.TaggedView).ToList());
            Map(app, "GET", "/{region}/geofence/{orgId}", new[] { 32, 33 }, c => c.OfOrganisation(c.State.GeoFences, f => f.OrganisationId).Where(f => !f.IsDeleted).ToList());
            Map(app, "GET", "/{region}/geofence/{orgId}/bounds", new[] { 32, 33 }, c =>
            {
                var excluded = c.Ids("excludeGeoFenceIDs") ?? new List<int>();
                int minLat = c.QueryInt("minLat"), minLong = c.QueryInt("minLong"), maxLat = c.QueryInt("maxLat"), maxLong = c.QueryInt("maxLong");
                return c.OfOrganisation(c.State.GeoFences, f => f.OrganisationId)
                    .Where(f => !f.IsDeleted && !excluded.Contains(f.GeoFenceId) && f.LowerBoundLatitude <= maxLat && f.UpperBoundLatitude >= minLat
                        && f.LowerBoundLongitude <= maxLong && f.UpperBoundLongitude >= minLong)
                    .OrderByDescending(f => f.Priority).Take(c.QueryInt("topX")).ToList();
            });
            Map(app, "GET", "/{region}/credentials/{id}", SignedIn, c =>
                c.Route("id") == (int)CredentialTypes.GoogleGeocodingApiKey ? new Credential { token = c.State.GeocodingKey } : throw new ApiError(404, "There is no such credential."));

            // ---- assets and their commands (contract: IAssetService)
            Map(app, "GET", "/{region}/v2/organisation/{orgId}/assets", new[] { 11, 12 }, c =>
            {
                var tripBasedOnly = !string.IsNullOrEmpty(c.Query("tripBasedOnly")) && c.Flag("tripBasedOnly");
                return c.OfOrganisation(c.State.Assets, a => a.OrganisationId).Where(a => a.IsTripBased || !tripBasedOnly)
                    .Select(a => c.State.AssetItem(a, c.User)).ToList();
            });
            Map(app, "GET", "/{region}/v3/asset/{assetId}", new[] { 11, 12 }, c => c.State.AssetDetail(c.Asset(), c.User));
            Command(app, "POST", "details", new[] { 12 }, (c, a) =>
            {
                var details = c.Json<AssetDetails>();
                if (string.IsNullOrWhiteSpace(details.Name))
                    throw new ApiError(400, "The asset needs a name.");
                if (details.DepartmentId.HasValue && !c.State.Departments.Any(d => d.DepartmentId == details.DepartmentId && d.OrganisationId == a.OrganisationId))
                    throw new ApiError(400, $"Department {details.DepartmentId} does not exist.");
                if (details.AssetTypeId != 0 && !c.State.AssetTypes.Any(t => t.AssetTypeId == details.AssetTypeId && t.OrganisationId == a.OrganisationId))
                    throw new ApiError(400, $"Asset type {details.AssetTypeId} does not exist.");
                a.Name = details.Name;
                a.Description = details.Description;
                a.DepartmentId = details.DepartmentId;
                a.Code = details.AssetCode;
                a.AssetTypeId = details.AssetTypeId != 0 ? details.AssetTypeId : a.AssetTypeId;
            });
            Command(app, "POST", "movementalert", new[] { 11, 12 }, (c, a) => a.HasMovementAlert = true);
            Command(app, "DELETE", "movementalert", new[] { 11, 12 }, (c, a) => a.HasMovementAlert = false);
            Command(app, "POST", "recoverymode", new[] { 65 }, (c, a) =>
            {
                if (!a.SupportsRecoveryMode)
                    throw new ApiError(400, $"{a.Name} does not support recovery mode.");
                a.InRecoveryMode = true;
                a.RecoveryModeUntil = string.IsNullOrEmpty(c.Query("expirySeconds")) ? (DateTime?)null : DateTime.UtcNow.AddSeconds(c.QueryInt("expirySeconds"));
            });
            Command(app, "DELETE", "recoverymode", new[] { 65 }, (c, a) => a.InRecoveryMode = false);
            Command(app, "POST", "immobiliser", new[] { 65 }, (c, a) => Immobilise(a, true, null));
            Command(app, "DELETE", "immobiliser", new[] { 65 }, (c, a) => Immobilise(a, false, null));
            // A scheduled start makes the asset about to be immobilised; a scheduled end keeps it so until then.
            Command(app, "POST", "immobiliser/scheduled", new[] { 65 }, (c, a) =>
                Immobilise(a, c.Flag("setActive") || a.Immobilised, c.Flag("setActive") ? (DateTime?)null : DateTime.UtcNow.AddSeconds(c.QueryInt("secondsToStart"))));
            Command(app, "POST", "immobiliser/timed", new[] { 65 }, (c, a) => Immobilise(a, c.Flag("setActive"), DateTime.UtcNow.AddSeconds(c.QueryInt("secondsToEnd"))));
            Command(app, "POST", "enable", new[] { 74 }, (c, a) => a.IsEnabled = c.Flag("enable"));

            Map(app, "GET", "/{region}/v3/asset/{assetId}/iomaps", new[] { 11, 12 }, c => c.State.MapsOf(c.Asset()).Cast<AssetIOBaseMap>().ToList());
            Map(app, "GET", "/{region}/v3/asset/{assetId}/iodata/digital", new[] { 11, 12 }, c =>
                c.State.IoData(c.Asset(), null, c.Ticks("startDateUtc"), c.Ticks("endDateUtc")));
            Map(app, "GET", "/{region}/v3/asset/{assetId}/iodata/analog/{ioId}", new[] { 11, 12 }, c =>
                c.State.IoData(c.Asset(), (byte)c.Route("ioId"), c.Ticks("startDateUtc"), c.Ticks("endDateUtc")));
            Map(app, "GET", "/{region}/v3/asset/{assetId}/speed", new[] { 11, 12 }, c =>
            {
                DateTime start = c.Ticks("startDateUtc"), end = c.Ticks("endDateUtc");
                return c.Asset().Points.Where(p => p.Time >= start && p.Time <= end)
                    .Select(p => new AssetSpeedData { DateTimeLocal = p.Time, Value = (int)Math.Round(p.SpeedKmH) }).ToList();
            });

            // ---- expenses and readings (contract: IAssetExpenseService, IAssetReadingService)
            Map(app, "GET", "/{region}/v3/asset/{assetId}/expenses", new[] { 82, 83 }, c =>
            {
                var asset = c.Asset();
                DateTime start = c.Ticks("startDateUtc"), end = c.Ticks("endDateUtc");
                return c.State.Expenses.Where(e => e.AssetId == asset.Id && e.DateUtc >= start && e.DateUtc <= end).OrderByDescending(e => e.DateUtc).ToList();
            });
            Map(app, "POST", "/{region}/v3/asset/{assetId}/expenses", new[] { 82, 83 }, c =>
            {
                var asset = c.Asset();
                var expense = c.Json<v3.AssetExpense>();
                expense.ExpenseId = c.State.Expenses.Select(e => e.ExpenseId).DefaultIfEmpty(0).Max() + 1;
                expense.AssetId = asset.Id;
                expense.OrganisationId = asset.OrganisationId;
                expense.UserCaptured = c.User.Id;
                expense.DateCapturedUtc = DateTime.UtcNow;
                c.State.Complete(expense);
                c.State.Expenses.Add(expense);
                return expense;
            });
            Map(app, "PATCH", "/{region}/v3/asset/{assetId}/expenses/{expenseId}", new[] { 82, 83 }, c =>
            {
                var expense = Expense(c);
                var changed = c.Json<v3.AssetExpense>();
                expense.DateUtc = changed.DateUtc;
                expense.ExpenseTypeId = changed.ExpenseTypeId;
                expense.DriverId = changed.DriverId;
                expense.DepartmentId = changed.DepartmentId;
                expense.ProjectId = changed.ProjectId;
                expense.OdometerMeters = changed.OdometerMeters;
                expense.Amount = changed.Amount;
                expense.Comment = changed.Comment;
                c.State.Complete(expense);
                return expense;
            });
            Map(app, "DELETE", "/{region}/v3/asset/{assetId}/expenses/{expenseId}", new[] { 82, 83 }, c => c.State.Expenses.Remove(Expense(c)));

            Map(app, "GET", "/{region}/v3/asset/{assetId}/readings", new[] { 21, 22 }, c => Readings(c, c.Asset()));
            Map(app, "POST", "/{region}/v3/asset/{assetId}/readings", new[] { 22 }, c =>
            {
                var asset = c.Asset();
                var reading = c.Json<AssetReading>();
                reading.AssetId = asset.Id;
                reading.TimeUtc = reading.TimeUtc.Kind == DateTimeKind.Local ? reading.TimeUtc.ToUniversalTime() : DateTime.SpecifyKind(reading.TimeUtc, DateTimeKind.Utc);
                reading.CreatedUserId = c.User.Id;
                if (c.State.Readings.Any(r => r.AssetId == asset.Id && r.TimeUtc == reading.TimeUtc))
                    throw new ApiError(400, "A reading already exists for this date and time.");
                c.State.Readings.Add(reading);
                return Readings(c, asset);
            });
            Map(app, "DELETE", "/{region}/v3/asset/{assetId}/readings", new[] { 22 }, c =>
            {
                var asset = c.Asset();
                var ticks = long.Parse(c.Query("timeUtc"));
                var reading = c.State.Readings.FirstOrDefault(r => r.AssetId == asset.Id && r.TimeUtc.Ticks == ticks)
                    ?? throw new ApiError(404, "There is no reading at that time.");
                c.State.Readings.Remove(reading);
                return Readings(c, asset);
            });

            // ---- trips (#13-#20)
            Map(app, "GET", "/{region}/v3/asset/{assetId}/trips", new[] { 9 }, c =>
            {
                var asset = c.Asset();
                return c.State.TripsBetween(c.State.Trips.Where(t => t.AssetId == asset.Id), c.Ticks("startDateUtc"), c.Ticks("endDateUtc"))
                    .Select(c.State.TripView).ToList();
            });
            Map(app, "GET", "/{region}/v3/driver/{driverId}/trips", new[] { 77 }, c =>
            {
                var driver = c.State.Drivers.FirstOrDefault(d => d.DriverId == c.Route("driverId")) ?? throw new ApiError(404, "There is no such driver.");
                c.Organisation(driver.OrganisationId);
                var visible = c.State.Assets.Where(a => c.User.OrganisationIds.Contains(a.OrganisationId) && c.State.Organisation(a.OrganisationId).Region == c.Region)
                    .Select(a => a.Id).ToList();
                return c.State.TripsBetween(c.State.Trips.Where(t => t.DriverId == driver.DriverId && visible.Contains(t.AssetId)), c.Ticks("startDateUtc"), c.Ticks("endDateUtc"))
                    .Select(c.State.TripView).ToList();
            });
            // Rows [lat, lng, dataId, timeTicks, km/h], paged after lastDataPoint.
            Map(app, "GET", "/{region}/v3/trip/{tripId}/points", new[] { 9, 77 }, c =>
                State.Page(c.Trip().Points, long.Parse(c.Query("lastDataPoint") ?? "0"), c.QueryInt("maxNumberOfPoints"),
                    p => new[] { p.Lat, p.Lng, p.Id, p.Time.Ticks, p.SpeedKmH }));
            // Rows [dataId, lat, lng, timeTicks, km/h] of an asset (the path holds its id), paged after lastDataId.
            Map(app, "GET", "/{region}/v3/trip/{assetId}/history", new[] { 9 }, c =>
            {
                DateTime start = c.Ticks("startDateTimeUtc"), end = c.Ticks("endDatetimeUtc");
                return State.Page(c.Asset().Points.Where(p => p.Time >= start && p.Time <= end), long.Parse(c.Query("lastDataId") ?? "0"), c.QueryInt("maxNumberOfPoints"),
                    p => new[] { p.Id, p.Lat, p.Lng, p.Time.Ticks, p.SpeedKmH });
            });
            Map(app, "POST", "/{region}/v3/trip/{tripId}/project", new[] { 10 }, c =>
            {
                var trip = c.Trip();
                var id = c.QueryInt("projectId");
                if (id > 0 && !c.State.Projects.Any(p => p.ProjectId == id && p.OrganisationId == c.Asset(trip.AssetId).OrganisationId))
                    throw new ApiError(400, $"Project {id} does not exist.");
                trip.ProjectId = id > 0 ? id : (int?)null;
                return true;
            });
            Map(app, "POST", "/{region}/v3/trip/{tripId}/type", new[] { 10 }, c =>
            {
                var trip = c.Trip();
                var id = c.QueryInt("tripTypeId");
                var type = c.State.TripTypes.FirstOrDefault(t => t.TripTypeId == id && t.OrganisationId == c.Asset(trip.AssetId).OrganisationId);
                if (id > 0 && type == null)
                    throw new ApiError(400, $"Trip type {id} does not exist.");
                trip.TripTypeId = type?.TripTypeId;
                trip.IsBusiness = type?.IsBusiness ?? trip.IsBusiness;
                return true;
            });
            Map(app, "POST", "/{region}/v3/trip/{tripId}/comment", new[] { 10 }, c => c.Trip().Comment = c.Query("comment"));
            Map(app, "POST", "/{region}/v3/trip/{tripId}/designation", new[] { 10 }, c => c.Trip().IsBusiness = c.Flag("isBusiness"));

            // ---- checklists (#21-#26, contract: IChecklistFileService)
            Map(app, "GET", "/{region}/v1/checklistTemplates", new[] { 91, 92, 93, 94 }, c =>
            {
                var organisation = c.Organisation(c.QueryInt("organisationId"));
                var ids = c.Ids("checklistTemplateIds");
                return new ChecklistTemplatesVersioned
                {
                    VersionNumber = organisation.ChecklistTemplateVersion,
                    ChecklistTemplates = c.State.ChecklistTemplates.Where(t => t.OrganisationId == organisation.Id && (ids == null || ids.Contains(t.ChecklistTemplateId)))
                        .Cast<ChecklistTemplateWithQuestions>().ToList()
                };
            });
            Map(app, "POST", "/{region}/v1/checklistSubmission", new[] { 91 }, c =>
            {
                var request = c.Json<ChecklistSubmissionRequest>();
                Template(c, request.OrganisationId, request.ChecklistTemplateId);
                if (request.AssetId.HasValue && c.Asset(request.AssetId.Value).OrganisationId != request.OrganisationId)
                    throw new ApiError(400, $"Asset {request.AssetId} is not in organisation {request.OrganisationId}.");
                var submission = JsonConvert.DeserializeObject<ChecklistSubmission>(JsonConvert.SerializeObject(request));
                submission.ChecklistSubmissionId = c.State.ChecklistSubmissions.Select(s => s.ChecklistSubmissionId).DefaultIfEmpty(0).Max() + 1;
                submission.UserId = c.User.Id;
                submission.ReceivedDateTimeUtc = DateTime.UtcNow;
                submission.Answers = submission.Answers ?? new List<ChecklistAnswer>();
                c.State.Complete(submission);
                c.State.ChecklistSubmissions.Add(submission);
                return submission.ChecklistSubmissionId;
            });
            Map(app, "POST", "/{region}/v1/fileSubmission", new[] { 91 }, c =>
            {
                Template(c, c.QueryInt("organisationId"), c.QueryInt("checklistTemplateId"));
                var file = c.Form?.Files.FirstOrDefault() ?? throw new ApiError(400, "No file was sent.");
                using (var bytes = new MemoryStream())
                {
                    file.CopyTo(bytes);
                    var upload = new Upload
                    {
                        FileGuid = Guid.NewGuid().ToString(),
                        OrganisationId = c.QueryInt("organisationId"),
                        ContentType = file.FileName.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || file.FileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : file.ContentType,
                        Base64 = Convert.ToBase64String(bytes.ToArray())
                    };
                    c.State.Uploads.Add(upload);
                    return new { upload.FileGuid };
                }
            });
            Map(app, "GET", "/{region}/v1/checklistSubmissions/{assetId}", new[] { 92, 93, 94 }, c =>
            {
                var asset = c.Asset();
                return Submissions(c, s => s.AssetId == asset.Id);
            });
            Map(app, "GET", "/{region}/v1/checklistSubmissions/template/{templateId}", new[] { 92, 93, 94 }, c =>
            {
                var template = Template(c, c.QueryInt("organisationId"), c.Route("templateId"));
                return Submissions(c, s => s.ChecklistTemplateId == template.ChecklistTemplateId);
            });
            Map(app, "GET", "/{region}/v1/checklistSubmission/{submissionId}", new[] { 92, 93, 94 }, c =>
            {
                var submission = c.State.ChecklistSubmissions.FirstOrDefault(s => s.ChecklistSubmissionId == c.Route("submissionId"))
                    ?? throw new ApiError(404, "There is no such submission.");
                c.Organisation(submission.OrganisationId);
                return WithImages(c, submission);
            });
            Map(app, "GET", "/{region}/v1/checklistFiles/urls", new[] { 91, 92, 93, 94 }, c =>
            {
                var organisation = c.Organisation(c.QueryInt("organisationId"));
                var ids = c.Ids("checklistFileIds") ?? new List<int>();
                return c.State.ChecklistFiles.Where(f => f.OrganisationId == organisation.Id && ids.Contains(f.ChecklistFileId))
                    .Select(f => new ChecklistFileUrl { OrganisationId = organisation.Id, ChecklistFileId = f.ChecklistFileId, SasSignedUrl = $"{c.Host}/files/{f.ChecklistFileId}?sig={c.State.Sign(f.ChecklistFileId)}" })
                    .ToList();
            });

            // ---- dispatch (#27-#29)
            Map(app, "POST", "/{region}/v1/destinationDispatch/logOnForDuty", new[] { 97 }, c =>
            {
                var duty = c.Json<DestinationDispatchDriverAsset>();
                c.Organisation(duty.OrganisationId);
                var asset = c.State.Assets.FirstOrDefault(a => a.Id == duty.AssetId && a.OrganisationId == duty.OrganisationId)
                    ?? throw new ApiError(400, $"Asset {duty.AssetId} is not in organisation {duty.OrganisationId}.");
                if (c.State.DutyUserByAsset.TryGetValue(asset.Id, out var userId) && userId != c.User.Id)
                    throw new ApiError(400, $"{asset.Name} is already on duty with another user.");
                foreach (var assetId in c.State.DutyUserByAsset.Where(d => d.Value == c.User.Id).Select(d => d.Key).ToList())
                    c.State.DutyUserByAsset.Remove(assetId);
                c.State.DutyUserByAsset[asset.Id] = c.User.Id;
                return true;
            });
            Map(app, "POST", "/{region}/v1/destinationDispatch/logOffDuty", new[] { 97 }, c =>
            {
                var duty = c.Json<DestinationDispatchDriverAsset>();
                c.Organisation(duty.OrganisationId);
                if (c.State.DutyUserByAsset.TryGetValue(duty.AssetId, out var userId) && userId == c.User.Id)
                    c.State.DutyUserByAsset.Remove(duty.AssetId);
                return true;
            });
            // 200 when the request is the caller's and still open; else 400 with the request as it stands.
            Map(app, "POST", "/{region}/v1/destinationDispatch/changeDestinationRequestState", new[] { 97 }, c =>
            {
                var change = c.Json<DestinationDispatchRequestStateChange>();
                c.Organisation(change.OrganisationId);
                var request = c.State.DispatchRequests.FirstOrDefault(r => r.DestinationDispatchId == change.DestinationRequestId && r.OrganisationId == change.OrganisationId)
                    ?? throw new ApiError(400, (object)$"Dispatch request {change.DestinationRequestId} does not exist.");
                var closed = new[] { DestinationDispatchStateEnum.Rejected, DestinationDispatchStateEnum.Completed, DestinationDispatchStateEnum.Cancelled };
                if (request.AssignedUserId != c.User.Id || closed.Contains((DestinationDispatchStateEnum)request.DestinationDispatchStateId))
                    throw new ApiError(400, (object)request);
                request.DestinationDispatchStateId = change.DestinationDispatchStateId;
                request.Reason = change.Message;
                request.LastUpdatedUtcSeconds = State.UnixSeconds(DateTime.UtcNow);
                return true;
            });

            // ---- push notifications (#30-#35), kept per region, user, device and app
            const string push = "/{region}/v3/user/{userId}/notification/push";
            Map(app, "POST", push + "/register", SignedIn, c =>
            {
                var device = c.Json<v3.AppInstallation>();
                var key = DeviceKey(c, device.DeviceIdentifier, ((byte)device.MobileApp).ToString());
                if (!c.State.Installations.TryGetValue(key, out var installation))
                {
                    var types = PushNotificationTypes.AssetAlert | (device.EndOfTripEnabled ? PushNotificationTypes.EndOfTrip : 0)
                        | (c.User.PermissionIds.Contains(97) ? PushNotificationTypes.DestinationDispatchRequest | PushNotificationTypes.DestinationDispatchCancellation : 0);
                    c.State.Installations[key] = new Installation { Device = device, Status = PushNotificationStatus.NewRegistration, Types = (byte)types };
                    return true;
                }
                if (!installation.Device.Equals(device))
                    installation.Status = PushNotificationStatus.Updated;
                installation.Device = device;
                return true;
            });
            Map(app, "GET", push + "/{deviceIdentifier}/status", SignedIn, c => (int)Installation(c).Status);
            Map(app, "POST", push + "/{deviceIdentifier}/setstatus", SignedIn, c =>
            {
                var installation = Installation(c);
                installation.Device.IsEnabled = c.Flag("enabled");
                installation.Status = installation.Device.IsEnabled ? PushNotificationStatus.Enabled : PushNotificationStatus.Disabled;
                return true;
            });
            Map(app, "POST", push + "/config", SignedIn, c => c.State.Installations.Keys.Any(k => k.StartsWith(UserKey(c))));
            Map(app, "GET", push + "/{deviceIdentifier}/types", SignedIn, c => Installation(c).Types);
            Map(app, "POST", push + "/{deviceIdentifier}/enabletypes", SignedIn, c => Installation(c).Types = byte.Parse(c.Query("notificationTypes")));
        }

        // An asset command: applied to the route's asset, answered with the asset as it now is.
        static void Command(WebApplication app, string method, string path, int[] permissions, Action<Call, AssetRecord> apply) =>
            Map(app, method, "/{region}/v3/asset/{assetId}/" + path, permissions, c =>
            {
                var asset = c.Asset();
                if (!asset.IsEnabled && path != "enable" && path != "details")
                    throw new ApiError(400, $"{asset.Name} is disabled.");
                apply(c, asset);
                return c.State.AssetDetail(asset, c.User);
            });

        static void Immobilise(AssetRecord asset, bool active, DateTime? until)
        {
            if (!asset.SupportsImmobilisation)
                throw new ApiError(400, $"{asset.Name} does not support immobilisation.");
            asset.Immobilised = active;
            asset.ImmobilisedUntil = until;
        }

        static v3.AssetExpense Expense(Call c)
        {
            var asset = c.Asset();
            return c.State.Expenses.FirstOrDefault(e => e.AssetId == asset.Id && e.ExpenseId == c.Route("expenseId"))
                ?? throw new ApiError(404, "There is no such expense.");
        }

        static object Readings(Call c, AssetRecord asset) =>
            c.State.Readings.Where(r => r.AssetId == asset.Id).OrderByDescending(r => r.TimeUtc).ToList();

        static Template Template(Call c, int organisationId, int templateId)
        {
            c.Organisation(organisationId);
            return c.State.ChecklistTemplates.FirstOrDefault(t => t.ChecklistTemplateId == templateId && t.OrganisationId == organisationId)
                ?? throw new ApiError(400, $"Checklist template {templateId} is not in organisation {organisationId}.");
        }

        // Submissions finished within the query's dates, newest first.
        static object Submissions(Call c, Func<ChecklistSubmission, bool> filter)
        {
            DateTime start = c.Ticks("startDateUtc"), end = c.Ticks("endDateUtc");
            return c.State.ChecklistSubmissions.Where(s => filter(s) && s.FinishedDateTimeUtc >= start && s.FinishedDateTimeUtc <= end)
                .OrderByDescending(s => s.FinishedDateTimeUtc).Select(s => WithImages(c, s)).ToList();
        }

        static ChecklistSubmission WithImages(Call c, ChecklistSubmission submission) =>
            string.Equals(c.Query("loadImageUrls"), "true", StringComparison.OrdinalIgnoreCase) ? c.State.WithImageUrls(submission, c.Host) : submission;

        // Push settings belong to the signed-in user: another user's path is refused.
        static string UserKey(Call c) =>
            c.Route("userId") == c.User.Id ? $"{c.Region}/{c.User.Id}/" : throw new ApiError(403, "Push settings of another user.");

        static string DeviceKey(Call c, string deviceIdentifier, string appName) => UserKey(c) + deviceIdentifier + "/" + appName;

        static Installation Installation(Call c) =>
            c.State.Installations.TryGetValue(DeviceKey(c, (string)c.Http.Request.RouteValues["deviceIdentifier"], c.Query("appName")), out var installation)
                ? installation
                : throw new ApiError(400, "This device is not registered for push notifications.");
    }
}
