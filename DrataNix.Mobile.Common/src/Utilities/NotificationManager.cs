/*
 * Keeps an in-memory, process-wide store of received notifications, one list per
 * PushNotificationTypes value, plus fixed channel and notification IDs. The static constructor
 * creates an empty list for every enum value, so each lookup by a defined type finds a key.
 * SetPendingNotification files a notification under its TypeId for five handled types and drops
 * the rest; the Get methods read the first entry, all entries or any first entry, and the Clear
 * methods empty one type, remove one entry by Id or reset every list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Common.Utilities
{
  public static class NotificationManager
  {
    const string NotificationChannel = "tg_notification_channel";
    const int OutOfAppNotificationId = 100;
    const int InAppNotificationId = 101;

    /// <summary>
    /// Keys are set once by the static constructor; the Clear methods replace list values, so a
    /// list obtained earlier no longer reflects the store after such a clear.
    /// </summary>
    static Dictionary<PushNotificationTypes, List<Notification>> _pendingNotifications;

    public static string GetNotificationChannelId()
    {
      return NotificationChannel;
    }

    public static int GetOutOfAppNotificationId()
    {
      return OutOfAppNotificationId;
    }

    public static int GetInAppNotificationId()
    {
      return InAppNotificationId;
    }

    public static int GetNotificationCount()
    {
      // Sums across all types, e.g. two asset alerts and one end-of-trip give 3.
      return _pendingNotifications.Values.Sum(notifications => notifications.Count);
    }

    static NotificationManager()
    {
      _pendingNotifications = new Dictionary<PushNotificationTypes, List<Notification>>();
      foreach (PushNotificationTypes enumValue in Enum.GetValues(typeof(PushNotificationTypes)))
      {
        _pendingNotifications.Add(enumValue,
                                  new List<Notification>());
      }
    }

    public static void SetPendingNotification(Notification notification)
    {
      // TypeId is cast without a check; a value matching no handled case, including enum members
      // not listed here, falls to default and is not stored.
      switch ((PushNotificationTypes)notification.TypeId)
      {
        case PushNotificationTypes.AssetAlert:
          {
            _pendingNotifications[PushNotificationTypes.AssetAlert].Add(notification);
            break;
          }
        case PushNotificationTypes.EndOfTrip:
          {
            _pendingNotifications[PushNotificationTypes.EndOfTrip].Add(notification);
            break;
          }
        case PushNotificationTypes.DestinationDispatchRequest:
          {
            _pendingNotifications[PushNotificationTypes.DestinationDispatchRequest].Add(notification);
            break;
          }
        case PushNotificationTypes.DestinationDispatchCancellation:
          {
            _pendingNotifications[PushNotificationTypes.DestinationDispatchCancellation].Add(notification);
            break;
          }
        case PushNotificationTypes.ReviewChecklistSubmission:
          {
            _pendingNotifications[PushNotificationTypes.ReviewChecklistSubmission].Add(notification);
            break;
          }
        default:
          {
            // No-op
            break;
          }
      }
    }

    /// <summary>
    /// Replaces the list rather than emptying it, so references callers already hold keep their old
    /// entries.
    /// </summary>
    public static void ClearPendingNotificationByType(PushNotificationTypes notificationType)
    {
      _pendingNotifications[notificationType] = new List<Notification>();
    }

    public static void ClearPendingNotification(Notification notification)
    {
      // A TypeId that is not a PushNotificationTypes value throws KeyNotFoundException here,
      // whereas SetPendingNotification ignores it.
      var pendingByType = _pendingNotifications[(PushNotificationTypes)notification.TypeId];
      // Matching is by Id only and just the first match is removed, so two notifications still at
      // the default Id 0 are treated as the same.
      var existing = pendingByType.FirstOrDefault(n => n.Id == notification.Id);

      if (existing != null)
      {
        pendingByType.Remove(existing);
      }
    }

    public static void ClearAllPendingNotifications()
    {
      foreach (PushNotificationTypes enumValue in Enum.GetValues(typeof(PushNotificationTypes)))
      {
        _pendingNotifications[enumValue] = new List<Notification>();
      }
    }

    public static Notification GetPendingNotificationByType(PushNotificationTypes notificationType)
    {
      // Entries are appended, so this returns the earliest stored one of that type, or null when
      // none.
      return _pendingNotifications[notificationType]
        .FirstOrDefault();
    }

    public static List<Notification> GetAllPendingNotificationsByType(PushNotificationTypes notificationType)
    {
      // Returns the stored list itself, not a copy, so changes a caller makes alter the store.
      return _pendingNotifications[notificationType];
    }

    public static KeyValuePair<PushNotificationTypes, Notification>? GetAnyPendingNotification()
    {
      // Returns the first entry of the first non-empty list met while enumerating the dictionary,
      // or null when every list is empty.
      foreach (var typeOfNotification in _pendingNotifications)
      {
        if (typeOfNotification.Value.FirstOrDefault() != null)
        {
          return new KeyValuePair<PushNotificationTypes, Notification>(typeOfNotification.Key, typeOfNotification.Value.First());
        }
      }

      return null;
    }
  }
}
