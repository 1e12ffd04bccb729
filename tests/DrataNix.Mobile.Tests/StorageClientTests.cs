/*
 * Exercises the SQLite storage clients directly on a database file in a fresh temporary folder.
 * Each test saves records that overlap on some keys and checks which saves replace earlier ones
 * and which keys keep records apart: user, template, question, organisation, asset, start time or
 * server code. The constructor opens the connection, and Dispose closes it before deleting the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage;
using SQLite;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  public class StorageClientTests : IDisposable
  {
    /// <summary>
    /// A uniquely named folder for each test instance, so tests running side by side never share a
    /// database file.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("dratanix-storage").FullName;
    readonly SQLiteConnection _db;

    public StorageClientTests()
    {
      _db = new SQLiteConnection(Path.Combine(_folder, "DrataNixDatabase.db3"));
    }

    public void Dispose()
    {
      // Closed first, because the open file could stop the folder being deleted on systems that
      // lock open files.
      _db.Close();
      Directory.Delete(_folder, true);
    }

    [Fact]
    public void ChecklistProgressIsReplacedPerTemplateAndSplitByCompletion()
    {
      var client = new ChecklistProgressClient(_db);
      // Template 5 is saved twice for user 1 and only the second save is kept: index 3 at the
      // Question stage. User 2's progress on template 5 is a separate record.
      client.Save(1, new ChecklistProgress { ChecklistTemplateId = 5, ActiveQuestionIndex = 0, NextStage = ChecklistStages.AssetSelection });
      client.Save(1, new ChecklistProgress { ChecklistTemplateId = 5, ActiveQuestionIndex = 3, NextStage = ChecklistStages.Question });
      client.Save(1, new ChecklistProgress { ChecklistTemplateId = 6, IsComplete = true });
      client.Save(2, new ChecklistProgress { ChecklistTemplateId = 5 });

      var progress = client.Load(1, 5);
      Assert.Equal(3, progress.ActiveQuestionIndex);
      Assert.Equal(ChecklistStages.Question, progress.NextStage);
      // The split goes by IsComplete: template 5 is still open and template 6 is done.
      Assert.Equal(new[] { 5 }, client.LoadIncomplete(1).Select(p => p.ChecklistTemplateId));
      Assert.Equal(new[] { 6 }, client.LoadCompleted(1).Select(p => p.ChecklistTemplateId));

      client.Delete(1, 5);
      Assert.Null(client.Load(1, 5));
      // Deleting user 1's template 5 leaves user 2's.
      Assert.NotNull(client.Load(2, 5));
    }

    [Fact]
    public void ChecklistAnswersAreKeptOnePerQuestionAndDeletedTogether()
    {
      var client = new ChecklistAnswerClient(_db);
      client.Save(1, new ChecklistAnswer { ChecklistTemplateId = 5, ChecklistQuestionId = 10, Value = "no" });
      // Same template and question as the save before, so "yes" replaces "no"; template 7 with
      // question 10 is a separate record.
      client.Save(1, new ChecklistAnswer { ChecklistTemplateId = 5, ChecklistQuestionId = 10, Value = "yes" });
      client.Save(1, new ChecklistAnswer { ChecklistTemplateId = 5, ChecklistQuestionId = 11, Value = "42" });
      client.Save(1, new ChecklistAnswer { ChecklistTemplateId = 7, ChecklistQuestionId = 10, Value = "other" });

      Assert.Equal("yes", client.Load(1, 5, 10).Value);
      // Two answers stay for template 5: questions 10 and 11.
      Assert.Equal(2, client.LoadAll(1, 5).Count);

      client.Delete(1, 5, 11);
      Assert.Null(client.Load(1, 5, 11));
      client.DeleteAll(1, 5);
      Assert.Empty(client.LoadAll(1, 5));
      Assert.Single(client.LoadAll(1, 7));
    }

    [Fact]
    public void SubmissionRequestsAreMatchedByStartTimeAndTheLatestIsDeleted()
    {
      var client = new ChecklistSubmissionRequestClient(_db);
      var started = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
      client.Save(1, new ChecklistSubmissionRequest { OrganisationId = 3, ChecklistTemplateId = 5, StartedDateTimeUtc = started, AssetId = 100 });
      // Same start time as the save before, so this request replaces it entirely, asset 101 and
      // project 9 included.
      client.Save(1, new ChecklistSubmissionRequest { OrganisationId = 3, ChecklistTemplateId = 5, StartedDateTimeUtc = started, AssetId = 101, ProjectId = 9 });
      client.Save(1, new ChecklistSubmissionRequest { OrganisationId = 3, ChecklistTemplateId = 5, StartedDateTimeUtc = started.AddHours(2) });

      // The two requests left are the one at eight and the one two hours later.
      Assert.Equal(2, client.LoadAll(1, 3).Count);
      Assert.Equal(started.AddHours(2), client.LoadLatest(1, 3, 5).StartedDateTimeUtc);

      // Deleting removes only the latest request, which leaves the replaced one at eight.
      client.Delete(1, 3, 5);
      var remaining = client.LoadLatest(1, 3, 5);
      Assert.Equal(101, remaining.AssetId);
      Assert.Equal(9, remaining.ProjectId);
    }

    [Fact]
    public void FavouritesAreKeptOncePerAssetAndListedByOrganisation()
    {
      var client = new FavouriteClient(_db);
      client.Save(new Favourite { UserId = 1, AssetId = 100, OrganisationId = 3 });
      // The same user and asset saved again is stored once; the asset of organisation 4 is not
      // listed under organisation 3.
      client.Save(new Favourite { UserId = 1, AssetId = 100, OrganisationId = 3 });
      client.Save(new Favourite { UserId = 1, AssetId = 200, OrganisationId = 4 });

      Assert.Single(client.LoadAll(1, 3));
      client.Delete(1, 100);
      Assert.Null(client.Load(1, 100));
      Assert.NotNull(client.Load(1, 200));
    }

    [Fact]
    public void OnlyReadNotificationsOfTheServerAreDeleted()
    {
      var client = new NotificationClient(_db);
      client.Save(new Notification { UserId = 1, ServerCode = "EU01", Read = true, Title = "read" });
      client.Save(new Notification { UserId = 1, ServerCode = "EU01", Read = false, Title = "unread" });
      client.Save(new Notification { UserId = 1, ServerCode = "US01", Read = true, Title = "other server" });

      // The lower-case code still matches EU01, and only that server's read notification goes;
      // US01's read one stays.
      client.DeleteRead(1, "eu01");

      Assert.Equal(new[] { "unread" }, client.LoadAll(1, "EU01").Select(n => n.Title));
      Assert.Single(client.LoadAll(1, "US01"));
    }

    [Fact]
    public void DispatchRequestSavedAgainReplacesTheStoredOne()
    {
      var client = new DispatchRequestClient(_db);
      client.Save(1, 100, 3, new DispatchRequest { UserId = 1, AssetId = 100, OrganisationId = 3, DestinationRequestId = 50, DispatchState = DestinationDispatchStateEnum.Sent });
      // Same user, asset, organisation and request 50, so Accepted replaces Sent.
      client.Save(1, 100, 3, new DispatchRequest { UserId = 1, AssetId = 100, OrganisationId = 3, DestinationRequestId = 50, DispatchState = DestinationDispatchStateEnum.Accepted });
      client.Save(1, 100, 3, new DispatchRequest { UserId = 2, AssetId = 100, OrganisationId = 3, DestinationRequestId = 51 });

      // The third save, whose record carries user 2 and request 51, is not listed here.
      var stored = Assert.Single(client.LoadAll(1, 100, 3));
      Assert.Equal(DestinationDispatchStateEnum.Accepted, stored.DispatchState);

      client.Delete(1, 100, 3, 50);
      Assert.Empty(client.LoadAll(1, 100, 3));
    }

    [Fact]
    public void StringValuesAreKeptPerUserAndKey()
    {
      var client = new StringClient(_db);
      // Saved without a user, the second save of the key replaces the first; user 7's value under
      // the same key is kept apart, and a key never saved loads as null.
      client.Save(StorageKeys.LastEmail, "first@example.org");
      client.Save(StorageKeys.LastEmail, "second@example.org");
      client.Save(7, StorageKeys.LastEmail, "user7@example.org");

      Assert.Equal("second@example.org", client.Load(StorageKeys.LastEmail));
      Assert.Equal("user7@example.org", client.Load(7, StorageKeys.LastEmail));
      Assert.Null(client.Load(StorageKeys.LastApi));
    }
  }
}
