/*
 * Declares the shared enumerations of the mobile common code in a nested Enums namespace: tracking
 * state kinds, stored-setting keys, map renderer and map types, role names, checklist filter, sort
 * and stage values, page names, BLE driver ID origins and a byte-sized serial number type.
 */
using System.ComponentModel.DataAnnotations;

namespace DrataNix.Mobile.Common
{
  namespace Enums
  {
    public enum TrackingStates
    {
      Service,
      Status,
      Mode
    }

    /// <summary>
    /// Members have no explicit values, so each takes its position; inserting or reordering one
    /// shifts the value of every later member.
    /// </summary>
    public enum StorageKeys
    {
      User,
      CurrentOrganisation,
      CurrentOrganisationInfo,
      AuthenticatedUser,
      LastEmail,
      ApiEndpoints,
      LastApi,
      LastFcmToken,
      CurrentFcmToken,
      LastChecklistAsset,
      LastChecklistProject,
      MapType,
      GoogleGeocodingApiKey,
      CurrentAppVersion,
      SelectedAssetRefreshPeriod,
      SurroundingAssetsRefreshPeriod,
      PanToAssetPosition,
      LastPassword,
      TrustedDeviceToken,
      AllTrustedDeviceTokens,
      DispatchUserIsLoggedOn,
      DispatchAssetId,
      DispatchDutyTimer,
      BiometricSetupHasBeenPrompted,
      BiometricPassword,
      BiometricLoginDisabled,
      MapsRenderer,
      TripHistoryPeriod,
      MapOverlaysEnabled,
      LiveViewLabelType,
      LastAssetFilter,
      AccessToken
    }

    public enum MapRendererTypes
    {
      Legacy,
      Latest
    }

    public enum BarcodeTypes
    {
      Checklist
    }

    public enum MapTypes
    {
      Normal,
      Satellite
    }

    /// <summary>
    /// Note: Do not reorder, remove or add any items to this enum!
    /// These roles match those in the API's roles table.
    /// </summary>
    public enum MobileRoles
    {
      /// <summary>
      /// Values run from 0 for AccessDriverTrips up to 20 for LiveView, each one more than the
      /// last.
      /// </summary>
      AccessDriverTrips,
      AccessAssets,
      ManageAssets,
      AccessAssetTrips,
      ManageRecoveryMode,
      ManageGeoFences,
      AccessGeoFences,
      AccessProjects,
      AccessDepartments,
      AccessDrivers,
      AccessAssetExpenses,
      AccessTripTypes,
      ManageTrips,
      CompleteChecklists,
      AccessTaggedAssets,
      AccessDispatchRequests,
      EnableDisableAssets,
      ResolveChecklists,
      OdoHoursView,
      OdoHoursManage,
      LiveView
    }

    public enum ChecklistFilter
    {
      Template,
      Asset
    }
    /// <summary>
    /// None is last, so default(LiveViewLabelTypes) is AssetName with value 0, not None.
    /// </summary>
    public enum LiveViewLabelTypes
    {
      AssetName,
      AssetCode,
      None
    }
    public enum ChecklistSort
    {
      Date,
      Project
    }

    public enum ChecklistStages
    {
      /// <summary>
      /// Explicit values keep each stage's number fixed even if the declarations are reordered.
      /// </summary>
      AssetSelection = 0,
      ProjectSelection = 1,
      Question = 2,
      DocumentList = 3
    }

    public enum PageNames
    {
      Login,
      Assets,
      Organisations,
      LiveTracking
    }

    public enum BleDriverIdOrigin
    {
      None, // Modallities without the iButton sensor
      AssetList, // Mobile application default
      Checklists // MDT
    }

    /// <summary>
    /// The only member is 1, so the default value 0 has no name here.
    /// </summary>
    public enum SerialNumberTypeEnum : byte
    {
      BluetoothLE = 1
    }
  }
}
