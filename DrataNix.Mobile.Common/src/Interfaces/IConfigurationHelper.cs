/*
 * Interface for looking up named configuration values and resolving a named database's file path.
 */
namespace DrataNix.Mobile.Common.Interfaces
{
  public interface IConfigurationHelper
  {
    string GetValue(string name);
    string GetDatabasePath(string databaseName);
  }
}
