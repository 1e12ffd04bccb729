/*
 * Base for the SQLite-stored models, giving each an auto-increment primary key column named _id
 * and a user ID.
 */
using SQLite;

namespace DrataNix.Mobile.Common.Models
{
  public class BaseValue
  {
    [PrimaryKey, AutoIncrement, Column("_id")]
    public int Id { get; set; }

    public int UserId { get; set; }
  }
}
