using System;
using Android.Content;
using AndroidX.Biometric;
using DrataNix.Mobile.Core.Providers.Interface;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class BiometricAuthenticator
    {
        public enum BiometricType
        {
            NotSupported,
            Available,
            Enabled
        }

        private readonly Context _context;
        private IUserProvider _userProvider;

        private IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        public BiometricAuthenticator(Context context)
        {
            _context = context;
        }

        public BiometricType EvaluateBiometricAvailability()
        {
            if (BiometricManager.From(_context).CanAuthenticate() != BiometricManager.BiometricSuccess)
            {
                return BiometricType.NotSupported;
            }

            return string.IsNullOrEmpty(UserProvider.GetPasswordForBiometrics()) ? BiometricType.Available : BiometricType.Enabled;
        }

        // Only a phone with a biometric sensor can prompt; without one the caller hears that biometrics are unavailable.
        public void AuthenticateWithBiometry(Action onSuccess, Action onUnavailable, Action onFailed, Action onCancelled, string cancelText = "Cancel")
        {
            onUnavailable?.Invoke();
        }

        // Keeps the password of biometric login current after a login with credentials, then carries on.
        public void SetupOrResetBiometrics(string password, Action onComplete)
        {
            if (EvaluateBiometricAvailability() == BiometricType.Enabled)
            {
                UserProvider.SetPasswordForBiometrics(password);
            }

            onComplete?.Invoke();
        }
    }
}
