/*
 * Generic SQLite access shared by the storage clients. Each instance wraps one connection and
 * creates T's table on construction. It offers insert-or-update, single-row and list queries by
 * expression, and delete by primary key, each under a lock on the instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SQLite;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Infrastructure {
    public class BaseClient<T> where T : BaseValue, new() {
        protected SQLiteConnection db;

        public BaseClient(SQLite.SQLiteConnection platformDb) {
            db = platformDb;

            db.CreateTable<T>();
        }

        protected void Save(T value) {
            lock (this) {
                // An Id of 0 marks a row never inserted; any other Id updates the existing row.
                if (value.Id != 0) {
                    db.Update(value);
                }
                else {
                    db.Insert(value);
                }
            }
        }

        protected T Load(Expression<System.Func<T, bool>> filter) {
            lock (this) {
                return db.Find(filter);
            }
        }

        protected List<T> LoadAll(Expression<System.Func<T, bool>> filter) {
            lock (this) {
                return db.Table<T>().Where(filter).ToList();
            }
        }

        protected void Delete(int id) {
            lock (this) {
                db.Delete<T>(id);
            }
        }
    }
}
