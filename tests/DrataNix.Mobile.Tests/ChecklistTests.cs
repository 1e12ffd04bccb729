/*
 * Runs checklists on a DeviceHost against a TestServer and checks what reaches the server. The
 * Checklists helpers log in, set a location, open the Checklists tab and answer known templates
 * command by command. They also read the server's submissions, uploads and files inside
 * server.Change. Several tests dispose one host and open another on the same server to stand for a
 * restart; the second host is never logged in, so it relies on the app's stored state. Permission
 * 91 is taken away and given back to make uploads fail and then succeed, which drives the pending
 * and sync paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using Newtonsoft.Json;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // Checklists on the device against the server: running them, uploading what is pending, their
  // documents, their submissions. One class a job, so that they run side by side.
  static class Checklists
  {
    // Anna in Northwind Logistics on the Checklists tab, the phone at the depot.
    public static string Open(DeviceHost phone)
    {
      phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
      Do(phone, "row lstOrganisations 1");
      Do(phone, "click buttonAppInfo_Dismiss");
      // A later submission reports this location, e.g. latitude 52.37.
      Do(phone, "location 52.37 4.89");
      Do(phone, "tab tabLandingNavigation 2");
      return phone.Screen();
    }

    // A command the device takes without an error.
    public static string Do(DeviceHost phone, string command)
    {
      // The answer is the device's reply. Multiline anchors ^ at each line, so any line starting
      // with "error:" or "exception:" fails the test.
      var answer = phone.Send(command);
      Assert.DoesNotMatch(new Regex("^(error|exception):", RegexOptions.Multiline), answer);
      return answer;
    }

    // The trailer coupling check answered to its end once the server no longer takes checklists
    // from Anna (permission 91 taken away): it stays pending.
    public static void LeaveRefusedPending(DeviceHost phone, TestServer server)
    {
      // Row 1 is the trailer coupling check. This accepts the preset asset and the first coupling
      // type, enters a pressure and picks option 1.
      Do(phone, "row lstChecklists 1");
      Do(phone, "click btn_submit");
      Do(phone, "click btn_submit");
      Do(phone, "type edtInput 2.4");
      Do(phone, "click btnSubmit");
      Do(phone, "click btnOption1");
      // The permission goes just before the final click, so every answer is in but the upload on
      // completion is refused.
      Permit(server, 91, false);
      Do(phone, "click btnOption1");
    }

    public static string Question(DeviceHost phone) => DeviceHost.View(phone.Screen(), "txtQuestion");

    // What the camera photographs: the seed's one-pixel PNG.
    public static string Picture(TestServer server)
    {
      // The file is written into the phone's folder so that the camera command can hand this path
      // to the app.
      var path = Path.Combine(server.PhoneFolder, "picture.png");
      File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
      return path;
    }

    // The delivery checklist from its row to its summary: project, yes, photo, signature, name.
    public static void AnswerDelivery(DeviceHost phone, string picture)
    {
      Do(phone, "row lstChecklists 0");
      // Project row 1, which the uploaded submission carries as project id 2.
      Do(phone, "row spn_question_selector 1");
      Do(phone, "click btn_submit");
      Do(phone, "click btnOption3");
      Do(phone, "click btnOpenCameraOrSignature");
      Do(phone, "camera " + picture);
      Do(phone, "click btnSubmit");
      Do(phone, "click btnOpenCameraOrSignature");
      Do(phone, "sign");
      Do(phone, "click BtnConfirm");
      Do(phone, "click btnSubmit");
      Do(phone, "type edtInput J. de Boer");
      Do(phone, "click btnSubmit");
    }

    // The server's submissions made after the seed's, as the server keeps them.
    public static List<ChecklistSubmission> Uploaded(TestServer server)
    {
      // Filled inside the server.Change callback and returned after it.
      List<ChecklistSubmission> submissions = null;
      // The JSON round trip returns copies that share no objects with the server's list. Answer
      // values come back as JSON types, such as a double for a number with a fraction. Ids above
      // 504 count as new.
      server.Change(s => submissions = JsonConvert.DeserializeObject<List<ChecklistSubmission>>(JsonConvert.SerializeObject(s.ChecklistSubmissions.Where(c => c.ChecklistSubmissionId > 504))));
      return submissions;
    }

    /// <summary>
    /// Single fails if the question has no answer or more than one.
    /// </summary>
    public static object Answer(ChecklistSubmission submission, int questionId) => submission.Answers.Single(a => a.ChecklistQuestionId == questionId).Value;

    // The photo answer names a JPEG the server was sent.
    public static void AssertPhoto(TestServer server, object answer)
    {
      // The answer must be a string holding the upload's file guid, and exactly one upload may
      // carry it.
      var guid = Assert.IsType<string>(answer);
      server.Change(s =>
      {
        var upload = Assert.Single(s.Uploads, u => u.FileGuid == guid);
        Assert.Equal("image/jpeg", upload.ContentType);
        // FromBase64String throws on a malformed payload, so this checks the encoding as well as
        // that the payload is not empty.
        Assert.NotEmpty(Convert.FromBase64String(upload.Base64));
      });
    }

    public static void Permit(TestServer server, int permission, bool permitted) =>
      server.Change(s =>
      {
        // User 1 is the logged-in user, and submissions carry UserId 1.
        var permissions = s.Users.Single(u => u.Id == 1).PermissionIds;
        // Removing first and adding back only when permitted means a repeated grant does not add
        // the id twice, and a revoke works whether or not the id was present.
        permissions.Remove(permission);
        if (permitted)
          permissions.Add(permission);
      });
  }

  public class ChecklistRunTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void EachKindOfQuestionMovesOnAndTheAnswersKeptOverARestartAreUploadedWithThePhoto()
    {
      // The picture is written before the first host, so both hosts use the same path.
      var picture = Checklists.Picture(_server);
      // This host is disposed partway through the checklist, which stands for closing the app.
      using (var phone = new DeviceHost(_server))
      {
        Checklists.Open(phone);
        Checklists.Do(phone, "row lstChecklists 0");
        // The delivery checklist starts with a project choice.
        Assert.Contains("\"Select Project\"", DeviceHost.View(phone.Screen(), "txt_question_type"));
        Checklists.Do(phone, "row spn_question_selector 1");
        Checklists.Do(phone, "click btn_submit");
        Assert.Contains("\"Goods delivered undamaged?\"", Checklists.Question(phone));
        // "No" changed to "Yes": the answer given last is uploaded with its own severity.
        Checklists.Do(phone, "click btnOption2");
        Checklists.Do(phone, "back");
        Checklists.Do(phone, "click btnOption3");
        Checklists.Do(phone, "click btnOpenCameraOrSignature");
        Checklists.Do(phone, "camera " + picture);
        Checklists.Do(phone, "click btnSubmit");
        Assert.Contains("\"Customer signature\"", Checklists.Question(phone));
      }

      // Started again, the app resumes the checklist where it was left.
      using (var phone = new DeviceHost(_server))
      {
        // No login here: this host starts from what the first one left stored, including the
        // partly answered checklist.
        Checklists.Do(phone, "tab tabLandingNavigation 2");
        Checklists.Do(phone, "row lstChecklists 0");
        Assert.Contains("dialog \"Checklist In Progress\"", phone.Screen());
        // Resume keeps the earlier answers, so the checklist reopens at the signature question.
        Checklists.Do(phone, "dialog Resume");
        Assert.Contains("\"Customer signature\"", Checklists.Question(phone));
        Checklists.Do(phone, "click btnOpenCameraOrSignature");
        Checklists.Do(phone, "sign");
        Checklists.Do(phone, "click BtnConfirm");
        Checklists.Do(phone, "click btnSubmit");

        // A required answer left empty is refused.
        Checklists.Do(phone, "type edtInput J. de Boer");
        Checklists.Do(phone, "type edtInput ");
        var empty = phone.Screen();
        Assert.Contains("error=\"Please enter an answer\"", DeviceHost.View(empty, "lytInputLayout"));
        Assert.EndsWith("disabled", DeviceHost.View(empty, "btnSubmit"));

        Checklists.Do(phone, "type edtInput J. de Boer");
        Checklists.Do(phone, "click btnSubmit");
        Assert.Contains("\"Checklist has been successfully completed\"", Checklists.Question(phone));
        // Option 1 on the summary closes it and sends the upload.
        Checklists.Do(phone, "click btnOption1");
        var checklists = phone.Screen();
        Assert.Equal("LandingPageActivity", DeviceHost.Activity(checklists));
        // The sync button is gone because nothing is left pending.
        Assert.EndsWith("gone", DeviceHost.View(checklists, "btnSync"));
      }

      // Exactly one new submission arrives, so the restart sent no duplicate.
      var submission = Assert.Single(Checklists.Uploaded(_server));
      Assert.Equal((12, 1, (int?)2), (submission.ChecklistTemplateId, submission.UserId, submission.ProjectId));
      Assert.Equal(52.37, submission.Latitude);
      // Yes/no answers come back as booleans.
      Assert.Equal(true, Checklists.Answer(submission, 201));
      Assert.Equal(ChecklistSeverityFlags.None, submission.Answers.Single(a => a.ChecklistQuestionId == 201).Severity);
      // Question 202 holds the photo's guid, which is checked against the server's uploads.
      Checklists.AssertPhoto(_server, Checklists.Answer(submission, 202));
      Assert.Equal(true, Checklists.Answer(submission, 203));
      Assert.Equal("J. de Boer", Checklists.Answer(submission, 204));
    }

    [Fact]
    public void ARestartedChecklistEndsAtACriticalOptionWithOnlyItsOwnAnswers()
    {
      // A first run on the van, left at its third question.
      using (var phone = new DeviceHost(_server))
      {
        Checklists.Open(phone);
        // Row 1, the trailer coupling check, is taken to its third question and left there when
        // the host is disposed.
        Checklists.Do(phone, "row lstChecklists 1");
        Checklists.Do(phone, "click btn_submit");
        Checklists.Do(phone, "click btn_submit");
        Checklists.Do(phone, "type edtInput 2.4");
        Checklists.Do(phone, "click btnSubmit");
      }

      using (var phone = new DeviceHost(_server))
      {
        // The new host is given the location again before the tab is opened.
        Checklists.Do(phone, "location 52.37 4.89");
        Checklists.Do(phone, "tab tabLandingNavigation 2");
        // Another checklist started and left on its documents first: the one in progress still asks.
        Checklists.Do(phone, "row lstChecklists 2");
        Checklists.Do(phone, "dialog Download");
        Checklists.Do(phone, "back");
        Checklists.Do(phone, "row lstChecklists 1");
        // Restart drops the answers kept from the first run. The asset spinner is then set to row
        // 3 and the coupling type to row 4.
        Checklists.Do(phone, "dialog Restart");
        Checklists.Do(phone, "row spn_question_selector 3");
        Checklists.Do(phone, "click btn_submit");
        Checklists.Do(phone, "row spn_question_selector 4");
        Checklists.Do(phone, "click btn_submit");
        // Coupling type row 4 leads to this critical message instead of the pressure question.
        Assert.Contains("\"Do not tow: have the coupling repaired first.\"", Checklists.Question(phone));
        Checklists.Do(phone, "click btnOption1");
      }

      var submission = Assert.Single(Checklists.Uploaded(_server));
      Assert.Equal(4, submission.AssetId);
      // Only question 401 was answered in the restarted run, so the first run's pressure answer is
      // not uploaded; asset 4 is the one picked at spinner row 3.
      Assert.Equal(401, Assert.Single(submission.Answers).ChecklistQuestionId);
    }
  }

  public class ChecklistInspectionTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // The seed's inspection from its documents to its summary: each of its questions has a screen.
    [Fact]
    public void TheWholeVehicleInspectionIsAnsweredForTheChosenTruckAndUploaded()
    {
      var picture = Checklists.Picture(_server);
      using (var phone = new DeviceHost(_server))
      {
        Checklists.Open(phone);
        // Row 2 is the inspection. Its documents are downloaded, Next leaves the document list,
        // then truck row 1, the walk-around and each question follow in order. The odometer is
        // typed with a decimal comma, "120500,5", and uploaded as 120500.5.
        foreach (var command in new[] { "row lstChecklists 2", "dialog Download", "click btnNext", "row spn_question_selector 1", "click btn_submit", "click btnOption1", "click btnOption3",
                   "type edtInput 120500,5", "click btnSubmit", "type edtInput Windscreen chipped", "click btnSubmit", "click btnOption2",
                   "click btnOpenCameraOrSignature", "camera " + picture, "click btnSubmit", "click btnOption2", "click btnOpenCameraOrSignature", "sign", "click BtnConfirm", "click btnSubmit" })
          Checklists.Do(phone, command);
        Assert.Contains("\"Checklist has been successfully completed\"", Checklists.Question(phone));
        Checklists.Do(phone, "click btnOption1");
      }

      var submission = Assert.Single(Checklists.Uploaded(_server));
      // Template 11 for user 1 on asset 2, the truck picked at spinner row 1.
      Assert.Equal((11, 1, 2), (submission.ChecklistTemplateId, submission.UserId, submission.AssetId));
      // The walk-around is only read: it has no answer.
      Assert.Equal(new[] { 102, 103, 104, 105, 106, 107, 108 }, submission.Answers.Select(a => a.ChecklistQuestionId).OrderBy(i => i));
      // Values are listed in question order. Some choices come back as text ("Half", "True"),
      // while yes/no questions come back as booleans and the odometer as a double.
      Assert.Equal(new object[] { true, 120500.5, "Windscreen chipped", "Half", "True", true }, new[] { 102, 103, 104, 105, 107, 108 }.Select(q => Checklists.Answer(submission, q)).ToArray());
      // Question 106 is the photo, left out of the list above and checked as an upload.
      Checklists.AssertPhoto(_server, Checklists.Answer(submission, 106));
    }
  }

  public class ChecklistBarcodeTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void AScannedChecklistCodeStartsItsChecklistForItsAssetAndAnyOtherCodeIsRefused()
    {
      using var phone = new DeviceHost(_server);
      Checklists.Open(phone);
      // Each scan follows its own tap on the scan button.
      Checklists.Do(phone, "click btnBarcodeScan");
      // Text that is not a checklist code only raises a toast, and the next scan still works.
      Checklists.Do(phone, "scan not a checklist");
      Assert.Contains("toast \"Invalid barcode\"", phone.Screen());

      Checklists.Do(phone, "click btnBarcodeScan");
      // A JSON code naming checklist 14 and asset 4 opens that checklist with its asset preset,
      // the spinner already at row 3.
      Checklists.Do(phone, "scan {\"ServerName\":\"eu\",\"OrganisationId\":1,\"ChecklistId\":14,\"AssetId\":4}");
      var asset = phone.Screen();
      Assert.Contains("\"Trailer coupling check\"", DeviceHost.View(asset, "txt_toolbar_title"));
      Assert.Contains("selected=3", DeviceHost.View(asset, "spn_question_selector"));
      Assert.Contains("item3=\"Trailer 03\"", DeviceHost.View(asset, "spn_question_selector"));
      Checklists.Do(phone, "click btn_submit");

      // Five options are picked from a list; an option of no severity goes on to the next question.
      Assert.Contains("\"Coupling type\"", DeviceHost.View(phone.Screen(), "txt_question"));
      // Coupling type row 1 is uploaded as "Pin" for question 401.
      Checklists.Do(phone, "row spn_question_selector 1");
      Checklists.Do(phone, "click btn_submit");
      Assert.Contains("\"Tyre pressure (bar)\"", Checklists.Question(phone));
      // Uploaded as the number 2.4 for question 402.
      Checklists.Do(phone, "type edtInput 2.4");
      Checklists.Do(phone, "click btnSubmit");
      // Option 3 answers question 403 with true, and option 1 on the summary sends the upload.
      Checklists.Do(phone, "click btnOption3");
      Checklists.Do(phone, "click btnOption1");

      var submission = Assert.Single(Checklists.Uploaded(_server));
      Assert.Equal((14, (int?)4), (submission.ChecklistTemplateId, submission.AssetId));
      Assert.Equal("Pin", Checklists.Answer(submission, 401));
      Assert.Equal(2.4, Checklists.Answer(submission, 402));
      Assert.Equal(true, Checklists.Answer(submission, 403));
    }
  }

  public class ChecklistUploadTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void AChecklistTheServerRefusedStaysPendingUntilSyncedWithItsPhoto()
    {
      using var phone = new DeviceHost(_server);
      Checklists.Open(phone);
      Checklists.AnswerDelivery(phone, Checklists.Picture(_server));
      // Taken away after the last answer and before completion, so the upload on completion is
      // refused.
      Checklists.Permit(_server, 91, false);
      Checklists.Do(phone, "click btnOption1");
      // The sync button stays visible while a checklist is pending.
      Assert.DoesNotContain("gone", DeviceHost.View(phone.Screen(), "btnSync"));
      Assert.Empty(Checklists.Uploaded(_server));

      Checklists.Permit(_server, 91, true);
      // Sync retries with the permission back and sends the pending checklist with its photo.
      Checklists.Do(phone, "click btnSync");
      var synced = phone.Screen();
      Assert.Contains("dialog \"Sync Complete\" \"All pending checklists uploaded\"", synced);
      Assert.EndsWith("gone", DeviceHost.View(synced, "btnSync"));
      var submission = Assert.Single(Checklists.Uploaded(_server));
      Checklists.AssertPhoto(_server, Checklists.Answer(submission, 202));
    }

    [Fact]
    public void APendingChecklistThatCannotBeUploadedIsCleared()
    {
      using (var phone = new DeviceHost(_server))
      {
        Checklists.Open(phone);
        // Leaves the trailer check pending with the permission still taken away, so this sync
        // fails as well.
        Checklists.LeaveRefusedPending(phone, _server);
        Checklists.Do(phone, "click btnSync");
        Assert.Contains("dialog \"Error Uploading Checklists\" \"A compatibility issue may exist. Clear pending uploads?\"", phone.Screen());
        // Yes clears the pending upload instead of retrying it.
        Checklists.Do(phone, "dialog Yes");
        Assert.EndsWith("gone", DeviceHost.View(phone.Screen(), "btnSync"));
      }

      // Nothing is left to upload when the server would take it.
      Checklists.Permit(_server, 91, true);
      // A fresh host on the same server shows that the clearing was stored, not just hidden.
      using (var phone = new DeviceHost(_server))
      {
        Checklists.Do(phone, "tab tabLandingNavigation 2");
        Assert.EndsWith("gone", DeviceHost.View(phone.Screen(), "btnSync"));
      }
      // The permission is back, yet nothing arrived, so the cleared checklist was never sent.
      Assert.Empty(Checklists.Uploaded(_server));
    }
  }

  public class ChecklistDocumentTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheDocumentsOfAChecklistAreDownloadedToTheAppsFilesAndOpened()
    {
      using var phone = new DeviceHost(_server);
      Checklists.Open(phone);
      // Row 2 needs two documents and asks before downloading them.
      Checklists.Do(phone, "row lstChecklists 2");
      Assert.Contains("dialog \"Additional Documents Required for Checklist\" \"Allow Download of 2 files?", phone.Screen());
      Checklists.Do(phone, "dialog Download");
      var documents = phone.Screen();
      Assert.Equal("ChecklistDocumentListActivity", DeviceHost.Activity(documents));
      Assert.Matches("row 0\\s+lblChecklistDocumentName TextView \"Vehicle handbook\"\\s+row 1\\s+lblChecklistDocumentName TextView \"Tyre pressure chart\"", documents);

      // Each download lands in the phone folder's Documents directory, named with an id, a name, a
      // varying part and the file's extension. Each one is found by pattern and must be unique.
      var folder = Path.Combine(_server.PhoneFolder, "Documents");
      var handbook = Directory.GetFiles(folder, "1-Vehicle handbook-*.pdf").Single();
      var chart = Directory.GetFiles(folder, "2-Tyre pressure chart-*.png").Single();
      // The downloaded bytes are compared with the server's stored files inside server.Change.
      _server.Change(s =>
      {
        Assert.Equal(s.ChecklistFiles.Single(f => f.ChecklistFileId == 1).Bytes, File.ReadAllBytes(handbook));
        Assert.Equal(s.ChecklistFiles.Single(f => f.ChecklistFileId == 2).Bytes, File.ReadAllBytes(chart));
      });

      // Opening the PDF may be reported in the command's reply or on the screen, so both are
      // searched.
      Assert.Contains("opened file://" + handbook, Checklists.Do(phone, "row lstChecklistDocuments 0") + phone.Screen());
      Checklists.Do(phone, "row lstChecklistDocuments 1");
      var image = phone.Screen();
      // The image opens in a web view that shows the downloaded file.
      Assert.Equal("WebViewActivity", DeviceHost.Activity(image));
      Assert.Contains(chart, DeviceHost.View(image, "webview"));

      Checklists.Do(phone, "back");
      // Back on the document list, Next goes on to the checklist's first question.
      Checklists.Do(phone, "click btnNext");
      Assert.Contains("\"Select Asset\"", DeviceHost.View(phone.Screen(), "txt_question_type"));
    }
  }

  public class ChecklistSubmissionTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void AnAssetsAndATemplatesSubmissionsAreListedByDayAndReviewed()
    {
      using var phone = new DeviceHost(_server);
      Checklists.Open(phone);
      Checklists.Do(phone, "tab tabLandingNavigation 0");
      // Row 3 of the asset list is the van; its more icon opens the asset's menu.
      Checklists.Do(phone, "rowclick lstAssets 3 assetItem_moreIcon");
      Checklists.Do(phone, "menu action_assetsChecklistSubmissions");
      var byAsset = phone.Screen();
      Assert.Contains("\"Checklist Submissions - Van 01 - Sprinter\"", DeviceHost.View(byAsset, "txt_toolbar_title"));
      // The van has two submissions, grouped under day headers written as weekday, day, short
      // month and year.
      Assert.Contains("\"(2)\"", DeviceHost.View(byAsset, "txt_toolbar_count"));
      Assert.Matches("header\\s+activityHoursHeader__date__TextView TextView \"\\w+day, \\d+ \\w{3} \\d{4}\"", byAsset);

      // The older one is the inspection: its answers, and its photo from the server.
      Checklists.Do(phone, "row lstChecklistSubmissions 1");
      var review = phone.Screen();
      Assert.Contains("\"Vehicle pre-trip inspection\"", DeviceHost.View(review, "txt_toolbar_title"));
      Assert.Matches("\"Are the tyres in good condition\\?\"\\s+ChecklistAnswerLabel TextView \"Yes\"", review);
      Assert.Matches("\"Odometer reading \\(km\\)\"\\s+ChecklistAnswerLabel TextView \"84262\"", review);
      Assert.Matches("\"Log on to or off this vehicle\"\\s+ChecklistAnswerLabel TextView \"Log on\"", review);
      // Row 5 of the review list is the photo answer, and tapping it loads the image from the
      // server's uploads path.
      Checklists.Do(phone, "row lstChecklistTemplate 5");
      Assert.Contains("/uploads/5f0c1a2e-7d3b-4c1e-9a6f-2b8d4e6f8a10", DeviceHost.View(phone.Screen(), "webview"));

      // Three backs leave the photo, the review and the submissions list, returning to the landing
      // page.
      Checklists.Do(phone, "back");
      Checklists.Do(phone, "back");
      Checklists.Do(phone, "back");
      Checklists.Do(phone, "tab tabLandingNavigation 2");
      // A long press on the delivery checklist opens its popup menu.
      Checklists.Do(phone, "longclick lstChecklists 0");
      Checklists.Do(phone, "menu checklistPopupMenuViewSubmissions");
      var byTemplate = phone.Screen();
      Assert.Contains("\"Checklist Submissions - Delivery checklist\"", DeviceHost.View(byTemplate, "txt_toolbar_title"));
      Assert.Matches("header\\s+activityHoursHeader__date__TextView TextView \"\\w+day, \\d+ \\w{3} \\d{4}\"", byTemplate);
      Assert.Contains("\"Schiphol Cargo\"", DeviceHost.View(byTemplate, "checklistSubmissionItem__project__TextView"));
      // Opening the first submission shows its recipient answer in the review.
      Checklists.Do(phone, "row lstChecklistSubmissions 0");
      Assert.Matches("\"Recipient name\"\\s+ChecklistAnswerLabel TextView \"J. de Boer\"", phone.Screen());
    }
  }
}
