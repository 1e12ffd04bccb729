/*
 * Lets the user draw a signature and returns it to the calling activity as JPEG bytes. Confirm
 * renders the pad in black on white and compresses it at quality 70. The bytes go in the
 * "SignatureImageByte" extra with Result.Ok. Cancel leaves without setting a result.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Google.Android.Material.Button;
using System;
using System.IO;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Controls;
namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = ScreenOrientation.Sensor, Theme = "@style/TelematicsTheme")]
    public class CaptureSignatureActivity : BaseActivity
    {
        private SignaturePadView _signaturePad;
        private MaterialButton _btnConfirm;
        private MaterialButton _btnCancel;
        Bitmap _capturedSignature;
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.activity_notificationsignature);
            _signaturePad = FindViewById<SignaturePadView>(Resource.Id.signaturePad);
            _btnConfirm = FindViewById<MaterialButton>(Resource.Id.BtnConfirm);
            _btnCancel = FindViewById<MaterialButton>(Resource.Id.BtnCancel);
            SetupUi();
        }
        private void SetupUi()
        {
            _btnConfirm.Click += btnConfirm_Click;
            _btnCancel.Click += BtnCancel_Click;
        }

        private void btnConfirm_Click(object sender, EventArgs e)
        {
            // If no image comes back, nothing happens and the screen stays open.
            _capturedSignature = _signaturePad.GetImage(Color.Black, Color.White, 1.0f, true, true);
            if (_capturedSignature != null)
            {
                var byteArrayOut = new MemoryStream();
                // JPEG has no transparency, so the white fill passed above gives the background.
                _capturedSignature.Compress(Bitmap.CompressFormat.Jpeg, 70, byteArrayOut);
                byte[] _byteArray = byteArrayOut.ToArray();
                // The intent only carries the result data. Its target class does not affect where
                // the result is delivered.
                Intent intent = new Intent(this, typeof(CaptureSignatureActivity));
                intent.PutExtra("SignatureImageByte", _byteArray);
                SetResult(Result.Ok, intent);
                Finish();

            }
        }


        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // No result is set on this path, so the caller receives Android's default cancelled
            // result.
            OnBackPressed();
            Finish();
        }
    }
}
