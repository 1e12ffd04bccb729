/*
 * Interface exposing read-only app configuration: partner ID, secret, package name and version.
 */
namespace DrataNix.Mobile.Common.Interfaces
{
  public interface IConfigurationClient
  {
    int? PartnerId { get; }
    string AppCenterSecret { get; }
    string AppPackageName { get; }
    string AppVersion { get; }
  }
}
