/*
 * Drives an Android fragment that captures, edits and deletes expenses recorded against one asset.
 * The constructor fetches the target asset and starts loading the current organisation.
 * OnCreateView binds the views and SetupUi fills the type, department, project and driver
 * spinners, wires the handlers and loads recent expenses so their comments can be offered as
 * suggestions. The Capture, Update and Delete buttons validate the form, build an AssetExpense
 * from the fields and pass it to the shared UI layer, whose callbacks report the result; failures
 * are logged and the user is signed out. PopulateForm and ToggleEditMode switch the same form into
 * edit mode, and the date field holds "date - time" text that is split apart again when saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// The fragment acts as its own listener for both pickers: a chosen date in OnDateSet opens a
    /// time picker, and OnTimeSet writes the combined text into the date field. That text is the
    /// only place the chosen moment is kept.
    /// </summary>
    public class AssetExpenseCaptureFragment : AndroidX.Fragment.App.Fragment, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:DrataNix.Mobile.Droid.Ui.Fragments.AssetExpenseCaptureFragment"/> class.
        /// </summary>
        /// <param name="parentContext">Current context of parent activity</param>
        /// <param name="user">Current logged in user</param>
        public AssetExpenseCaptureFragment(BaseActivity parentContext, User user) : this()
        {
            // The activity passed in here can be replaced later by SetupUi once the fragment is
            // attached, so ParentContext does not always refer to this argument.
            ParentContext = parentContext;
            _user = user;
            // Read once at construction and kept readonly, so the form stays tied to that asset
            // for its whole life. IsFormValid rejects any save when it is null.
            _targetAsset = AssetExpenseProvider.GetAssetExpenseAsset();

            // Amounts are displayed with two decimals and thousands grouping, so 1234.5 appears as
            // "1,234.50". The odometer format below drops the decimals and shows 1234 as "1,234".
            _decimalValueSpecifier = "{0:#,##0.00}";
            _integerValueSpecifier = "{0:#,##0}";

            // The organisation arrives through a callback that stores it in _organisation.
            // btnCapture_Click reads its Id, so a capture made before this load succeeds would
            // fail inside that method's try block.
            SharedUi.LoadCurrentOrganisation(ParentContext, LoadCurrentOrganisation_onError,
                LoadCurrentOrganisation_onSuccess);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:DrataNix.Mobile.Droid.Ui.Fragments.AssetExpenseCaptureFragment"/> class.
        /// </summary>
        public AssetExpenseCaptureFragment()
        {
            // A retained instance survives configuration changes, so the fields, loaded lists and
            // pending state are not rebuilt. Android can still create the fragment through this
            // parameterless constructor, and then _user and _targetAsset, which only the other
            // constructor sets, stay null.
            RetainInstance = true;
        }

        /// <summary>
        /// Gets or sets the parent context.
        /// </summary>
        /// <value>The parent context.</value>
        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Gets the shared UI.
        /// </summary>
        /// <value>The shared UI.</value>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());

        /// <summary>
        /// Gets the platform UI.
        /// </summary>
        /// <value>The platform UI.</value>
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        /// <summary>
        /// Gets the user provider.
        /// </summary>
        /// <value>The user provider.</value>
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        /// <summary>
        /// Gets the organisation provider.
        /// </summary>
        /// <value>The organisation provider.</value>
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        /// <summary>
        /// Gets the asset expense provider.
        /// </summary>
        /// <value>The asset expense provider.</value>
        public IAssetExpenseProvider AssetExpenseProvider => _assetExpenseProvider ?? (_assetExpenseProvider = Infrastructure.Unity.Container.Resolve<Mobile.Core.Providers.Interface.IAssetExpenseProvider>());

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>The logger.</value>
        public ILogger Logger => _logger ?? (_logger = Infrastructure.Unity.Container.Resolve<ILogger>());

        /// <summary>
        /// Called when [create view].
        /// </summary>
        /// <param name="inflater">The inflater.</param>
        /// <param name="container">The container.</param>
        /// <param name="savedInstanceState">State of the saved instance.</param>
        /// <returns></returns>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Every view is looked up before SetupUi runs, because SetupUi and every handler use
            // these fields directly.
            var view = inflater.Inflate(Resource.Layout.asset_expense_capture_fragment, container, false);

            _edtDate = view.FindViewById<EditText>(Resource.Id.edtExpenseCaptureDate);

            _lytAmount = view.FindViewById<TextInputLayout>(Resource.Id.lytAssetExpenseCaptureAmount);
            // The amount layout's margin params are kept so their bottom margin can be changed
            // later. Validation sets it to 0 while an error shows, and it is set back to -45 when
            // the error clears.
            _lytAmountLayoutParams = (ViewGroup.MarginLayoutParams)_lytAmount.LayoutParameters;

            _lytDepartment = view.FindViewById<LinearLayout>(Resource.Id.lytExpenseCaptureDepartment);
            _lytProject = view.FindViewById<LinearLayout>(Resource.Id.lytExpenseCaptureProject);
            _lytDriver = view.FindViewById<LinearLayout>(Resource.Id.lytExpenseCaptureDriver);

            _edtAmount = view.FindViewById<EditText>(Resource.Id.edtExpenseCaptureAmount);
            _edtComment = view.FindViewById<AutoCompleteTextView>(Resource.Id.edtExpenseCaptureComment);
            _edtOdometer = view.FindViewById<EditText>(Resource.Id.edtExpenseCaptureOdo);

            _spnType = view.FindViewById<Spinner>(Resource.Id.spnExpenseCaptureType);
            _spnDepartment = view.FindViewById<Spinner>(Resource.Id.spnExpenseCaptureDepartment);
            _spnProject = view.FindViewById<Spinner>(Resource.Id.spnExpenseCaptureProject);
            _spnDriver = view.FindViewById<Spinner>(Resource.Id.spnExpenseCaptureDriver);

            _btnCapture = view.FindViewById<MaterialButton>(Resource.Id.btnExpenseCaptureCapture);
            _btnDelete = view.FindViewById<MaterialButton>(Resource.Id.btnExpenseCaptureDelete);
            _btnUpdate = view.FindViewById<MaterialButton>(Resource.Id.btnExpenseCaptureUpdate);

            SetupUi();
            return view;
        }

        /// <summary>
        /// Called when the date was chosen.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="year">The year.</param>
        /// <param name="month">The month.</param>
        /// <param name="dayOfMonth">The day of month.</param>
        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            // Clearing the flag here lets a later touch on the date field open a new picker.
            _isDatePickerVisible = false;
            // The picker's month is zero-based, so a picked month of 0 is stored as 1, January.
            _datePicked = new DateTime(year, month + 1, dayOfMonth);

            var dateNow = DateTime.Now;
            // The time picker starts at the current time in 24-hour mode, and its result is
            // handled by OnTimeSet.
            new TimePickerDialog(ParentContext, this, dateNow.Hour, dateNow.Minute, true).Show();
        }

        /// <summary>
        /// Called when the time was chosen.
        /// </summary>
        /// <param name="hourOfDay">The hour of the day.</param>
        /// <param name="minute">The minute.</param>
        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            var dateNow = DateTime.Now;
            // Only the time of day of this value is shown. The date part comes from _datePicked.
            var timePicked = new DateTime(dateNow.Year, dateNow.Month, dateNow.Day, hourOfDay, minute, 0);

            // en-GB formats give "dd/MM/yyyy - HH:mm". The " - " between them is the separator
            // that IsFormValid and the save handlers split on.
            _edtDate.Text = $"{_datePicked.ToString("d", new CultureInfo("en-GB"))} - {timePicked.ToString("t", new CultureInfo("en-GB"))}";
        }

        /// <summary>
        /// Populates the form.
        /// </summary>
        /// <param name="assetExpense">The asset expense to show.</param>
        public void PopulateForm(AssetExpense assetExpense)
        {
            // A null argument is stored too, and the early return then leaves the fields showing
            // whatever they held before.
            _editableAssetExpense = assetExpense;

            if (_editableAssetExpense == null)
                return;

            // The stored UTC time is converted to local time so the text matches the local-time
            // parsing used when the form is saved.
            _edtDate.Text = $"{_editableAssetExpense.DateUtc.ToLocalTime().ToString("d", new CultureInfo("en-GB"))} - {_editableAssetExpense.DateUtc.ToLocalTime().ToString("t", new CultureInfo("en-GB"))}";
            _edtAmount.Text = string.Format(CultureInfo.InvariantCulture, _decimalValueSpecifier, _editableAssetExpense.Amount);
            _edtComment.Text = _editableAssetExpense.Comment ?? string.Empty;

            // Stored metres are divided by 1000 to get kilometres and converted to miles for
            // imperial users. A missing reading is treated as 0 here, but the next line shows an
            // empty field in that case.
            var odometer = _user.UseImperialDistance ? UnitConverters.KilometersToMiles((assetExpense.OdometerMeters ?? 0) / 1000) : (assetExpense.OdometerMeters ?? 0) / 1000;
            _edtOdometer.Text = assetExpense.OdometerMeters != null ? string.Format(CultureInfo.InvariantCulture, _integerValueSpecifier, odometer) : string.Empty;

            // Each spinner is matched by id against the list that backs it, so SetupUi must have
            // filled these lists first. When no match is found, position 0 is chosen: the first
            // expense type, or the inserted "None" entry for department, project and driver.
            var selectedType = _types.FirstOrDefault(t => t.ExpenseTypeId == _editableAssetExpense.ExpenseTypeId);

            _spnType.SetSelection(selectedType == null ? 0 : _types.IndexOf(selectedType));

            var selectedDepartment = _departments.FirstOrDefault(d => d.DepartmentId == _editableAssetExpense.DepartmentId);

            _spnDepartment.SetSelection(selectedDepartment == null ? 0 : _departments.IndexOf(selectedDepartment));

            var selectedProject = _projects.FirstOrDefault(p => p.ProjectId == _editableAssetExpense.ProjectId);

            _spnProject.SetSelection(selectedProject == null ? 0 : _projects.IndexOf(selectedProject));

            var selectedDriver = _drivers.FirstOrDefault(d => d.DriverId == _editableAssetExpense.DriverId);

            _spnDriver.SetSelection(selectedDriver == null ? 0 : _drivers.IndexOf(selectedDriver));
        }

        /// <summary>
        /// Clears the form for recapture.
        /// </summary>
        public void CleanForm()
        {
            // The date resets to the current local time in the same "date - time" layout, and
            // every spinner goes back to position 0.
            _edtDate.Text = $"{DateTime.Now.ToString("d", new CultureInfo("en-GB"))} - {DateTime.Now.ToString("t", new CultureInfo("en-GB"))}";
            _edtAmount.Text = string.Empty;
            _edtComment.Text = string.Empty;
            _edtOdometer.Text = string.Empty;

            _spnType.SetSelection(0);
            _spnDepartment.SetSelection(0);
            _spnProject.SetSelection(0);
            _spnDriver.SetSelection(0);
        }

        /// <summary>
        /// Toggles the UI appearance between capture and edit modes.
        /// </summary>
        /// <param name="editMode">If set to <c>true</c> edit mode.</param>
        public void ToggleEditMode(bool editMode)
        {
            // Edit mode swaps the single Capture button for Delete and Update. SetupUi starts the
            // form in capture mode by hiding the latter two.
            if (editMode)
            {
                _btnCapture.Visibility = ViewStates.Gone;
                _btnDelete.Visibility = ViewStates.Visible;
                _btnUpdate.Visibility = ViewStates.Visible;
            }
            else
            {
                _btnCapture.Visibility = ViewStates.Visible;
                _btnDelete.Visibility = ViewStates.Gone;
                _btnUpdate.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Navigates to with result.
        /// </summary>
        /// <param name="activity">The activity to navigate to.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="enterAnimation">The enter animation.</param>
        /// <param name="exitAnimation">The exit animation.</param>
        protected void NavigateToWithResult(Type activity, string parameter = null,
            int enterAnimation = Resource.Animation.activityFadeIn, int exitAnimation = Resource.Animation.activityFadeOut)
        {
            // The parameter, if given, travels as the "SerializedParameter" string extra. The
            // activity is started with plain StartActivity, and then the given transition
            // animations are applied.
            var intent = new Intent(ParentContext, activity);
            if (parameter != null)
                intent.PutExtra("SerializedParameter", parameter);
            StartActivity(intent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// Logs the exception and sign out.
        /// </summary>
        /// <param name="ex">The ex.</param>
        protected void LogExceptionAndSignOut(Exception ex)
        {
            // Every error path in this fragment ends here, passing the exception to the activity,
            // which logs it and signs the user out.
            ParentContext.LogExceptionAndSignOut(ex);
        }

        private void SetupUi()
        {
            // When the fragment is attached, its own Activity replaces the constructor's context.
            // When neither exists, the current activity from CrossCurrentActivity is used. Either
            // way the result is cast to BaseActivity.
            if (Activity != null || ParentContext == null)
                ParentContext = (BaseActivity)(Activity ?? Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);

            _organisationInfo = OrganisationProvider.GetCurrentOrganisationInfo();

            // Each organisation feature flag hides its whole row rather than just the spinner, so
            // a hidden row's spinner stays at position 0 and saves with a null id.
            if (!OrganisationProvider.HasDepartmentFunctionality())
                _lytDepartment.Visibility = ViewStates.Gone;

            if (!OrganisationProvider.HasProjectFunctionality())
                _lytProject.Visibility = ViewStates.Gone;

            if (!OrganisationProvider.HasDriverIdFunctionality())
                _lytDriver.Visibility = ViewStates.Gone;

            // Drivers stay visible but cannot be changed by users without driver access.
            if (!UserProvider.CanAccessDrivers())
                _spnDriver.Enabled = false;

            _edtDate.Text = $"{DateTime.Now.ToString("d", new CultureInfo("en-GB"))} - {DateTime.Now.ToString("t", new CultureInfo("en-GB"))}";
            // The date field opens the pickers on touch instead of taking typed input.
            _edtDate.Touch += edtDate_Touch;

            _lytAmountLayoutParams.BottomMargin = -45;

            _edtAmount.FocusChange += edtAmount_FocusChange;
            _edtAmount.TextChanged += edtAmount_TextChanged;

            _edtComment.FocusChange += edtComment_FocusChange;

            // Recent expenses for this asset from the last Time.HoursInMonth hours are fetched
            // only to build comment suggestions. The flag tells the shared layer whether internet
            // access is currently available.
            SharedUi.LoadAssetExpenses(this,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                _targetAsset.Id,
                DateTime.UtcNow.AddHours(-Time.HoursInMonth),
                DateTime.UtcNow,
                LoadAssetExpenses_onError,
                LoadAssetExpenses_onLoaded);

            _edtOdometer.FocusChange += edtOdometer_FocusChange;

            // Each handler rewrites the selected item's view to carry a label prefix, so choosing
            // "Fuel" shows "Type: Fuel". The position indexes the same list that filled the
            // adapter.
            _spnType.ItemSelected += delegate (object sender, AdapterView.ItemSelectedEventArgs args) { ((TextView)args.View).Text = $"Type: {_types[args.Position].Name}"; };
            _spnDepartment.ItemSelected += delegate (object sender, AdapterView.ItemSelectedEventArgs args) { ((TextView)args.View).Text = $"Department: {_departments[args.Position].Name}"; };
            _spnProject.ItemSelected += delegate (object sender, AdapterView.ItemSelectedEventArgs args) { ((TextView)args.View).Text = $"Project: {_projects[args.Position].Name}"; };
            _spnDriver.ItemSelected += delegate (object sender, AdapterView.ItemSelectedEventArgs args) { ((TextView)args.View).Text = $"Driver: {_drivers[args.Position].Name}"; };

            // When there are no expense types, an error is shown and acknowledging it navigates
            // back to the landing page. The type spinner is then left without an adapter.
            _types = SharedUi.GetAssetExpenseTypes();
            if (_types == null)
                PlatformUi.ShowInformation(ParentContext, "Ensure the organisation has expense types", "Error", () => NavigateToWithResult(typeof(LandingPageActivity), null, Resource.Animation.leftToRightEnter, Resource.Animation.leftToRightExit));
            else
                PopulateSpinner(_spnType, _types.Select(x => x.Name).ToList());

            _departments = _organisationInfo.Departments;
            var noneDepartment = new Department
            {
                Name = "None"
            };
            // A "None" entry is inserted at index 0 of each list, so spinner position 0 means no
            // selection. The save handlers store a null id and name only when the position is 0.
            // These lists are the organisation info's own lists, so the insert changes that list.
            _departments.Insert(0, noneDepartment);

            PopulateSpinner(_spnDepartment, _departments.Select(x => x.Name).ToList());

            _projects = _organisationInfo.Projects;
            var noneProject = new Project
            {
                Name = "None"
            };
            _projects.Insert(0, noneProject);

            PopulateSpinner(_spnProject, _projects.Select(x => x.Name).ToList());

            _drivers = _organisationInfo.Drivers;
            var noneDriver = new Driver
            {
                Name = "None"
            };
            _drivers.Insert(0, noneDriver);

            PopulateSpinner(_spnDriver, _drivers.Select(x => x.Name).ToList());

            _btnCapture.Click += btnCapture_Click;

            _btnDelete.Visibility = ViewStates.Gone;
            _btnDelete.Click += btnDelete_Click;

            _btnUpdate.Visibility = ViewStates.Gone;
            _btnUpdate.Click += btnUpdate_Click;
        }

        /// <summary>
        /// A touch raises an event for each motion step, such as down and up. The flag stops a
        /// second picker from opening while one is already showing.
        /// </summary>
        private void edtDate_Touch(object sender, View.TouchEventArgs e)
        {
            if (_isDatePickerVisible)
                return;

            var dateNow = DateTime.Now;
            // The picker opens on today's date, and the month is passed zero-based.
            var dpDialog = new DatePickerDialog(ParentContext, this, dateNow.Year, dateNow.Month - 1, dateNow.Day);

            // Both cancel and dismiss clear the flag, so closing the picker without choosing a
            // date still lets it reopen.
            dpDialog.CancelEvent += delegate { _isDatePickerVisible = false; };
            dpDialog.DismissEvent += delegate { _isDatePickerVisible = false; };

            _isDatePickerVisible = true;

            dpDialog.Show();
        }

        private void edtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The error is cleared only once the text parses as a number under en-GB rules. Empty
            // or unparsable text leaves any existing error in place.
            if (_edtAmount.Text.Length <= 0 || !decimal.TryParse(_edtAmount.Text, NumberStyles.Number, new CultureInfo("en-GB"), out decimal _))
                return;

            _lytAmount.Error = null;
            _lytAmountLayoutParams.BottomMargin = -45;
        }

        private void edtAmount_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                // The hint appears only while the field has focus, and the soft keyboard is
                // requested explicitly with the forced flag.
                _edtAmount.Hint = "0.00";
                (ParentContext.GetSystemService(Context.InputMethodService) as InputMethodManager)
                    ?.ShowSoftInput(_edtAmount, ShowFlags.Forced);
            }
            else
            {
                _edtAmount.Hint = string.Empty;
            }
        }

        private void edtComment_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                _edtComment.Hint = "E.g. Oil change";
                (ParentContext.GetSystemService(Context.InputMethodService) as InputMethodManager)
                    ?.ShowSoftInput(_edtComment, ShowFlags.Forced);
            }
            else
            {
                _edtComment.Hint = string.Empty;
            }
        }

        private void edtOdometer_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                // The odometer hint shows the unit the user enters values in, "mi" for imperial
                // users and "km" otherwise.
                _edtOdometer.Hint = $"0 {(_user.UseImperialDistance ? "mi" : "km")}";

                (ParentContext.GetSystemService(Context.InputMethodService) as InputMethodManager)
                    ?.ShowSoftInput(_edtOdometer, ShowFlags.Forced);
            }
            else
            {
                _edtOdometer.Hint = string.Empty;
            }
        }

        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            // This value is read by btnCapture_Click for the new expense's OrganisationId.
            _organisation = organisation;
        }

        private void PopulateSpinner(Spinner targetSpinner, IList<string> spinnerItems)
        {
            // Every spinner uses the vehicle_spinner layout for its closed view and a checked list
            // item for the dropdown. The ItemSelected handlers in SetupUi cast that closed view to
            // TextView.
            targetSpinner.SetPadding(30, 30, 30, 30);
            var adapter = new ArrayAdapter<string>(ParentContext, Resource.Layout.vehicle_spinner, spinnerItems);
            adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleListItemChecked);
            targetSpinner.Adapter = adapter;
        }

        private bool IsFormValid()
        {
            // Every check runs and shows its own message instead of returning at the first
            // failure, so several problems can be reported together.
            var isValid = true;

            if (_targetAsset == null)
            {
                isValid = false;
                PlatformUi.ShowInformation(ParentContext, null, "Invalid Asset");
            }

            // Spaces are removed before parsing, and en-GB number rules accept grouping commas, so
            // "1,234.50" passes.
            if (!decimal.TryParse(_edtAmount.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB"), out decimal _))
            {
                isValid = false;
                _lytAmountLayoutParams.BottomMargin = 0;
                _lytAmount.Error = "Amount is required";
            }

            // The date text is split on '-' into "dd/MM/yyyy " and " HH:mm", and AllowWhiteSpaces
            // absorbs the padding. Both halves must parse, and the same split is repeated when the
            // expense is built.
            if (!DateTime.TryParse(_edtDate.Text.Split('-')[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out DateTime _) ||
                !DateTime.TryParse(_edtDate.Text.Split('-')[1], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out DateTime _))
            {
                isValid = false;
                PlatformUi.ShowInformation(ParentContext, null, "Invalid Date");
            }

            // An empty odometer is allowed and later saved as null. Text that is present must
            // parse as a whole number.
            if (!string.IsNullOrWhiteSpace(_edtOdometer.Text) && !long.TryParse(_edtOdometer.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB"), out long _))
            {
                isValid = false;
                PlatformUi.ShowInformation(ParentContext, null, "Invalid Odometer");
            }

            return isValid;
        }

        private void btnCapture_Click(object sender, EventArgs e)
        {
            if (!IsFormValid())
                return;

            // Everything from parsing to the shared-layer call is inside the try, so any exception
            // here, including a missing organisation, is logged and ends the session.
            try
            {
                long? assetExpenseOdometerMeters = null;

                if (!string.IsNullOrWhiteSpace(_edtOdometer.Text))
                {
                    var assetExpenseOdo = long.Parse(_edtOdometer.Text.Replace(" ", string.Empty), NumberStyles.Number,
                        new CultureInfo("en-GB"));

                    // Entered values become metres, so 150 km becomes 150000. For imperial input,
                    // the converter's kilometre result is truncated to a whole number before the
                    // multiply, so a result of 160.9 is stored as 160000.
                    assetExpenseOdometerMeters = _user.UseImperialDistance
                        ? (long?)((long)UnitConverters.MilesToKilometers(assetExpenseOdo) * 1000)
                        : assetExpenseOdo * 1000;
                }

                // A new expense uses ExpenseId 0 and the current UTC time as its capture time. The
                // date is built from the parsed date half plus the time of day of the parsed time
                // half, read as local time and then converted to UTC.
                var assetExpense = new AssetExpense
                {
                    Amount = decimal.Parse(_edtAmount.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB")),
                    AssetId = _targetAsset.Id,
                    AssetName = _targetAsset.Name,
                    Comment = _edtComment.Text,
                    DateCapturedUtc = DateTime.UtcNow,
                    DateUtc = DateTime.Parse(_edtDate.Text.Split('-')[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal)
                        .Add(DateTime.Parse(_edtDate.Text.Split('-')[1], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).TimeOfDay).ToUniversalTime(),
                    DepartmentId = _spnDepartment.SelectedItemPosition > 0 ? _departments[_spnDepartment.SelectedItemPosition].DepartmentId : (int?)null,
                    DepartmentName = _spnDepartment.SelectedItemPosition > 0 ? _departments[_spnDepartment.SelectedItemPosition].Name : null,
                    DriverId = _spnDriver.SelectedItemPosition > 0 ? _drivers[_spnDriver.SelectedItemPosition].DriverId : (int?)null,
                    DriverName = _spnDriver.SelectedItemPosition > 0 ? _drivers[_spnDriver.SelectedItemPosition].Name : null,
                    ExpenseId = 0,
                    ExpenseTypeId = _types[_spnType.SelectedItemPosition].ExpenseTypeId,
                    ExpenseTypeName = _types[_spnType.SelectedItemPosition].Name,
                    OdometerMeters = assetExpenseOdometerMeters,
                    OrganisationId = _organisation.Id,
                    ProjectId = _spnProject.SelectedItemPosition > 0 ? _projects[_spnProject.SelectedItemPosition].ProjectId : (int?)null,
                    ProjectName = _spnProject.SelectedItemPosition > 0 ? _projects[_spnProject.SelectedItemPosition].Name : null,
                    UserCaptured = _user.Id
                };

                SharedUi.CaptureAssetExpense(ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    assetExpense,
                    CaptureAssetExpense_onError,
                    CaptureAssetExpense_onCaptured);
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }
        }

        private void CaptureAssetExpense_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        private void CaptureAssetExpense_onCaptured(bool success)
        {
            // The loader is hidden and the outcome shown even when success is false, which is
            // reported as a permissions problem. The form is cleared in both cases.
            Logger.LogEvent("ExpCapFrag: Expense Captured");

            PlatformUi.HideLoader();
            var result = success ? "Expense Captured" : "Insufficient Permissions";
            PlatformUi.ShowInformation(ParentContext, null, result);

            CleanForm();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            // Deleting happens only after confirmation. Cancel does nothing and leaves the form
            // untouched.
            var builder = new AlertDialog.Builder(ParentContext);
            builder.SetTitle("Delete Asset Expense");
            builder.SetMessage("Are You Sure?");
            builder.SetPositiveButton("Delete", delegate (object senderAlert, DialogClickEventArgs args)
            {
                // This sends the expense last passed to PopulateForm, so edit mode must have been
                // entered with a non-null expense.
                SharedUi.DeleteAssetExpense(ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    _editableAssetExpense,
                    DeleteAssetExpense_onError,
                    DeleteAssetExpense_onDeleted);
            });
            builder.SetNegativeButton("Cancel", delegate { });
            builder.Create().Show();
        }

        private void DeleteAssetExpense_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        private void DeleteAssetExpense_onDeleted(bool success)
        {
            Logger.LogEvent("ExpCapFrag: Expense Deleted");

            PlatformUi.HideLoader();
            var result = success ? "Expense Deleted" : "Insufficient Permissions";
            PlatformUi.ShowInformation(ParentContext, null, result);

            // The activity layout must contain the assetExpenseTabs tab layout. Its second tab is
            // renamed back to "Add Expense", and then the form is cleared and returned to capture
            // mode.
            ParentContext.FindViewById<Google.Android.Material.Tabs.TabLayout>(Resource.Id.assetExpenseTabs).GetTabAt(1).SetText("Add Expense");
            CleanForm();
            ToggleEditMode(false);
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (!IsFormValid())
                return;

            try
            {
                long? assetExpenseOdometerMeters = null;

                if (!string.IsNullOrWhiteSpace(_edtOdometer.Text))
                {
                    var assetExpenseOdo = long.Parse(_edtOdometer.Text.Replace(" ", string.Empty), NumberStyles.Number,
                        new CultureInfo("en-GB"));

                    assetExpenseOdometerMeters = _user.UseImperialDistance
                        ? (long?)((long)UnitConverters.MilesToKilometers(assetExpenseOdo) * 1000)
                        : assetExpenseOdo * 1000;
                }

                // Identity and origin fields (ExpenseId, asset, organisation, capturing user and
                // capture time) are copied from the expense being edited. Everything else is read
                // again from the form, using the same parsing and "None"-at-zero rules as capture.
                var assetExpense = new AssetExpense()
                {
                    Amount = decimal.Parse(_edtAmount.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB")),
                    AssetId = _editableAssetExpense.AssetId,
                    AssetName = _editableAssetExpense.AssetName,
                    Comment = _edtComment.Text,
                    DateCapturedUtc = _editableAssetExpense.DateCapturedUtc,
                    DateUtc = DateTime.Parse(_edtDate.Text.Split('-')[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).Add(DateTime.Parse(_edtDate.Text.Split('-')[1], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).TimeOfDay).ToUniversalTime(),
                    DepartmentId = _spnDepartment.SelectedItemPosition > 0 ? _departments[_spnDepartment.SelectedItemPosition].DepartmentId : (int?)null,
                    DepartmentName = _spnDepartment.SelectedItemPosition > 0 ? _departments[_spnDepartment.SelectedItemPosition].Name : null,
                    DriverId = _spnDriver.SelectedItemPosition > 0 ? _drivers[_spnDriver.SelectedItemPosition].DriverId : (int?)null,
                    DriverName = _spnDriver.SelectedItemPosition > 0 ? _drivers[_spnDriver.SelectedItemPosition].Name : null,
                    ExpenseId = _editableAssetExpense.ExpenseId,
                    ExpenseTypeId = _types[_spnType.SelectedItemPosition].ExpenseTypeId,
                    ExpenseTypeName = _types[_spnType.SelectedItemPosition].Name,
                    OdometerMeters = assetExpenseOdometerMeters,
                    OrganisationId = _editableAssetExpense.OrganisationId,
                    ProjectId = _spnProject.SelectedItemPosition > 0 ? _projects[_spnProject.SelectedItemPosition].ProjectId : (int?)null,
                    ProjectName = _spnProject.SelectedItemPosition > 0 ? _projects[_spnProject.SelectedItemPosition].Name : null,
                    UserCaptured = _editableAssetExpense.UserCaptured
                };

                SharedUi.UpdateAssetExpense(ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    assetExpense,
                    UpdateAssetExpense_onError,
                    UpdateAssetExpense_onUpdated);
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }
        }

        private void UpdateAssetExpense_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Unlike capture and delete, a finished update leaves the form filled and stays in edit
        /// mode.
        /// </summary>
        private void UpdateAssetExpense_onUpdated(bool success)
        {
            Logger.LogEvent("ExpCapFrag: Expense Updated");

            PlatformUi.HideLoader();
            var result = success ? "Expense Updated" : "Insufficient Permissions";
            PlatformUi.ShowInformation(ParentContext, null, result);
        }

        private void LoadAssetExpenses_onLoaded(List<AssetExpense> assetExpenses)
        {
            PlatformUi.HideLoader();
            // Non-blank comments are grouped by exact text, ordered by how often they occur and
            // then by text, and each one appears once. For example, "Fuel" three times, "Wash"
            // once and "Oil" once give Fuel, Oil, Wash.
            var lastComments = assetExpenses.Select(a => a.Comment).Where(c => !string.IsNullOrWhiteSpace(c))
                    .GroupBy(c => c)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.First())
                    .SelectMany(g => g.Distinct()).ToList();

            // With no comments, the comment box keeps whatever adapter it had, or none.
            if (lastComments.Count == 0)
                return;

            var adapter = new ArrayAdapter<string>(ParentContext, Resource.Layout.dropdown_item, lastComments);
            _edtComment.Adapter = adapter;
        }

        private void LoadAssetExpenses_onError(Exception ex)
        {
            // The message is shown against the fragment rather than ParentContext. Acknowledging
            // it logs the exception and signs the user out.
            PlatformUi.ShowInformation(this, "Unable to load user trip comments", "Error", () => LogExceptionAndSignOut(ex));
        }

        #region Global Variables

        private readonly Core.Model.User _user;
        /// <summary>
        /// This field and the five below it back the lazily resolved service properties. Each is
        /// filled from the Unity container on first access and then reused.
        /// </summary>
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IAssetExpenseProvider _assetExpenseProvider;
        private ILogger _logger;

        private EditText _edtDate;

        private Spinner _spnType;

        private TextInputLayout _lytAmount;
        private ViewGroup.MarginLayoutParams _lytAmountLayoutParams;
        private EditText _edtAmount;

        private AutoCompleteTextView _edtComment;

        private Spinner _spnDepartment;

        private Spinner _spnProject;

        private Spinner _spnDriver;

        private EditText _edtOdometer;

        private MaterialButton _btnCapture;
        private MaterialButton _btnDelete;
        private MaterialButton _btnUpdate;

        private LinearLayout _lytDepartment;
        private LinearLayout _lytProject;
        private LinearLayout _lytDriver;

        private Organisation _organisation;
        private OrganisationInfo _organisationInfo;

        private readonly Core.Model.Asset _targetAsset;
        private readonly string _integerValueSpecifier;
        private readonly string _decimalValueSpecifier;

        /// <summary>
        /// This field holds the date chosen in OnDateSet until OnTimeSet combines it with the
        /// chosen time into the date field's text.
        /// </summary>
        private DateTime _datePicked;
        private bool _isDatePickerVisible;

        /// <summary>
        /// These lists back the spinners position for position. The department, project and driver
        /// lists carry the "None" entry at index 0, so spinner positions index them directly.
        /// </summary>
        private List<AssetExpenseType> _types;
        private List<Department> _departments;
        private List<Driver> _drivers;
        private List<Project> _projects;

        /// <summary>
        /// This is set by PopulateForm and read by Update and Delete. It is never cleared after a
        /// delete.
        /// </summary>
        private AssetExpense _editableAssetExpense;

        #endregion
    }
}
