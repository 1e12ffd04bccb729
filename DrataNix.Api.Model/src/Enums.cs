/*
 * Defines the shared enumerations the API models use for battery state, mobile apps, device types,
 * push notifications, roles, checklist questions, storage items, error codes and dispatch states.
 * Several set a byte or short underlying type, which caps member values at 255 or 32767 and fixes
 * the width of the stored number. Every member carries an explicit value, so the numbers persist
 * and travel between systems, not the names or the order of declaration.
 */
using System;
using System.ComponentModel;

namespace DrataNix.Api.Model
{
    namespace Enums
    {
        public enum BatteryLevelStatus : byte
        {
            /// <summary>
            /// Undefined is 0, so a default or unset value reads as Undefined.
            /// </summary>
            Undefined = 0,
            Good = 1,
            Stable = 2,
            Low = 3,
            Critical = 4
        }

        // This cannot change - it's in the db representing the AccountPartnerApi record
        public enum MobileAppNames : byte
        {
            /// <summary>
            /// Values run from 0 to 24 with no gaps, and DrataNix is 0, so an unset value maps to
            /// it.
            /// </summary>
            DrataNix = 0,
            SelroDex = 1,
            Belderix = 2,
            GalsaVan = 3,
            SelroDexIRE = 4,
            Tract = 5,
            Jalvador = 6,
            Jalsatec = 7,
            Gallerio = 8,
            GardeLin = 9,
            BRAVITIX = 10,
            GalrotroNZ = 11,
            Fulcrum = 12,
            ValroNia = 13,
            Brabebex = 14,
            VALVORO = 15,
            Solvera = 16,
            WelneRio = 17,
            Renrabex = 18,
            MireVo = 19,
            ZenroVio = 20,
            ElneVan = 21,
            IxteNex = 22,
            Fip = 23,
            TripGuard = 24,
        }

        /// <summary>
        /// The underlying type is int and no member is 0, so a default value matches no name.
        /// </summary>
        public enum AppInstallationPlatforms
        {
            Android = 1,
            iOS = 2
        }

        public enum DeviceTypes : short
        {
            /// <summary>
            /// Numbering skips 59 and 71, so those values have no name and Enum.IsDefined returns
            /// false for them.
            /// </summary>
            Unknown = 0,
            G30 = 1,
            G50 = 2,
            G52S = 3,
            G60 = 4,
            SmartOne = 5,
            SPOT = 6,
            G100 = 7,
            Remora = 8,
            Dart = 9,
            FM11XX = 10,
            Flexi1 = 11,
            SmartOneC = 12,
            Ping = 13,
            PingGps = 14,
            OysterSigfox = 15,
            OysterLoRaWAN = 16,
            OysterGSM = 17,
            TGAPI = 18,
            Sting = 19,
            Scout = 20,
            CalAmp = 21,
            IComRadio = 22,
            GuppyLoRaWAN = 23,
            G200 = 24,
            G62 = 25,
            Dart2 = 26,
            YabbyLoRaWAN = 27,
            G62LoRaWAN = 28,
            YabbyCellularWifi = 29,
            YabbyCellularGPS = 30,
            Bolt = 31,
            Oyster2GSM = 32,
            Falcon = 33,
            Remora2 = 34,
            Tag = 35,
            Eagle = 36,
            G120 = 37,
            DCT = 38,
            YabbySigfoxWifi = 39,
            eSky = 40,
            YabbyEdgeCellular = 41,
            YabbyEdgeLoRaWAN = 42,
            Oyster34G = 43,
            Bolt2 = 44,
            SmartOneSolar = 45,
            G702G = 46,
            G704G = 47,
            Dart32G = 48,
            Dart34G = 49,
            OysterEdge4G = 50,
            Oyster3LoRaWAN = 51,
            Yabby34G = 52,
            Remora34G = 53,
            Oyster32G = 54,
            Hawk4G = 55,
            GarminInReachSE = 56,
            Oyster34GBluetooth = 57,
            Yabby3LoRaWAN = 58,
            ISODevice = 60,
            BarraCoreNB = 61,
            Oyster3Global = 62,
            Remora3Global = 63,
            G150Global = 64,
            BarraEdge4G = 65,
            BarraGps4G = 66,
            HawkPcbLite = 67,
            MantaCRadar = 68,
            RUCMonkey = 69,
            G704GBluetooth = 70,
            Dart3Global = 72,
            Dart34GBluetooth = 73,
            MantaFusion = 74
        }

        [Flags]
        public enum PushNotificationTypes : byte
        {
            /// <summary>
            /// Types combine by bitwise OR. For example, AssetAlert | EndOfTrip is 3, and adding
            /// ReviewChecklistSubmission gives 19. Test a single type with HasFlag or a mask; None
            /// (0) means no types are set.
            /// </summary>
            None = 0,
            AssetAlert = 1,
            EndOfTrip = 2,
            DestinationDispatchRequest = 4,
            DestinationDispatchCancellation = 8,
            ReviewChecklistSubmission = 16,
        }

        public enum PushNotificationStatus
        {
            /// <summary>
            /// Unknown is -1 and no member is 0, so an uninitialised value matches none of the
            /// names.
            /// </summary>
            Unknown = -1,
            Enabled = 1,
            Disabled = 2,
            NewRegistration = 3,
            Updated = 4
        }

        // OAuth
        public enum OAuthStringProperty
        {
            /// <summary>
            /// OTP is 0, so a default value selects it.
            /// </summary>
            OTP = 0,
            TrustDevice = 1,
            TrustedDeviceToken = 2
        }

        // Checklist
        [Flags]
        public enum ChecklistSeverityFlags : byte
        {
            /// <summary>
            /// Severities combine as bits: Attention | Critical is 5, and all three together give
            /// 7.
            /// </summary>
            None = 0,
            Attention = 1,
            Severe = 2,
            Critical = 4
        }

        /// <summary>
        /// Number (3) and Photo (6) equal the matching ChecklistQuestionTypes values, so a cast
        /// between the two enums keeps the meaning.
        /// </summary>
        public enum ChecklistQuestionTypeTaggables : byte
        {
            Number = 3,
            Photo = 6
        }

        public enum ChecklistQuestionTypes : byte
        {
            /// <summary>
            /// Question types start at 1, so 0 names no type.
            /// </summary>
            Informational = 1,
            YesNo = 2,
            Number = 3,
            Text = 4,
            SelectList = 5,
            Photo = 6,
            LogOnOrOff = 7,
            Signature = 8,
            Datetime = 9
        }

        public enum Roles
        {
            /// <summary>
            /// Role numbers are not contiguous, and CentralBillingSystem is the only negative
            /// value.
            /// </summary>
            CentralBillingSystem = -1,
            LiveView = 8,
            TripHistoryView = 9,
            HistoryEdit = 10,
            AssetView = 11,
            AssetManage = 12,
            OdoHoursView = 21,
            OdoHoursManage = 22,
            DriverView = 30,
            DriverManage = 31,
            GeoFenceView = 32,
            GeoFenceManage = 33,
            ProjectView = 38,
            ProjectManage = 39,
            TripTypeView = 43,
            TripTypeManage = 44,
            DepartmentView = 53,
            DepartmentManage = 54,
            RecoveryModeManage = 65,
            TaggedAssetStatusView = 66,
            AssetEnableDisable = 74,
            DriverTripHistoryView = 77,
            ExpenseManage = 82,
            ExpenseCapture = 83,
            ChecklistTemplateManage = 90,
            CompleteChecklists = 91,
            ViewChecklists = 92,
            ResolveChecklists = 93,
            AuditChecklists = 94,
            DestinationDispatchManager = 96,
            DestinationDispatchAssignee = 97
        }

        public enum OrganisationFunctionalityIds
        {
            /// <summary>
            /// The values are sparse, and only these six have names.
            /// </summary>
            Projects = 1,
            DriverId = 7,
            TripTypes = 8,
            Tags = 12,
            Departments = 16,
            MapOverlays = 35
        }

        public enum StorageItemEnums : byte
        {
            PromotionImage = 0,
            NewsItemImage = 1,
            AssetImage = 2,
            ChecklistImage = 3,
            /// <summary>
            /// ChecklistImage and ChecklistPhoto share the value 3, so they compare equal and
            /// converting 3 to text yields only one of the two names.
            /// </summary>
            ChecklistPhoto = 3
        }

        public enum OrganisationTypes
        {
            Normal = 1,
            StolenVehicleRecovery = 2
        }

        public enum ApiResponseErrorEnum : short
        {
            /// <summary>
            /// The Description attribute holds a snake_case code for each error, read through
            /// reflection; Valid has none. Codes group by thousands: 1000 to 1300 for invalid
            /// credentials or tokens, 2000 to 2200 for account state, 3000 and 3100 for MFA, 4000
            /// and 4100 for OTP, and 5000 for app updates.
            /// </summary>
            Valid = 0,
            [Description("invalid_password")]
            InvalidPassword = 1000,
            [Description("invalid_api_password")]
            InvalidApiPassword = 1100,
            [Description("invalid_email")]
            InvalidEmail = 1200,
            [Description("invalid_device_token")]
            InvalidDeviceToken = 1300,
            [Description("user_disabled")]
            UserDisabled = 2000,
            [Description("user_suspended")]
            UserSuspended = 2100,
            [Description("user_login_attempts")]
            UserLoginAttempts = 2200,
            [Description("mfa_required")]
            MfaRequired = 3000,
            [Description("mfa_setup_required")]
            MfaSetupRequired = 3100,
            [Description("otp_missing")]
            OtpMissing = 4000,
            [Description("otp_invalid")]
            OtpInvalid = 4100,
            [Description("app_update_required")]
            AppUpdateRequired = 5000,
        }

        public enum CredentialTypes
        {
            GoogleGeocodingApiKey = 1
        }

        public enum ChecklistFileTypeEnum : byte
        {
            /// <summary>
            /// File types start at 1, so 0 names no type.
            /// </summary>
            JPG = 1,
            PNG = 2,
            PDF = 3
        }

        public enum ChecklistPhotoSizes : byte
        {
            Standard = 1,
            Large = 2
        }

        public enum DestinationDispatchStateEnum : byte
        {
            /// <summary>
            /// States run from 1 to 8, and 0 is unnamed, so a default value is not a valid state.
            /// </summary>
            Unassigned = 1,
            Sent = 2,
            Read = 3,
            Accepted = 4,
            InProgress = 5,
            Rejected = 6,
            Completed = 7,
            Cancelled = 8
        }
    }
}
