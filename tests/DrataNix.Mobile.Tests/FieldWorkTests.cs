/*
 * Tests Core's providers in process through a Device that signs in during the constructor, so each
 * test starts on a fresh server and phone folder with a session already in place. Each test calls
 * providers directly. It then reads the server's state to check what arrived, and the local stores
 * to check what was left behind.
 */
using System;
using System.Linq;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Storage.Interface;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // What a driver's work sends to the server: checklists with photos, dispatch states, asset commands.
  public class FieldWorkTests : IDisposable
  {
    readonly TestServer _server = new TestServer();
    readonly Device _device;

    public FieldWorkTests()
    {
      // SignIn loads the region list, logs in, then chooses Europe and organisation 1, in that
      // order. Every test relies on this session.
      _device = new Device(_server).SignIn("anna.driver@northwind.example", "drive-safe-1");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public void APendingChecklistIsSentWithItsPhotoUploadedAndItsFileGuidAsTheAnswer()
    {
      var checklists = _device.Get<IChecklistProvider>();
      checklists.LoadChecklists(-1, true);
      // This is a small byte payload that only has to come back unchanged from the upload.
      var photo = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };
      checklists.SaveSubmissionRequest(new ChecklistSubmissionRequest
      {
        OrganisationId = 1, ChecklistTemplateId = 12, AssetId = 1, ProjectId = 1,
        StartedDateTimeUtc = DateTime.UtcNow.AddMinutes(-5), FinishedDateTimeUtc = DateTime.UtcNow
      });
      checklists.SaveAnswer(new ChecklistAnswer { ChecklistTemplateId = 12, ChecklistQuestionId = 201, Value = "True" });
      // The photo answer is saved as base64 text. Sending uploads it first and replaces the answer
      // with the upload's file guid.
      checklists.SaveAnswer(new ChecklistAnswer { ChecklistTemplateId = 12, ChecklistQuestionId = 202, Value = Convert.ToBase64String(photo) });
      checklists.SaveAnswer(new ChecklistAnswer { ChecklistTemplateId = 12, ChecklistQuestionId = 203, Value = "True" });
      checklists.SaveAnswer(new ChecklistAnswer { ChecklistTemplateId = 12, ChecklistQuestionId = 204, Value = "J. de Boer" });

      Assert.True(checklists.UploadPendingChecklists());

      var submission = _server.State.ChecklistSubmissions.Last();
      var upload = _server.State.Uploads.Last();
      Assert.Equal(12, submission.ChecklistTemplateId);
      // The submitted answer for question 202 is the file guid, while the upload itself holds the
      // original bytes.
      Assert.Equal(upload.FileGuid, submission.Answers.Single(a => a.ChecklistQuestionId == 202).Value);
      Assert.Equal(photo, Convert.FromBase64String(upload.Base64));
      // The "True" string saved for question 201 arrives on the server as a boolean.
      Assert.Equal(true, submission.Answers.Single(a => a.ChecklistQuestionId == 201).Value);
      // After a successful send, both the local request and its answers are removed.
      Assert.Empty(checklists.LoadSubmissionRequests());
      Assert.Empty(_device.Get<IChecklistAnswerClient>().LoadAll(1, 12));
    }

    [Fact]
    public void ADispatchStateChangeIsRefusedOnceTheRequestIsReassigned()
    {
      var dispatch = _device.Get<IDispatchProvider>();
      // The test logs on for asset 1, then stores a request the way a push would leave it.
      dispatch.LogOnForDuty(1);
      // As a dispatch push leaves it on the phone.
      _device.Get<IDispatchRequestClient>().Save(1, 1, 1, new DispatchRequest
      {
        UserId = 1, AssetId = 1, OrganisationId = 1, DestinationRequestId = 1, DispatchState = DestinationDispatchStateEnum.Sent,
        Title = "Collect pallets at Schiphol", DateTimeUtc = DateTime.UtcNow, ServerCode = "DMEU01"
      });
      var request = _server.State.DispatchRequests.Single(r => r.DestinationDispatchId == 1);

      // Read is accepted while the request is still assigned to user 1.
      dispatch.ChangeDispatchState(1, DestinationDispatchStateEnum.Read);
      Assert.Equal((byte)DestinationDispatchStateEnum.Read, request.DestinationDispatchStateId);

      // Reassigning the request to another user makes the next change be refused.
      _server.Change(state => request.AssignedUserId = 7);
      var refused = Assert.Throws<Exception>(() => dispatch.ChangeDispatchState(1, DestinationDispatchStateEnum.Accepted));
      Assert.Contains("no longer assigned to you", refused.Message);
      // The refusal also drops the request from the phone, while the server keeps it at Read.
      Assert.Empty(dispatch.LoadAll(1));
      Assert.Equal((byte)DestinationDispatchStateEnum.Read, request.DestinationDispatchStateId);
    }

    [Fact]
    public void AssetCommandsChangeTheAssetOnTheServerOrGiveItsRefusal()
    {
      var assets = _device.Get<IAssetProvider>();
      // The commands take no asset id, so they act on whichever asset LoadDetailed loaded last.
      // Loading asset 2 further down sends the immobiliser command to that asset instead.
      assets.LoadDetailed(1);
      assets.SetMovementAlert();
      assets.EnterRecoveryMode(600);
      assets.ActivateImmobiliser();

      // Loading again with true gives the asset's state after the three commands.
      var detail = assets.LoadDetailed(1, true);
      Assert.True(detail.HasMovementAlert);
      Assert.True(detail.InOrEnteringRecoveryMode);
      Assert.True(detail.ImmobilisedOrAboutToBeImmobilised);

      assets.RemoveMovementAlert();
      Assert.False(assets.LoadDetailed(1, true).HasMovementAlert);

      assets.LoadDetailed(2);
      // For an asset without immobilisation, the refusal message names the asset.
      var refused = Assert.Throws<Exception>(() => assets.ActivateImmobiliser());
      Assert.Equal("Truck 07 - Actros does not support immobilisation.", refused.Message);
    }
  }
}
