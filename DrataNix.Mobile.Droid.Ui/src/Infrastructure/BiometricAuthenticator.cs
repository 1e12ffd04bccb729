/*
 * Wraps the AndroidX biometric prompt for login. It checks whether the device can authenticate and
 * whether a password for biometric login is stored, shows the prompt, and maps the prompt's final
 * results onto four caller callbacks. The user provider holding that password is resolved from the
 * Unity container on first use, not at construction. The Context given must be a FragmentActivity
 * for the prompt to be created.
 */
using System;
using Android.Content;
using AndroidX.Biometric;
using AndroidX.Fragment.App;
using Java.Lang;
using DrataNix.Mobile.Core.Providers.Interface;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class BiometricAuthenticator
    {
        /// <summary>
        /// Ordered by readiness: biometrics unusable on the device, usable but no stored password,
        /// usable with a stored password.
        /// </summary>
        public enum BiometricType
        {
            NotSupported,
            Available,
            Enabled
        }

        private readonly Context _context;
        private IUserProvider _userProvider;

        /// <summary>
        /// Resolved lazily, so constructing the authenticator needs no container lookup; the first
        /// call that needs the provider performs it once.
        /// </summary>
        private IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        public BiometricAuthenticator(Context context)
        {
            _context = context;
        }

        public BiometricType EvaluateBiometricAvailability()
        {
            // Any result other than BiometricSuccess, such as no enrolled biometrics or no
            // hardware, counts as NotSupported and skips the password lookup.
            if (BiometricManager.From(_context).CanAuthenticate() != BiometricManager.BiometricSuccess)
            {
                return BiometricType.NotSupported;
            }

            return string.IsNullOrEmpty(UserProvider.GetPasswordForBiometrics()) ? BiometricType.Available : BiometricType.Enabled;
        }

        // Prompts for the user's biometrics; the prompt's outcome goes to the callback of its kind.
        public void AuthenticateWithBiometry(Action onSuccess, Action onUnavailable, Action onFailed, Action onCancelled, string cancelText = "Cancel")
        {
            var promptInfo = new BiometricPrompt.PromptInfo.Builder()
                .SetTitle("Biometric login")
                .SetNegativeButtonText(cancelText)
                .Build();

            // The cast throws InvalidCastException when the context is not a FragmentActivity. The
            // outcome is not returned here; it arrives later through the callback.
            new BiometricPrompt((FragmentActivity)_context, new AuthenticationCallback(onSuccess, onUnavailable, onFailed, onCancelled)).Authenticate(promptInfo);
        }

        // Keeps the password of biometric login current after a login with credentials, then carries on.
        public void SetupOrResetBiometrics(string password, Action onComplete)
        {
            // Only replaces a password that is already stored; when biometrics are merely
            // Available nothing is saved, so this call never turns biometric login on by itself.
            if (EvaluateBiometricAvailability() == BiometricType.Enabled)
            {
                UserProvider.SetPasswordForBiometrics(password);
            }

            onComplete?.Invoke();
        }

        // A single failed attempt leaves the prompt open; only its end reaches the caller.
        private class AuthenticationCallback : BiometricPrompt.AuthenticationCallback
        {
            private readonly Action _onSuccess;
            private readonly Action _onUnavailable;
            private readonly Action _onFailed;
            private readonly Action _onCancelled;

            public AuthenticationCallback(Action onSuccess, Action onUnavailable, Action onFailed, Action onCancelled)
            {
                _onSuccess = onSuccess;
                _onUnavailable = onUnavailable;
                _onFailed = onFailed;
                _onCancelled = onCancelled;
            }

            public override void OnAuthenticationSucceeded(BiometricPrompt.AuthenticationResult result)
            {
                _onSuccess?.Invoke();
            }

            public override void OnAuthenticationError(int errorCode, ICharSequence errString)
            {
                // ErrorNegativeButton is the cancel button built above from cancelText; it and a
                // user cancel both count as cancellation.
                switch (errorCode)
                {
                    case BiometricPrompt.ErrorNegativeButton:
                    case BiometricPrompt.ErrorUserCanceled:
                        _onCancelled?.Invoke();
                        break;
                    case BiometricPrompt.ErrorHwUnavailable:
                    case BiometricPrompt.ErrorHwNotPresent:
                    case BiometricPrompt.ErrorNoBiometrics:
                        _onUnavailable?.Invoke();
                        break;
                    default:
                        _onFailed?.Invoke();
                        break;
                }
            }
        }
    }
}
