/*
 * Shows one photo or signature question from the active checklist, records the answer and moves
 * the checklist on. OnCreate loads the checklist and its saved progress, picks the question whose
 * Sequence is the active index plus one, and reads its JSON configuration; which configuration is
 * non-null then decides whether the screen is wired for the camera or for the signature pad. The
 * camera (request code 2) writes to a temp file, and the signature pad (request code 3) returns
 * bytes. OnActivityResult turns either into _capturedImage and reveals Submit. Submit and Skip
 * save the answer and the next index through ChecklistProvider before loading the next question.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Provider;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using System;
using System.Linq;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Android.Content.PM;
using Android.Graphics;
using Java.IO;
using Android.Media;
using DrataNix.Mobile.Core.Utils;
using AndroidX.Core.Content;
using Android.OS;
using System.Text.RegularExpressions;
using AndroidX.Core.App;
using ChecklistAnswer = DrataNix.Mobile.Common.Models.ChecklistAnswer;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ChecklistPhotoActivity : BaseActivity
    {
        private AndroidX.AppCompat.Widget.Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtQuestionType, _txtQuestion;
        private ImageView _imgPhoto;
        private MaterialButton _btnOpenCameraOrSignature;
        private MaterialButton _btnSubmit;
        private MaterialButton _btnSkip;

        /// <summary>
        /// Only one of these two is set, by ParseChecklistQuestion, according to the question type;
        /// both stay null for any other type.
        /// </summary>
        private ChecklistPhotoQuestionConfiguration _photoConfiguration;
        private ChecklistSignatureQuestionConfiguration _signatureConfiguration;

        private ChecklistTemplateWithQuestions _checklist;
        private ChecklistQuestionSimple _checklistQuestion;
        private ChecklistProgress _checklistProgress;
        /// <summary>
        /// Zero-based position in the checklist; the question shown has Sequence equal to this plus
        /// one.
        /// </summary>
        private int _checklistIndex;

        private Bitmap _capturedImage;
        /// <summary>
        /// Static, so it is shared by every instance of this activity in the process; it holds the
        /// temp file path that the camera app writes to.
        /// </summary>
        private static string _savedImageFileName;
        /// <summary>
        /// Set by OnActivityResult and read by btnSubmit_Click to choose between the photo and
        /// signature save paths.
        /// </summary>
        private bool _isSignature;
        /// <summary>
        /// Holds the raw signature bytes, or the recompressed JPEG bytes once a photo is submitted.
        /// </summary>
        private byte[] _savedImageBytes;

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);
            _checklist = ChecklistProvider.GetActiveChecklist();
            try
            {
                // Progress must load before any navigation, because UpdateChecklistProgress later
                // writes into this object.
                _checklistProgress = ChecklistProvider.LoadProgress(_checklist.ChecklistTemplateId);
            }
            catch (UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () => base.HandleUnauthorizedException(ex));
                // Returns before SetContentView, so no views are bound and SetupUi never runs on
                // this path.
                return;
            }
            SetContentView(Resource.Layout.ChecklistPhotoLayout);

            _toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);

            _txtQuestionType = FindViewById<TextView>(Resource.Id.txtTypeOfQuestion);
            _txtQuestion = FindViewById<TextView>(Resource.Id.txtQuestion);

            _imgPhoto = FindViewById<ImageView>(Resource.Id.imgPhoto);

            _btnOpenCameraOrSignature = FindViewById<MaterialButton>(Resource.Id.btnOpenCameraOrSignature);
            _btnSubmit = FindViewById<MaterialButton>(Resource.Id.btnSubmit);
            _btnSkip = FindViewById<MaterialButton>(Resource.Id.btnSkip);

            ParseChecklistQuestion();
            // ParseChecklistQuestion has already handed an unknown question to PlatformUi, so the
            // UI is left unconfigured.
            if (_checklistQuestion == null) return;
            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // On a later question, stepping back stores index minus one (e.g. 3 becomes 2) so the
            // previous screen reopens on its own question.
            if (_checklistIndex != 0)
            {
                UpdateChecklistProgress(_checklistIndex - 1);
                base.OnBackPressed();
                Finish();
            }
            else
            {
                try
                {
                    // first question, so there is no progress
                    ChecklistProvider.DeleteCurrentChecklistProgress(_checklist.ChecklistTemplateId);
                }
                catch (UserNotAuthenticatedException ex)
                {
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Resetting Progress", () => base.HandleUnauthorizedException(ex));
                    return;
                }

                // Leaving from the first question discards the whole attempt and goes back to the
                // checklist list.
                ReturnToChecklists();
            }
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Returning early on cancel leaves Submit hidden, so the user can try the camera or
            // the pad again.
            if (resultCode == Result.Canceled) return;

            if (requestCode < 2 && requestCode > 3)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error", null);
                return;
            }

            if (requestCode == 2 && _savedImageFileName == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error Capturing Photo", null);
                return;
            }

            if (requestCode == 3 && data == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error Capturing Signature", null);
                return;
            }

            // Request code 2 is the camera launched by btnOpenCamera_Click; the photo is read back
            // from the temp file path, not from the result intent.
            if (requestCode == 2)
            {
                Bitmap bitmapImage = BitmapFactory.DecodeFile(_savedImageFileName);
                if (bitmapImage == null)
                {
                    PlatformUi.ShowInformation(this, "Please try again", "Error Retrieving Photo", null);
                    return;
                }

                // Fits the photo inside a landscape box chosen by PhotoSize; see MaxResizeImage
                // for how the ratio is kept.
                _capturedImage = _photoConfiguration.PhotoSize == ChecklistPhotoSizes.Large
                    ? MaxResizeImage(bitmapImage, 1920, 1080)
                    : MaxResizeImage(bitmapImage, 1280, 720);

                // CreateScaledBitmap may hand back the same bitmap when the size is unchanged, so
                // the source is recycled only when a new one was made.
                if (!ReferenceEquals(bitmapImage, _capturedImage))
                {
                    bitmapImage.Recycle();
                }

                //rotate images
                var matrix = new Matrix();

                // The rotation comes from the EXIF tag of the saved file, defaulting to Undefined
                // when the tag is absent, and is applied to the already resized bitmap.
                var orientation = (Android.Media.Orientation)new ExifInterface(_savedImageFileName).GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Undefined);
                switch (orientation)
                {
                    case Android.Media.Orientation.Rotate180:
                        matrix.PreRotate(180);
                        _capturedImage = Bitmap.CreateBitmap(_capturedImage, 0, 0, _capturedImage.Width, _capturedImage.Height, matrix, true);
                        matrix.Dispose();
                        break;
                    case Android.Media.Orientation.Rotate90:
                        matrix.PreRotate(90);
                        _capturedImage = Bitmap.CreateBitmap(_capturedImage, 0, 0, _capturedImage.Width, _capturedImage.Height, matrix, true);
                        matrix.Dispose();
                        break;
                    case Android.Media.Orientation.Rotate270:
                        matrix.PreRotate(270);
                        _capturedImage = Bitmap.CreateBitmap(_capturedImage, 0, 0, _capturedImage.Width, _capturedImage.Height, matrix, true);
                        matrix.Dispose();
                        break;
                    case Android.Media.Orientation.Normal:
                    case Android.Media.Orientation.FlipHorizontal:
                    case Android.Media.Orientation.FlipVertical:
                    case Android.Media.Orientation.Transpose:
                    case Android.Media.Orientation.Transverse:
                    case Android.Media.Orientation.Undefined:
                        break;
                    // Any tag value not listed above is treated as a 90 degree rotation.
                    default:
                        matrix.PreRotate(90);
                        _capturedImage = Bitmap.CreateBitmap(_capturedImage, 0, 0, _capturedImage.Width, _capturedImage.Height, matrix, true);
                        matrix.Dispose();
                        break;
                }

                // Displays the image, shows Submit and hides the capture button.
                ConfigureChecklistInterface();

                {
                    var f = new File(_savedImageFileName);
                    if (!f.Exists())
                    {
                        f.Mkdir();
                    }
                    _isSignature = false;
                }
            }
            else if (requestCode == 3)
            {
                // CaptureSignatureActivity is expected to put the signature image under this key.
                _savedImageBytes = data.GetByteArrayExtra("SignatureImageByte");
                if (_savedImageBytes == null)
                {
                    PlatformUi.ShowInformation(this, "Please try again", "Error Retrieving Signature", null);
                    return;
                }

                // Signatures are shown as returned, with no resizing or rotation.
                _capturedImage = BitmapFactory.DecodeByteArray(_savedImageBytes, 0, _savedImageBytes.Length);

                ConfigureChecklistInterface();
                _isSignature = true;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // The request code is not checked. When every requested permission is granted, the
            // camera click runs again, and it re-checks both permissions, so a second request for
            // storage can follow a granted camera request.
            if (grantResults.Length > 0 && grantResults.All(r => r == Permission.Granted))
            {
                btnOpenCamera_Click(null, null);
            }
        }

        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_arrow_back);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _txtToolbarTitle.Text = _checklist.Name;
            // Tapping the title acts the same as the back arrow.
            _txtToolbarTitle.Click += (sender, args) =>
            {
                OnBackPressed();
            };

            _txtQuestionType.Text = "Question";
            _txtQuestion.Text = _checklistQuestion.Text;

            if (_photoConfiguration != null)
            {
                ConfigureUiForPhoto();
            }
            else if (_signatureConfiguration != null)
            {
                ConfigureUiForSignature();
            }
        }

        private void ConfigureUiForSignature()
        {
            _btnOpenCameraOrSignature.Text = "Click here to sign";
            _btnOpenCameraOrSignature.Click += btnOpenSignaturePad_Click;

            _btnSubmit.Click += btnSubmit_Click;

            // Submit stays invisible until an image has come back in OnActivityResult.
            _btnSubmit.Visibility = Android.Views.ViewStates.Invisible;
            // Signatures have no skip option.
            _btnSkip.Visibility = Android.Views.ViewStates.Gone;
        }

        private void ConfigureUiForPhoto()
        {
            _btnOpenCameraOrSignature.Text = "Open Camera";
            _btnOpenCameraOrSignature.Click += btnOpenCamera_Click;

            _btnSubmit.Click += btnSubmit_Click;
            _btnSkip.Click += btnSkip_Click;

            _btnSubmit.Visibility = Android.Views.ViewStates.Invisible;

            // Skip is offered only when the photo configuration allows an N/A answer.
            if (_photoConfiguration == null || !_photoConfiguration.AllowNA)
            {
                _btnSkip.Visibility = Android.Views.ViewStates.Gone;
            }
        }

        private void ParseChecklistQuestion()
        {
            _checklistIndex = ChecklistProvider.GetActiveChecklistIndex();
            // Yields null when no question has that sequence, for example when the index has run
            // past the last question.
            _checklistQuestion = _checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == _checklistIndex + 1);

            if (_checklistQuestion == null)
            {
                PlatformUi.HandleInvalidChecklistQuestion(this);
                return;
            }

            switch (_checklistQuestion.ChecklistQuestionTypeEnum)
            {
                case ChecklistQuestionTypes.Photo:
                    _photoConfiguration = JsonConvert.DeserializeObject<ChecklistPhotoQuestionConfiguration>(_checklistQuestion.ConfigurationJson);
                    break;

                case ChecklistQuestionTypes.Signature:
                    _signatureConfiguration = JsonConvert.DeserializeObject<ChecklistSignatureQuestionConfiguration>(_checklistQuestion.ConfigurationJson);
                    break;
            }
        }

#region Step 2: Capture Photo

        private void btnOpenCamera_Click(object sender, EventArgs e)
        {
            // The capture intent is sent only when both camera and storage permissions are held;
            // otherwise the first missing one is requested with code 2, and
            // OnRequestPermissionsResult retries this method.
            if (ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.Camera) == Permission.Granted
                                    && ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted)
            {
                //The important thing here is to turn the current VM policy off. Without this, you'll get a FileUriExposedException thrown every time you pass a file URI between apps.

                StrictMode.SetVmPolicy(new StrictMode.VmPolicy.Builder().Build());

                Intent intent = new Intent();
                intent.SetAction(MediaStore.ActionImageCapture);//This intent will only do stuff if it has some place to save the file, so set that now.

                // The prefix is the current short time with ':' and '?' removed (e.g. "2:32 PM"
                // becomes "232 PM"); CreateTempFile adds its own unique part before ".jpg".
                File tempFile = File.CreateTempFile(Regex.Replace(DateTime.UtcNow.ToShortTimeString(), @"[:?]", ""), ".jpg", GetExternalFilesDir(Android.OS.Environment.DirectoryPictures));

                _savedImageFileName = tempFile.AbsolutePath; //store this for later when reading the photo

                // get project name from package string
                var project = Parser.GetRawAppNameFromPackage(PackageName);
                // The authority must match a FileProvider declared by the app: for project "droid"
                // it is the prefix plus "fileprovider", and for a project "abc" it is the prefix
                // plus "abc.fileprovider".
                var fileProviderString = "guru.telematics.droid." + (string.Equals(project, "droid") ? "" : project + ".") + "fileprovider";
                
                Android.Net.Uri FileUri = FileProvider.GetUriForFile(this, fileProviderString, tempFile);
                intent.PutExtra(MediaStore.ExtraOutput, FileUri);

                StartActivityForResult(intent, 2);
            }
            else if (ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.Camera) != Permission.Granted)
            {
                // Both branches issue the same request; the rationale check changes nothing here.
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, global::Android.Manifest.Permission.Camera))
                {
                    string[] requiredPermissionCamera = { global::Android.Manifest.Permission.Camera };
                    ActivityCompat.RequestPermissions(this, requiredPermissionCamera, 2);
                }
                else
                {
                    ActivityCompat.RequestPermissions(this, new String[] { global::Android.Manifest.Permission.Camera }, 2);
                }
            }
            else if (ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted)
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, global::Android.Manifest.Permission.WriteExternalStorage))
                {
                    string[] requiredPermissionCamera = { global::Android.Manifest.Permission.WriteExternalStorage };
                    ActivityCompat.RequestPermissions(this, requiredPermissionCamera, 2);
                }
                else
                {
                    ActivityCompat.RequestPermissions(this, new String[] { global::Android.Manifest.Permission.WriteExternalStorage }, 2);
                }
            }
        }

#endregion

#region Signature Confirmation

        private void btnOpenSignaturePad_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this,typeof(CaptureSignatureActivity));
            // Request code 3 is what OnActivityResult uses to recognise the signature result.
            StartActivityForResult(intent, 3);
        }
        
#endregion

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            // Progress advances before the answer is saved, so the stored index already points
            // past this question.
            UpdateChecklistProgress(CalculateNextQuestionIndex());

            if (!_isSignature)
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    // The photo is recompressed as JPEG at quality 70 and stored as Base64 text.
                    _capturedImage.Compress(Bitmap.CompressFormat.Jpeg, 70, stream);
                    _savedImageBytes = stream.ToArray();
                    SaveChecklistAnswer(Convert.ToBase64String(_savedImageBytes), _photoConfiguration.SeverityIfAnswered);

                    // A photo question whose answered severity is Critical marks the inspection as
                    // failed for the next screen.
                    bool hasInspectionFailed = _photoConfiguration.SeverityIfAnswered == ChecklistSeverityFlags.Critical;
                    PlatformUi.LoadNextChecklistQuestion(this, Common.Enums.ChecklistStages.Question, hasInspectionFailed);
                }
            }
            else
            {
                // A signature always counts as the answer "True" (bool.ToString()) for the
                // severity lookup.
                SaveChecklistAnswer(Convert.ToBase64String(_savedImageBytes), _signatureConfiguration.GetSeverityForAnswer(true.ToString()));
                PlatformUi.LoadNextChecklistQuestion(this, Common.Enums.ChecklistStages.Question, false);
            }
        }

        private void btnSkip_Click(object sender, EventArgs e)
        {
            UpdateChecklistProgress(CalculateNextQuestionIndex());
            // Skip is wired only for photos, so _photoConfiguration is set here; a null answer
            // records the N/A severity.
            SaveChecklistAnswer(null, _photoConfiguration.GetSeverityForAnswer(null));

            PlatformUi.LoadNextChecklistQuestion(this, Common.Enums.ChecklistStages.Question, false);
        }

        private int CalculateNextQuestionIndex()
        {
            // Example: at index 2 with SkipAhead 1, the next index is 4, so Sequence 5 is shown
            // next and Sequence 4 is passed over.
            int nextQuestionIndex = _checklistIndex + 1;

            if (_photoConfiguration != null)
            {
                nextQuestionIndex += _photoConfiguration.SkipAhead;
            }
            else if (_signatureConfiguration != null)
            {
                nextQuestionIndex += _signatureConfiguration.SkipAhead;
            }

            return nextQuestionIndex;
        }

        private void UpdateChecklistProgress(int nextQuestionIndex)
        {
            // update next question index on cache and ChecklistProgress
            ChecklistProvider.SetActiveChecklistIndex(nextQuestionIndex);
            // The index is kept in both the provider cache and the saved progress, since OnCreate
            // reads the former and later loads use the latter.
            _checklistProgress.ActiveQuestionIndex = nextQuestionIndex;
            ChecklistProvider.SaveProgress(_checklistProgress);
        }

        private void SaveChecklistAnswer(String answer, ChecklistSeverityFlags severity)
        {
            var checklistAnswer = new ChecklistAnswer
            {
                ChecklistTemplateId = _checklist.ChecklistTemplateId,
                ChecklistQuestionId = _checklistQuestion.ChecklistQuestionId,
                Value = answer,
                Severity = severity
            };
            ChecklistProvider.SaveAnswer(checklistAnswer);
        }
        
        private void ReturnToChecklists()
        {
            // Passes a serialized true to the landing page and finishes this activity so it is not
            // left on the back stack.
            NavigateTo(typeof(LandingPageActivity), JsonConvert.SerializeObject(true), Resource.Animation.anim_left_in, Resource.Animation.anim_left_out, true);
            Finish();
        }

        private static Bitmap MaxResizeImage(Bitmap image, int maxWidth, int maxHeight)
        {
            // A non-positive bound disables resizing and returns the input bitmap unchanged.
            if (maxHeight <= 0 || maxWidth <= 0)
            {
                return image;
            }

            int originalWidth = image.Width;
            int originalHeight = image.Height;

            float originalRatio = (float)originalWidth / (float)originalHeight;
            float maxRatio = (float)maxWidth / (float)maxHeight;

            int newWidth = maxWidth;
            int newHeight = maxHeight;

            // maxRatio is greater than imageRatio. Set greather portion to Max Size
            if (maxRatio > originalRatio)
            {
                newWidth = (int)((float)maxHeight * originalRatio);
            }
            else // maxRatio is less than originalRatio
            {
                newHeight = (int)((float)maxWidth / originalRatio);
            }

            // Smaller images are scaled up to the bound as well, since the scale is never capped
            // at the original size.
            image = Bitmap.CreateScaledBitmap(image, newWidth, newHeight, true);

            return image;
        }

        private void ConfigureChecklistInterface()
        {
            _imgPhoto.SetImageBitmap(_capturedImage);

            _btnSubmit.Visibility = Android.Views.ViewStates.Visible;
            // Hiding the capture button means a new photo or signature is only possible by leaving
            // and reopening this question.
            _btnOpenCameraOrSignature.Visibility = Android.Views.ViewStates.Invisible;
        }
    }
}
