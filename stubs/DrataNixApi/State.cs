// Stands in for the DrataNix API server's data: what the seed file holds (regions, users,
// organisations, assets, trips, checklists, ...) kept in memory, the device points computed
// from the seeded trips, and what the app posts afterwards (sessions, one-time codes, trusted
// devices, captures, uploads, commands, dispatch duty, push registrations).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using v2 = DrataNix.Api.Model.v2;
using v3 = DrataNix.Api.Model.v3;

namespace DrataNixApi
{
    public class Region
    {
        public string Name { get; set; }
        public string Prefix { get; set; }
        public string Code { get; set; }
        public int? PartnerId { get; set; }
        public bool IsDefault { get; set; }
    }

    public class UserRecord
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public List<int> OrganisationIds { get; set; }
        public List<int> PermissionIds { get; set; }
        public int? DriverId { get; set; }
        public bool RequiresOtp { get; set; }
        public bool IsSuspended { get; set; }
        public bool IsDisabled { get; set; }
        public bool UseImperialDistance { get; set; }
    }

    public class OrganisationRecord
    {
        public int Id { get; set; }
        public string Region { get; set; }
        public string Name { get; set; }
        public List<short> FunctionalityIds { get; set; }
        public int ChecklistTemplateVersion { get; set; }
    }

    public class AssetRecord
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int AssetTypeId { get; set; }
        public int? DepartmentId { get; set; }
        public int? ProjectId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int DeviceTypeId { get; set; }
        public string DeviceSerial { get; set; }
        public string ICCID { get; set; }
        public int? AllocatedDriverId { get; set; }
        public string DriverMobileNumber { get; set; }
        public bool IsTripBased { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public byte BatteryLevelStatus { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public long OdometerMeters { get; set; }
        public int RunSeconds { get; set; }
        public bool HasMovementAlert { get; set; }
        public bool SupportsRecoveryMode { get; set; }
        public bool InRecoveryMode { get; set; }
        public bool SupportsImmobilisation { get; set; }
        public bool Immobilised { get; set; }
        public string IoMaps { get; set; }

        [JsonIgnore] public List<Point> Points { get; set; }
        [JsonIgnore] public DateTime? RecoveryModeUntil { get; set; }
        [JsonIgnore] public DateTime? ImmobilisedUntil { get; set; }
    }

    public class TripRecord
    {
        public int TripId { get; set; }
        public int AssetId { get; set; }
        public DateTime Start { get; set; }
        public int Minutes { get; set; }
        public bool InProgress { get; set; }
        public double[][] Route { get; set; }
        public int? DriverId { get; set; }
        public int? ProjectId { get; set; }
        public int? TripTypeId { get; set; }
        public bool IsBusiness { get; set; }
        public string Comment { get; set; }

        [JsonIgnore] public DateTime? End { get; set; }
        [JsonIgnore] public List<Point> Points { get; set; }
    }

    // One position report of a device; Trip is null for a parked heartbeat.
    public class Point
    {
        public long Id;
        public DateTime Time;
        public double Lat;
        public double Lng;
        public double SpeedKmH;
        public double Meters;
        public TripRecord Trip;
    }

    // An IO map with the raw value it reads while parked and while driving.
    public class IoMap : AssetIOBaseMap
    {
        public int ParkedRaw { get; set; }
        public int DrivingRaw { get; set; }
        public bool ShouldSerializeParkedRaw() => false;
        public bool ShouldSerializeDrivingRaw() => false;
    }

    public class TaggedAssetRecord
    {
        public int AssetId { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public int GatewayAssetId { get; set; }
        public byte TagTypeId { get; set; }
        public string TagTypeName { get; set; }
        public string TagSerial { get; set; }
        public decimal? Temperature { get; set; }
        public decimal? Humidity { get; set; }
        public decimal? BatteryVoltage { get; set; }
        public sbyte? TxPower { get; set; }
        public sbyte? Rssi { get; set; }
    }

    public class Place
    {
        public string Address { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class Upload
    {
        public string FileGuid { get; set; }
        public int OrganisationId { get; set; }
        public string ContentType { get; set; }
        public string Base64 { get; set; }
    }

    public class ChecklistDocument : ChecklistFile
    {
        public string Content { get; set; }
        public string Base64 { get; set; }
        public bool ShouldSerializeContent() => false;
        public bool ShouldSerializeBase64() => false;

        [JsonIgnore] public byte[] Bytes => Base64 != null ? Convert.FromBase64String(Base64) : Encoding.UTF8.GetBytes(Content ?? "");
    }

    public class Template : ChecklistTemplateWithQuestions
    {
        public int OrganisationId { get; set; }
        public List<int> FileIds { get; set; } = new List<int>();
        public bool ShouldSerializeOrganisationId() => false;
        public bool ShouldSerializeFileIds() => false;
    }

    public class Session
    {
        public int UserId;
        public string Region;
    }

    public class Installation
    {
        public v3.AppInstallation Device;
        public PushNotificationStatus Status;
        public byte Types;
    }

    public class ApiError : Exception
    {
        public int Status { get; }
        public object Body { get; }

        public ApiError(int status, object body) : base(body as string ?? (body as ErrorResponse)?.Message)
        {
            Status = status;
            Body = body;
        }

        public ApiError(int status, string message, ApiResponseErrorEnum? code = null)
            : this(status, new ErrorResponse
            {
                Error = code.HasValue ? typeof(ApiResponseErrorEnum).GetField(code.ToString()).GetCustomAttribute<DescriptionAttribute>().Description : "invalid_request",
                Message = message,
                ErrorDescription = message,
                ErrorUri = code.HasValue ? ((short)code.Value).ToString() : null
            })
        {
        }
    }

    public class State
    {
        const int PointSeconds = 5;       // a moving device reports every 5 s
        const int HeartbeatMinutes = 60;  // a parked one every hour
        const int HistoryDays = 4;        // heartbeats go back this many days

        public string GeocodingKey { get; set; }
        public List<Region> Regions { get; set; } = new List<Region>();
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();
        public List<OrganisationRecord> Organisations { get; set; } = new List<OrganisationRecord>();
        public List<AssetType> AssetTypes { get; set; } = new List<AssetType>();
        public List<MapOverlay> MapOverlays { get; set; } = new List<MapOverlay>();
        public List<v3.Driver> Drivers { get; set; } = new List<v3.Driver>();
        public List<v3.Project> Projects { get; set; } = new List<v3.Project>();
        public List<v3.Department> Departments { get; set; } = new List<v3.Department>();
        public List<v3.TripType> TripTypes { get; set; } = new List<v3.TripType>();
        public List<v3.AssetExpenseType> ExpenseTypes { get; set; } = new List<v3.AssetExpenseType>();
        public List<v3.AssetExpense> Expenses { get; set; } = new List<v3.AssetExpense>();
        public List<AssetReading> Readings { get; set; } = new List<AssetReading>();
        public Dictionary<string, List<IoMap>> IoMaps { get; set; } = new Dictionary<string, List<IoMap>>();
        public List<AssetRecord> Assets { get; set; } = new List<AssetRecord>();
        public List<TripRecord> Trips { get; set; } = new List<TripRecord>();
        public List<TaggedAssetRecord> TaggedAssets { get; set; } = new List<TaggedAssetRecord>();
        public List<GeoFence> GeoFences { get; set; } = new List<GeoFence>();
        public List<Place> Places { get; set; } = new List<Place>();
        public List<Template> ChecklistTemplates { get; set; } = new List<Template>();
        public List<ChecklistDocument> ChecklistFiles { get; set; } = new List<ChecklistDocument>();
        public List<ChecklistSubmission> ChecklistSubmissions { get; set; } = new List<ChecklistSubmission>();
        public List<Upload> Uploads { get; set; } = new List<Upload>();
        public List<DestinationDispatchRequest> DispatchRequests { get; set; } = new List<DestinationDispatchRequest>();

        // Issued and posted after loading.
        [JsonIgnore] public TextWriter Console { get; set; }  // where one-time codes are delivered
        public Dictionary<string, Session> Sessions { get; } = new Dictionary<string, Session>();
        public Dictionary<string, Session> TrustedDevices { get; } = new Dictionary<string, Session>();
        public List<(int UserId, string Code, DateTime Until)> Otps { get; } = new List<(int, string, DateTime)>();
        public Dictionary<int, int> DutyUserByAsset { get; } = new Dictionary<int, int>();
        public Dictionary<string, Installation> Installations { get; } = new Dictionary<string, Installation>();
        readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);

        static readonly Regex SeedTime = new Regex(@"^(seconds:)?today([+-]\d+)? (\d{1,2}):(\d{2})$");

        // Reads the seed: "today-1 08:15" becomes that UTC time (the day before when it would lie
        // in the future), "seconds:today..." its Unix seconds; question configurations may be objects.
        public static State Load(string path, TextWriter console)
        {
            var now = DateTime.UtcNow;
            var json = JObject.Parse(File.ReadAllText(path));
            foreach (var value in json.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                var match = SeedTime.Match((string)value.Value);
                if (!match.Success)
                    continue;
                var time = now.Date.AddDays(match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0)
                    .AddHours(int.Parse(match.Groups[3].Value)).AddMinutes(int.Parse(match.Groups[4].Value));
                if (time > now)
                    time = time.AddDays(-1);
                value.Value = match.Groups[1].Success ? (object)UnixSeconds(time) : time;
            }
            foreach (var question in json.SelectTokens("ChecklistTemplates[*].ChecklistQuestions[*]"))
            {
                if (question["ConfigurationJson"] is JObject configuration)
                    question["ConfigurationJson"] = configuration.ToString(Formatting.None);
            }

            var state = json.ToObject<State>();
            state.Console = console;
            state.Materialise(now);
            return state;
        }

        void Materialise(DateTime now)
        {
            foreach (var trip in Trips)
            {
                if (trip.InProgress)
                    trip.Start = now.AddMinutes(-trip.Minutes);
                else if (trip.Start.AddMinutes(trip.Minutes) > now.AddMinutes(-1))
                    trip.Start = trip.Start.AddDays(-1);
            }

            foreach (var asset in Assets)
            {
                // Trips of one asset never overlap: an earlier one that would moves back a day.
                var trips = Trips.Where(t => t.AssetId == asset.Id).OrderByDescending(t => t.Start).ToList();
                for (int i = 1; i < trips.Count; i++)
                {
                    while (trips[i].Start.AddMinutes(trips[i].Minutes) > trips[i - 1].Start)
                        trips[i].Start = trips[i].Start.AddDays(-1);
                }
                trips = trips.OrderBy(t => t.Start).ToList();

                var points = new List<Point>();
                var position = new[] { asset.Latitude, asset.Longitude };
                var parked = new List<(DateTime From, double[] At)> { (DateTime.MinValue, position) };
                foreach (var trip in trips)
                {
                    trip.End = trip.InProgress ? (DateTime?)null : trip.Start.AddMinutes(trip.Minutes);
                    trip.Points = new List<Point>();
                    var waypoints = new[] { position }.Concat(trip.Route).ToList();
                    int count = trip.Minutes * 60 / PointSeconds + 1;
                    for (int i = 0; i < count; i++)
                    {
                        var at = Along(waypoints, (double)i / (count - 1));
                        var point = new Point { Time = trip.Start.AddSeconds(i * PointSeconds), Lat = at[0], Lng = at[1], Trip = trip };
                        var previous = trip.Points.LastOrDefault();
                        if (previous != null)
                        {
                            point.Meters = Distance(previous.Lat, previous.Lng, point.Lat, point.Lng);
                            point.SpeedKmH = point.Meters / PointSeconds * 3.6;
                        }
                        trip.Points.Add(point);
                    }
                    points.AddRange(trip.Points);
                    position = waypoints.Last();
                    parked.Add((trip.End ?? DateTime.MaxValue, position));
                }

                for (var time = now.Date.AddDays(-HistoryDays); time <= now; time = time.AddMinutes(HeartbeatMinutes))
                {
                    if (trips.Any(t => t.Start <= time && (t.End ?? now) >= time))
                        continue;
                    var at = parked.Last(p => p.From <= time).At;
                    points.Add(new Point { Time = time, Lat = at[0], Lng = at[1] });
                }

                asset.Points = points.OrderBy(p => p.Time).ToList();
                for (int i = 0; i < asset.Points.Count; i++)
                    asset.Points[i].Id = asset.Id * 10000000L + i + 1;
            }

            foreach (var template in ChecklistTemplates)
                template.ChecklistFiles = ChecklistFiles.Where(f => template.FileIds.Contains(f.ChecklistFileId)).Cast<ChecklistFile>().ToList();
            foreach (var file in ChecklistFiles)
                file.FileSize = file.Bytes.Length;
            foreach (var submission in ChecklistSubmissions)
                Complete(submission);
            foreach (var expense in Expenses)
                Complete(expense);
            foreach (var fence in GeoFences)
            {
                var radius = (fence.PointRadiusMeters ?? 0) / 111320.0;
                fence.UpperBoundLatitude = E7(fence.Points.Max(p => p[0]) + radius);
                fence.LowerBoundLatitude = E7(fence.Points.Min(p => p[0]) - radius);
                fence.UpperBoundLongitude = E7(fence.Points.Max(p => p[1]) + radius);
                fence.LowerBoundLongitude = E7(fence.Points.Min(p => p[1]) - radius);
            }
        }

        // ---- users, sessions and one-time codes

        public OrganisationRecord Organisation(int id) => Organisations.FirstOrDefault(o => o.Id == id);

        public bool InRegion(UserRecord user, string region) =>
            user.OrganisationIds.Any(id => Organisation(id)?.Region == region);

        public AuthenticateResponse Authenticate(string region, string email, string password, string otp, string trustDevice, string trustedDeviceToken)
        {
            var user = Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
            if (user == null || !InRegion(user, region))
                throw new ApiError(401, new ErrorResponse { Error = "invalid_grant", ErrorDescription = "The user name or password is incorrect." });
            if (user.Password != password)
                throw new ApiError(400, "The email or password is incorrect.", ApiResponseErrorEnum.InvalidPassword);
            if (user.IsDisabled)
                throw new ApiError(400, "This account has been disabled.", ApiResponseErrorEnum.UserDisabled);
            if (user.IsSuspended)
                throw new ApiError(400, "This account has been suspended.", ApiResponseErrorEnum.UserSuspended);

            string trustedToken = null;
            if (user.RequiresOtp)
            {
                if (!string.IsNullOrEmpty(trustedDeviceToken))
                {
                    if (!TrustedDevices.TryGetValue(trustedDeviceToken, out var device) || device.UserId != user.Id || device.Region != region)
                        throw new ApiError(400, "This device is not trusted. Sign in with a one-time code.", ApiResponseErrorEnum.InvalidDeviceToken);
                }
                else if (!string.IsNullOrEmpty(otp))
                {
                    if (!Otps.Any(o => o.UserId == user.Id && o.Code == otp && o.Until > DateTime.UtcNow))
                        throw new ApiError(400, "The one-time code is invalid or has expired.", ApiResponseErrorEnum.OtpInvalid);
                    if (string.Equals(trustDevice, "true", StringComparison.OrdinalIgnoreCase))
                        TrustedDevices[trustedToken = NewToken()] = new Session { UserId = user.Id, Region = region };
                }
                else
                {
                    var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                    Otps.Add((user.Id, code, DateTime.UtcNow.AddMinutes(10)));
                    Console.WriteLine($"OTP for {user.Email}: {code}");
                    Console.Flush();
                    throw new ApiError(400, "A one-time code has been sent. Enter it to sign in.", ApiResponseErrorEnum.OtpMissing);
                }
            }

            var token = NewToken();
            Sessions[token] = new Session { UserId = user.Id, Region = region };
            return new AuthenticateResponse { AccessToken = token, TokenType = "bearer", ExpiresIn = "86399", TrustedDeviceToken = trustedToken };
        }

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        public v3.User UserView(UserRecord user, string region, string roleIds)
        {
            var roles = string.IsNullOrEmpty(roleIds) ? null : roleIds.Split(',').Select(int.Parse).ToList();
            return new v3.User
            {
                Id = user.Id,
                Email = user.Email,
                Firstname = user.Firstname,
                Surname = user.Surname,
                IsEnabled = !user.IsDisabled,
                IsSuspended = user.IsSuspended,
                UseImperialDistance = user.UseImperialDistance,
                GroupSeparator = ",",
                DecimalSeparator = ".",
                PermissionIds = user.PermissionIds.Where(p => roles == null || roles.Contains(p)).ToList(),
                DriverId = Drivers.Any(d => d.DriverId == user.DriverId && Organisation(d.OrganisationId)?.Region == region) ? user.DriverId : null
            };
        }

        // ---- organisations

        public List<v2.Organisation> OrganisationsOf(UserRecord user, string region) =>
            user.OrganisationIds.Select(Organisation).Where(o => o?.Region == region)
                .Select(o => new v2.Organisation { Id = o.Id, Name = o.Name, NoAssets = Assets.Count(a => a.OrganisationId == o.Id) })
                .ToList();

        public v3.OrganisationInfo OrganisationInfo(OrganisationRecord organisation) => new v3.OrganisationInfo
        {
            FunctionalityIds = organisation.FunctionalityIds,
            Drivers = Drivers.Where(d => d.OrganisationId == organisation.Id).ToList(),
            Projects = Projects.Where(p => p.OrganisationId == organisation.Id).ToList(),
            Departments = Departments.Where(d => d.OrganisationId == organisation.Id).ToList(),
            TripTypes = TripTypes.Where(t => t.OrganisationId == organisation.Id).ToList(),
            Versions = new OrganisationVersion { ProjectVersion = 1, DepartmentVersion = 1, ChecklistTemplateVersion = organisation.ChecklistTemplateVersion },
            MapOverlays = organisation.FunctionalityIds.Contains((short)OrganisationFunctionalityIds.MapOverlays)
                ? MapOverlays.Where(m => m.OrganisationId == organisation.Id).ToList() : new List<MapOverlay>(),
            AssetTypes = AssetTypes.Where(t => t.OrganisationId == organisation.Id).ToList()
        };

        // ---- assets: their state now, computed from their points and the commands given

        public Point LastPoint(AssetRecord asset) => asset.Points.LastOrDefault(p => p.Time <= DateTime.UtcNow);

        public bool InTrip(AssetRecord asset) => LastPoint(asset)?.Trip is TripRecord trip && trip.End == null;

        public bool RecoveryMode(AssetRecord asset) =>
            asset.InRecoveryMode && (asset.RecoveryModeUntil == null || asset.RecoveryModeUntil > DateTime.UtcNow);

        public bool ImmobilisedOrAboutToBe(AssetRecord asset) =>
            asset.Immobilised && (asset.ImmobilisedUntil == null || asset.ImmobilisedUntil > DateTime.UtcNow);

        // Odometer and run seconds at a time: the last reading before it (or the seeded values)
        // plus the driving done since.
        public long Odometer(AssetRecord asset, DateTime time)
        {
            var reading = Readings.Where(r => r.AssetId == asset.Id && r.OdometerReadingMeters != null && r.TimeUtc <= time).OrderBy(r => r.TimeUtc).LastOrDefault();
            var from = reading?.TimeUtc ?? DateTime.MinValue;
            return (reading?.OdometerReadingMeters ?? asset.OdometerMeters)
                + (long)asset.Points.Where(p => p.Time > from && p.Time <= time).Sum(p => p.Meters);
        }

        public int RunSeconds(AssetRecord asset, DateTime time)
        {
            var reading = Readings.Where(r => r.AssetId == asset.Id && r.RunHourReadingSeconds != null && r.TimeUtc <= time).OrderBy(r => r.TimeUtc).LastOrDefault();
            var from = reading?.TimeUtc ?? DateTime.MinValue;
            return (reading?.RunHourReadingSeconds ?? asset.RunSeconds)
                + asset.Points.Count(p => p.Trip != null && p.Time > from && p.Time <= time && p != p.Trip.Points[0]) * PointSeconds;
        }

        static double Localised(double kilometres, UserRecord user) =>
            Math.Round(user.UseImperialDistance ? kilometres * 0.621371 : kilometres);

        void Fill(v2.Asset item, AssetRecord asset, UserRecord user)
        {
            var last = LastPoint(asset);
            var inTrip = InTrip(asset);
            var speed = inTrip ? (short)Localised(last.SpeedKmH, user) : (short)0;
            item.Id = asset.Id;
            item.AssetTypeId = asset.AssetTypeId;
            item.DepartmentId = asset.DepartmentId;
            item.ProjectId = asset.ProjectId;
            item.Name = asset.Name;
            item.Code = asset.Code;
            item.SpeedLocalized = speed;
            item.InTrip = asset.IsTripBased ? inTrip : (bool?)null;
            item.BatteryLevelStatus = asset.BatteryLevelStatus;
            item.IsTripBased = asset.IsTripBased;
            item.Heading = inTrip ? Heading(last.Trip.Points) : (short)0;
            item.LastConnectedUtc = last?.Time;
            item.DeviceTypeId = asset.DeviceTypeId;
            item.AllocatedDriverId = asset.AllocatedDriverId;
            item.LastLatitude = (decimal?)last?.Lat;
            item.LastLongitude = (decimal?)last?.Lng;
            item.IsEnabled = asset.IsEnabled;
            item.DeviceSerial = asset.DeviceSerial;
            item.InOrEnteringRecoveryMode = RecoveryMode(asset);
            item.ImmobilisedOrAboutToBeImmobilised = ImmobilisedOrAboutToBe(asset);
            var ago = last == null ? "never" : Ago(DateTime.UtcNow - last.Time);
            item.StatusHumanized = !asset.IsEnabled ? "Disabled"
                : inTrip ? (speed > 0 ? $"Moving at {speed} {(user.UseImperialDistance ? "mph" : "km/h")}" : "Stopped in trip")
                : asset.IsTripBased ? $"Parked, last report {ago}" : $"Last report {ago}";
        }

        public v2.Asset AssetItem(AssetRecord asset, UserRecord user)
        {
            var item = new v2.Asset();
            Fill(item, asset, user);
            return item;
        }

        public v3.AssetDetailed AssetDetail(AssetRecord asset, UserRecord user)
        {
            var detail = new v3.AssetDetailed();
            Fill(detail, asset, user);
            var last = LastPoint(asset);
            var driving = InTrip(asset);
            // v2/v3.AssetDetailed re-declare these; the JSON carries the re-declared ones.
            detail.Code = asset.Code;
            detail.DeviceSerial = asset.DeviceSerial;
            detail.DeviceTypeId = asset.DeviceTypeId;
            detail.LastLatitude = (decimal?)last?.Lat;
            detail.LastLongitude = (decimal?)last?.Lng;
            detail.LastConnectedUtc = last?.Time;
            detail.InOrEnteringRecoveryMode = RecoveryMode(asset);
            detail.ImmobilisedOrAboutToBeImmobilised = ImmobilisedOrAboutToBe(asset);
            detail.AssetTypeId = asset.AssetTypeId;
            detail.DepartmentId = asset.DepartmentId;
            detail.Description = asset.Description;
            detail.ICCID = asset.ICCID;
            detail.DriverMobileNumber = asset.DriverMobileNumber;
            detail.HasMovementAlert = asset.HasMovementAlert;
            detail.SupportsRecoveryMode = asset.SupportsRecoveryMode;
            detail.SupportsImmobilisation = asset.SupportsImmobilisation;
            detail.OdometerLocalized = (int)Localised(Odometer(asset, DateTime.UtcNow) / 1000.0, user);
            detail.RunSeconds = RunSeconds(asset, DateTime.UtcNow);
            foreach (var map in MapsOf(asset))
            {
                var raw = driving ? map.DrivingRaw : map.ParkedRaw;
                if (map.DigitalMap != null)
                    detail.DigitalInputs.Add(new KeyValuePair<string, string>(map.Name, raw != 0 ? map.DigitalMap.ActiveStateName : map.DigitalMap.InactiveStateName));
                else if (map.AnalogMap != null)
                    detail.AnalogInputs.Add(new KeyValuePair<string, string>(map.Name,
                        (raw * (map.AnalogMap.ConversionFactor ?? 1) + (map.AnalogMap.ConversionOffset ?? 0)).ToString("F" + (map.AnalogMap.Decimals ?? 0)) + " " + map.AnalogMap.Unit));
            }
            return detail;
        }

        public List<IoMap> MapsOf(AssetRecord asset) =>
            asset.IoMaps != null && IoMaps.TryGetValue(asset.IoMaps, out var maps) ? maps : new List<IoMap>();

        // Digital data: the bits of the digital inputs (bit = id - 128) at each report; analog:
        // the input's raw value, which varies a little from report to report.
        public List<AssetIOData> IoData(AssetRecord asset, byte? analogId, DateTime start, DateTime end)
        {
            var maps = MapsOf(asset);
            var analog = analogId.HasValue ? maps.FirstOrDefault(m => m.Id == analogId && m.DigitalMap == null) : null;
            if (analogId.HasValue && analog == null)
                throw new ApiError(404, $"Asset {asset.Id} has no analog input {analogId}.");
            return asset.Points.Where(p => p.Time >= start && p.Time <= end).Select(p => new AssetIOData
            {
                DateTimeLocal = p.Time,
                Value = analog != null
                    ? (p.Trip != null ? analog.DrivingRaw : analog.ParkedRaw) + (int)(p.Id % 5) * Math.Max(1, Math.Abs(analog.DrivingRaw - analog.ParkedRaw) / 100)
                    : maps.Where(m => m.DigitalMap != null && (p.Trip != null ? m.DrivingRaw : m.ParkedRaw) != 0).Sum(m => 1 << (m.Id - 128))
            }).ToList();
        }

        // ---- trips

        public v3.Trip TripView(TripRecord trip)
        {
            var asset = Assets.First(a => a.Id == trip.AssetId);
            var first = trip.Points.First();
            var last = trip.Points.Last();
            var startFence = GeoFenceAt(asset.OrganisationId, first.Lat, first.Lng);
            var endFence = trip.End == null ? null : GeoFenceAt(asset.OrganisationId, last.Lat, last.Lng);
            return new v3.Trip
            {
                AssetId = trip.AssetId,
                TripId = trip.TripId,
                DriverId = trip.DriverId,
                DriverName = Drivers.FirstOrDefault(d => d.DriverId == trip.DriverId)?.Name,
                ProjectId = trip.ProjectId,
                ProjectName = Projects.FirstOrDefault(p => p.ProjectId == trip.ProjectId)?.Name,
                StartTimeUtc = trip.Start,
                EndTimeUtc = trip.End,
                StartLatitude = E7(first.Lat),
                StartLongitude = E7(first.Lng),
                EndLatitude = trip.End == null ? (int?)null : E7(last.Lat),
                EndLongitude = trip.End == null ? (int?)null : E7(last.Lng),
                DurationSeconds = (int)(last.Time - first.Time).TotalSeconds,
                DistanceMeters = (int)trip.Points.Sum(p => p.Meters),
                StopTimeSeconds = trip.Points.Count(p => p.SpeedKmH < 1 && p != first) * PointSeconds,
                IdleTimeSeconds = 0,
                StartOdometerReadingMeters = Odometer(asset, trip.Start),
                StartRunSeconds = RunSeconds(asset, trip.Start),
                StartDataId = first.Id,
                EndDataId = last.Id,
                TripTypeId = trip.TripTypeId,
                TripTypeName = TripTypes.FirstOrDefault(t => t.TripTypeId == trip.TripTypeId)?.Name,
                StartGeoFenceId = startFence?.GeoFenceId,
                StartGeoFenceAutoCreated = startFence?.IsAutoCreated,
                StartLocation = startFence?.Name ?? PlaceNear(first.Lat, first.Lng),
                EndGeoFenceId = endFence?.GeoFenceId,
                EndGeoFenceAutoCreated = endFence?.IsAutoCreated,
                EndLocation = trip.End == null ? null : endFence?.Name ?? PlaceNear(last.Lat, last.Lng),
                Comment = trip.Comment,
                IgnitionOn = trip.End == null,
                IsBusiness = trip.IsBusiness,
                MaxSpeedKmH = (short)Math.Round(trip.Points.Max(p => p.SpeedKmH)),
                RecordCount = (short)Math.Min(short.MaxValue, trip.Points.Count)
            };
        }

        public IEnumerable<TripRecord> TripsBetween(IEnumerable<TripRecord> trips, DateTime start, DateTime end) =>
            trips.Where(t => t.Start <= end && (t.End ?? DateTime.UtcNow) >= start).OrderBy(t => t.Start);

        // A page of points: the rows after the cursor's data id, at most max of them.
        public static double[][] Page(IEnumerable<Point> points, long after, int max, Func<Point, double[]> row) =>
            points.Where(p => p.Id > after).OrderBy(p => p.Id).Take(max).Select(row).ToArray();

        // ---- places, geofences, geocoding

        public GeoFence GeoFenceAt(int organisationId, double lat, double lng) =>
            GeoFences.Where(f => f.OrganisationId == organisationId && !f.IsDeleted).OrderByDescending(f => f.Priority).FirstOrDefault(f =>
                f.PointRadiusMeters.HasValue
                    ? Distance(f.Points[0][0], f.Points[0][1], lat, lng) <= f.PointRadiusMeters.Value
                    : Inside(f.Points, lat, lng));

        static bool Inside(double[][] polygon, double lat, double lng)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                if ((polygon[i][0] > lat) != (polygon[j][0] > lat) &&
                    lng < (polygon[j][1] - polygon[i][1]) * (lat - polygon[i][0]) / (polygon[j][0] - polygon[i][0]) + polygon[i][1])
                    inside = !inside;
            }
            return inside;
        }

        public string PlaceNear(double lat, double lng)
        {
            var place = Places.OrderBy(p => Distance(p.Latitude, p.Longitude, lat, lng)).FirstOrDefault();
            return place != null && Distance(place.Latitude, place.Longitude, lat, lng) < 2000
                ? place.Address
                : FormattableString.Invariant($"{lat:0.0000}, {lng:0.0000}");
        }

        // Google's geocoding answer, from the places whose address holds every word asked for.
        public object Geocode(string address, string key)
        {
            if (key != GeocodingKey)
                return new { error_message = "The provided API key is invalid.", results = new object[0], status = "REQUEST_DENIED" };
            // Only seeded places can be found, and only when their address holds every word of the
            // query, whereas Google's service geocodes any address.
            var words = Words(address);
            // An empty query gives ZERO_RESULTS in this stub, whereas Google answers
            // INVALID_REQUEST when the address is missing.
            var results = words.Length == 0 ? new List<Place>() : Places.Where(p => words.All(Words(p.Address).Contains)).ToList();
            // Each result carries only formatted_address, geometry and types, while Google's
            // results also hold address_components and place_id.
            return new
            {
                results = results.Select(p => new
                {
                    formatted_address = p.Address,
                    geometry = new { location = new { lat = p.Latitude, lng = p.Longitude }, location_type = "ROOFTOP" },
                    types = new[] { "street_address" }
                }),
                status = results.Count > 0 ? "OK" : "ZERO_RESULTS"
            };
        }

        static string[] Words(string text) =>
            (text ?? "").ToLowerInvariant().Split(new[] { ' ', '+', ',' }, StringSplitOptions.RemoveEmptyEntries);

        // ---- tagged assets: where their gateway asset is

        public v2.TaggedAssetDetailed TaggedView(TaggedAssetRecord tag)
        {
            var gateway = Assets.First(a => a.Id == tag.GatewayAssetId);
            var last = LastPoint(gateway);
            var fence = last == null ? null : GeoFenceAt(tag.OrganisationId, last.Lat, last.Lng);
            return new v2.TaggedAssetDetailed
            {
                AssetId = tag.AssetId,
                Name = tag.Name,
                Latitude = (decimal?)last?.Lat,
                Longitude = (decimal?)last?.Lng,
                Temperature = tag.Temperature,
                Humidity = tag.Humidity,
                BatteryVoltage = tag.BatteryVoltage,
                LastConnected = last?.Time,
                LastDateTimeUtcSeconds = last == null ? (int?)null : UnixSeconds(last.Time),
                TagTypeId = tag.TagTypeId,
                TagTypeName = tag.TagTypeName,
                TagSerialString = tag.TagSerial,
                TaggedAssetStatusHumanized = InTrip(gateway) ? $"Moving with {gateway.Name}" : $"Near {gateway.Name}",
                LastGWName = gateway.Name,
                LastGatewayId = gateway.Id,
                LastGwLatitude = last == null ? (int?)null : E7(last.Lat),
                LastGwLongitude = last == null ? (int?)null : E7(last.Lng),
                LastTXPower = tag.TxPower,
                LastRSSI = tag.Rssi,
                LastGeoFenceName = fence?.Name,
                GeoFenceIsAutoCreated = fence?.IsAutoCreated
            };
        }

        // ---- checklists

        // Fills the names and the overall severity of a submission from its ids and answers.
        public void Complete(ChecklistSubmission submission)
        {
            var asset = Assets.FirstOrDefault(a => a.Id == submission.AssetId);
            submission.ChecklistTemplateName = ChecklistTemplates.FirstOrDefault(t => t.ChecklistTemplateId == submission.ChecklistTemplateId)?.Name;
            submission.Username = Users.FirstOrDefault(u => u.Id == submission.UserId)?.Email;
            submission.AssetName = asset?.Name;
            submission.DeviceSerial = asset?.DeviceSerial;
            submission.ProjectName = Projects.FirstOrDefault(p => p.ProjectId == submission.ProjectId)?.Name;
            submission.SeverityFlagEnum = submission.Answers.Aggregate(ChecklistSeverityFlags.None, (s, a) => s | a.Severity);
            if (submission.Latitude.HasValue && submission.Longitude.HasValue)
            {
                var fence = GeoFenceAt(submission.OrganisationId, submission.Latitude.Value, submission.Longitude.Value);
                submission.GeoFenceId = fence?.GeoFenceId;
                submission.GeoFenceName = fence?.Name;
            }
        }

        // ---- expenses: the names of what an expense refers to

        public void Complete(v3.AssetExpense expense)
        {
            var type = ExpenseTypes.FirstOrDefault(t => t.ExpenseTypeId == expense.ExpenseTypeId && t.OrganisationId == expense.OrganisationId)
                ?? throw new ApiError(400, $"Expense type {expense.ExpenseTypeId} does not exist.");
            expense.ExpenseTypeName = type.Name;
            expense.AssetName = Assets.FirstOrDefault(a => a.Id == expense.AssetId)?.Name;
            expense.DriverName = Drivers.FirstOrDefault(d => d.DriverId == expense.DriverId)?.Name;
            expense.DepartmentName = Departments.FirstOrDefault(d => d.DepartmentId == expense.DepartmentId)?.Name;
            expense.ProjectName = Projects.FirstOrDefault(p => p.ProjectId == expense.ProjectId)?.Name;
        }

        // With image URLs, a photo answer's file id becomes the address the file is served at.
        public ChecklistSubmission WithImageUrls(ChecklistSubmission submission, string host)
        {
            var copy = JsonConvert.DeserializeObject<ChecklistSubmission>(JsonConvert.SerializeObject(submission));
            var questions = ChecklistTemplates.FirstOrDefault(t => t.ChecklistTemplateId == copy.ChecklistTemplateId)?.ChecklistQuestions;
            foreach (var answer in copy.Answers)
            {
                var type = questions?.FirstOrDefault(q => q.ChecklistQuestionId == answer.ChecklistQuestionId)?.ChecklistQuestionTypeEnum;
                if (type == ChecklistQuestionTypes.Photo && Uploads.Any(u => u.FileGuid == answer.Value as string))
                    answer.Value = $"{host}/uploads/{answer.Value}";
            }
            return copy;
        }

        public string Sign(int checklistFileId) =>
            Convert.ToHexString(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes("file:" + checklistFileId))).ToLowerInvariant();

        // ---- arithmetic

        public static int UnixSeconds(DateTime time) => (int)(time - DateTime.UnixEpoch).TotalSeconds;

        public static int E7(double degrees) => (int)Math.Round(degrees * 10000000);

        static string Ago(TimeSpan span) =>
            span.TotalMinutes < 1 ? "just now"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h ago"
            : $"{(int)span.TotalDays} d ago";

        public static double Distance(double lat1, double lng1, double lat2, double lng2)
        {
            double rad = Math.PI / 180, dLat = (lat2 - lat1) * rad, dLng = (lng2 - lng1) * rad;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        static short Heading(List<Point> points)
        {
            var a = points[points.Count - 2];
            var b = points[points.Count - 1];
            double rad = Math.PI / 180, dLng = (b.Lng - a.Lng) * rad;
            double y = Math.Sin(dLng) * Math.Cos(b.Lat * rad);
            double x = Math.Cos(a.Lat * rad) * Math.Sin(b.Lat * rad) - Math.Sin(a.Lat * rad) * Math.Cos(b.Lat * rad) * Math.Cos(dLng);
            return (short)((Math.Atan2(y, x) / rad + 360) % 360);
        }

        // The position a fraction of the way along a line through the waypoints.
        static double[] Along(List<double[]> waypoints, double fraction)
        {
            var legs = waypoints.Zip(waypoints.Skip(1), (a, b) => Distance(a[0], a[1], b[0], b[1])).ToList();
            var remaining = legs.Sum() * fraction;
            for (int i = 0; i < legs.Count; i++)
            {
                if (remaining <= legs[i] || i == legs.Count - 1)
                {
                    var f = legs[i] == 0 ? 0 : Math.Min(1, remaining / legs[i]);
                    return new[] { waypoints[i][0] + (waypoints[i + 1][0] - waypoints[i][0]) * f, waypoints[i][1] + (waypoints[i + 1][1] - waypoints[i][1]) * f };
                }
                remaining -= legs[i];
            }
            return waypoints[0];
        }
    }
}
