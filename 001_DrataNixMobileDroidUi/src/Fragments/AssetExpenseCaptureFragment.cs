/*
 * Records, edits and deletes an expense against one asset through a form, using shared UI, user,
 * organisation and expense services that are resolved lazily from the Unity container. The
 * constructor reads the target asset and starts loading the organisation. OnCreateView then binds
 * the widgets, and SetupUi fills the spinners, wires the handlers and loads recent expenses so
 * their comments can be offered as suggestions. The type, department, project and driver lists are
 * kept in the same order as their spinners, so a selected position indexes straight into the list.
 * Capture builds a new expense from the form, while Update and Delete act on the expense given to
 * PopulateForm. The service error callbacks log the exception and sign the user out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Unity;
using Android.Views;
using System.Diagnostics;
using Plugin.CurrentActivity;
using Android.App;
using Microsoft.AppCenter.Analytics;
using Google.Android.Material.Tabs;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Acts as its own listener for the date and time dialogs, so OnDateSet receives the picked
    /// date and then opens the time dialog whose result reaches OnTimeSet.
    /// </summary>
    public class AssetExpenseCaptureFragment : AndroidX.Fragment.App.Fragment, DatePickerDialog.IOnDateSetListener, TimePickerDialog.IOnTimeSetListener
    {
        /// <summary>
        /// Backing fields for the service properties below; each stays null until its property is
        /// first read.
        /// </summary>
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IAssetExpenseProvider _assetExpenseProvider;

        private EditText _edtDate;
        private Spinner _spnType;
        private TextInputLayout _lytAmount;
        /// <summary>
        /// Cached layout params of the amount field. Its bottom margin switches between -45, which
        /// hides the space for the validation error text, and 0, which makes room for it.
        /// </summary>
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

        /// <summary>
        /// Asset the expenses belong to, read once from the expense provider in the constructor;
        /// IsFormValid rejects the form when it is null.
        /// </summary>
        private readonly Asset _targetAsset;
        private readonly User _user;
        /// <summary>
        /// Set only by the organisation load callback. Capture reads its Id, so a capture needs
        /// that load to have succeeded first.
        /// </summary>
        private Organisation _organisation;
        private OrganisationInfo _organisationInfo;
        /// <summary>
        /// Date part chosen in the date dialog, held until the time dialog returns so both can be
        /// written to the date field together.
        /// </summary>
        private DateTime _datePicked;
        /// <summary>
        /// Each list holds its items in the same order as its spinner's adapter. The department,
        /// project and driver lists carry an added None entry at position 0, which the save code
        /// maps to null ids and names.
        /// </summary>
        private List<AssetExpenseType> _types;
        private List<Department> _departments;
        private List<Driver> _drivers;
        private List<Project> _projects;
        /// <summary>
        /// Expense currently shown for editing; Update and Delete work on it, and PopulateForm sets
        /// it, including to null.
        /// </summary>
        private AssetExpense _editableAssetExpense;

        /// <summary>
        /// Format strings for string.Format: whole numbers with thousands separators for the
        /// odometer, and two decimals for the amount.
        /// </summary>
        private readonly string _integerValueSpecifier;
        private readonly string _decimalValueSpecifier;
        /// <summary>
        /// Prevents a second date dialog from opening while one is showing, because a single tap
        /// raises several touch events.
        /// </summary>
        private bool _isDatePickerVisible;

        /// <summary>
        /// Activity used as the context for dialogs, adapters and system services; SetupUi fills it
        /// from the current activity when no activity was passed in.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Each service property resolves from the container on first read and reuses the cached
        /// instance afterwards.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        public IAssetExpenseProvider AssetExpenseProvider => _assetExpenseProvider ?? (_assetExpenseProvider = Infrastructure.Unity.Container.Resolve<IAssetExpenseProvider>());

        /// <summary>
        /// Chains to the parameterless constructor so the instance is retained, then reads the
        /// target asset and requests the current organisation; _organisation stays null until the
        /// success callback runs.
        /// </summary>
        public AssetExpenseCaptureFragment(BaseActivity parentContext, User user)
            : this()
        {
            ParentContext = parentContext;
            _user = user;
            _targetAsset = AssetExpenseProvider.GetAssetExpenseAsset();
            _decimalValueSpecifier = "{0:#,##0.00}";
            _integerValueSpecifier = "{0:#,##0}";

            SharedUi.LoadCurrentOrganisation(ParentContext,
                LoadCurrentOrganisation_onError,
                LoadCurrentOrganisation_onSuccess);
        }

        /// <summary>
        /// A retained instance keeps its fields, such as the loaded lists and the picked date,
        /// across configuration changes. This constructor leaves ParentContext, the user and the
        /// asset unset.
        /// </summary>
        public AssetExpenseCaptureFragment()
        {
            RetainInstance = true;
        }

        /// <summary>
        /// Binds every widget before SetupUi runs, because SetupUi reads all of them; the amount
        /// layout params are cast so that the bottom margin can be adjusted.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_asset_expense_capture, container, false);

            _edtDate = view.FindViewById<EditText>(Resource.Id.txt_asset_expense_capture_date);
            _lytAmount = view.FindViewById<TextInputLayout>(Resource.Id.lyt_asset_expense_capture_amount);
            _lytAmountLayoutParams = (ViewGroup.MarginLayoutParams)_lytAmount.LayoutParameters;
            _lytDepartment = view.FindViewById<LinearLayout>(Resource.Id.lyt_asset_expense_capture_department);
            _lytProject = view.FindViewById<LinearLayout>(Resource.Id.lyt_asset_expense_capture_project);
            _lytDriver = view.FindViewById<LinearLayout>(Resource.Id.lyt_asset_expense_capture_driver);
            _edtAmount = view.FindViewById<EditText>(Resource.Id.edt_asset_expense_capture_amount);
            _edtComment = view.FindViewById<AutoCompleteTextView>(Resource.Id.edt_asset_expense_capture_comment);
            _edtOdometer = view.FindViewById<EditText>(Resource.Id.edt_asset_expense_capture_odometer);
            _spnType = view.FindViewById<Spinner>(Resource.Id.spn_asset_expense_capture_type);
            _spnDepartment = view.FindViewById<Spinner>(Resource.Id.spn_asset_expense_capture_department);
            _spnProject = view.FindViewById<Spinner>(Resource.Id.spn_asset_expense_capture_project);
            _spnDriver = view.FindViewById<Spinner>(Resource.Id.spn_asset_expense_capture_driver);
            _btnCapture = view.FindViewById<MaterialButton>(Resource.Id.btn_asset_expense_capture);
            _btnDelete = view.FindViewById<MaterialButton>(Resource.Id.btn_asset_expense_delete);
            _btnUpdate = view.FindViewById<MaterialButton>(Resource.Id.btn_asset_expense_update);

            SetupUi();

            return view;
        }

        /// <summary>
        /// DatePicker months are zero-based, so month + 1 gives the calendar month. The date is
        /// stored, and a 24-hour time dialog opens at the current time; its result arrives in
        /// OnTimeSet.
        /// </summary>
        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            _isDatePickerVisible = false;
            _datePicked = new DateTime(year, month + 1, dayOfMonth);

            // Get current hour and minute for TimePicker initial time
            var now = DateTime.Now;
            int currentHour = now.Hour;
            int currentMinute = now.Minute;

            // Create and show new time picker set to current time
            var timePicker = new TimePickerDialog(ParentContext, this, currentHour, currentMinute, true);
            timePicker.Show();
        }

        /// <summary>
        /// Today's date only carries the chosen hour and minute so they can be formatted. The field
        /// text joins the stored date in en-GB short form (day/month/year) with the time as HH:mm,
        /// separated by " - ". IsFormValid and the save handlers split that text on '-' to read the
        /// two parts back.
        /// </summary>
        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            var now = DateTime.Now;

            DateTime selectedTime = new DateTime(
                now.Year,
                now.Month,
                now.Day,
                hourOfDay,
                minute,
                0);

            _edtDate.Text = _datePicked.ToString("d", new CultureInfo("en-GB")) + " - " +  selectedTime.ToString("t", new CultureInfo("en-GB"));
        }

        /// <summary>
        /// Loads an existing expense into the form. SetupUi must have filled the four lists first,
        /// because the spinner positions are looked up in them.
        /// </summary>
        public void PopulateForm(AssetExpense assetExpense)
        {
            _editableAssetExpense = assetExpense;

            if (_editableAssetExpense == null)
                return;

            // The stored UTC time is shown in local time, in the same date-and-time layout the
            // pickers produce, so it parses back on save.
            _edtDate.Text = _editableAssetExpense.DateUtc.ToLocalTime().ToString("d", new CultureInfo("en-GB")) + " - " + _editableAssetExpense.DateUtc.ToLocalTime().ToString("t", new CultureInfo("en-GB"));
            // Invariant formatting uses comma grouping and a dot decimal point, which matches the
            // en-GB parse on save; 1234.5 shows as 1,234.50 and parses back to 1234.50.
            _edtAmount.Text = string.Format(CultureInfo.InvariantCulture, _decimalValueSpecifier, _editableAssetExpense.Amount);
            _edtComment.Text = _editableAssetExpense.Comment ?? string.Empty;
            // Meters are shown as kilometers (times 0.001) or miles (times 0.00062137), rounded to
            // whole units. For example, 12,345,000 meters shows as 12,345 km or 7,671 mi, and
            // ConvertToMeters turns the entered figure back into meters on save.
            _edtOdometer.Text = _editableAssetExpense.OdometerMeters == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, _integerValueSpecifier, (_editableAssetExpense.OdometerMeters * (_user.UseImperialDistance ? 0.00062137 : 0.001)));
            // Each spinner is positioned by finding the list item whose id matches the expense and
            // taking that item's index in the same list.
            _spnType.SetSelection(_types.IndexOf(_types.FirstOrDefault(t => t.ExpenseTypeId == _editableAssetExpense.ExpenseTypeId)));
            _spnDepartment.SetSelection(_departments.IndexOf(_departments.FirstOrDefault(d => d.DepartmentId == _editableAssetExpense.DepartmentId)));
            _spnProject.SetSelection(_projects.IndexOf(_projects.FirstOrDefault(p => p.ProjectId == _editableAssetExpense.ProjectId)));
            _spnDriver.SetSelection(_drivers.IndexOf(_drivers.FirstOrDefault(d => d.DriverId == _editableAssetExpense.DriverId)));
        }

        /// <summary>
        /// Returns the form to capture defaults: the current local date and time, empty text
        /// fields, and the first entry of each spinner, which is None for every spinner except
        /// type.
        /// </summary>
        public void CleanForm()
        {
            _edtDate.Text = DateTime.Now.ToString("d", new CultureInfo("en-GB")) + " - " + DateTime.Now.ToString("t", new CultureInfo("en-GB"));
            _edtAmount.Text = string.Empty;
            _edtComment.Text = string.Empty;
            _edtOdometer.Text = string.Empty;
            _spnType.SetSelection(0);
            _spnDepartment.SetSelection(0);
            _spnProject.SetSelection(0);
            _spnDriver.SetSelection(0);
        }

        /// <summary>
        /// Edit mode swaps the capture button for the delete and update buttons; it changes only
        /// the buttons, not the field contents.
        /// </summary>
        public void ToggleEditMode(bool editMode)
        {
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
        /// Starts the given activity, passing an optional string under the SerializedParameter
        /// extra, and applies the enter and exit animations to the transition.
        /// </summary>
        protected void NavigateToWithResult(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_in_right, int exitAnimation = Resource.Animation.slide_out_left)
        {
            var intent = new Intent(ParentContext, activity);
            if (parameter != null)
                intent.PutExtra("SerializedParameter", parameter);

            StartActivity(intent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// Hands the exception to the parent activity, which logs it and signs the user out.
        /// </summary>
        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Runs on each view creation after all widgets are bound. It hides organisation features
        /// that are off, starts loading recent comments, then builds the four lists and their
        /// spinners.
        /// </summary>
        private void SetupUi()
        {
            // The parameterless constructor leaves ParentContext unset, so the current activity
            // stands in for it.
            if (ParentContext == null)
                ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;

            _organisationInfo = OrganisationProvider.GetCurrentOrganisationInfo();

            // On a new capture, a hidden section's spinner stays on its None entry, so its id is
            // saved as null.
            if (!OrganisationProvider.HasDepartmentFunctionality())
                _lytDepartment.Visibility = ViewStates.Gone;

            if (!OrganisationProvider.HasProjectFunctionality())
                _lytProject.Visibility = ViewStates.Gone;

            if (!OrganisationProvider.HasDriverIdFunctionality())
                _lytDriver.Visibility = ViewStates.Gone;

            // Without driver access, the driver spinner still shows its value but cannot be
            // changed.
            if (!UserProvider.CanAccessDrivers())
                _spnDriver.Enabled = false;

            _edtDate.Text = DateTime.Now.ToString("d", new CultureInfo("en-GB")) + " - " + DateTime.Now.ToString("t", new CultureInfo("en-GB"));
            _edtDate.Touch += edtDate_Touch;

            // A negative bottom margin hides the space reserved for the amount error text until
            // validation needs it.
            _lytAmountLayoutParams.BottomMargin = -45;
            _edtAmount.FocusChange += edtAmount_FocusChange;
            _edtAmount.TextChanged += edtAmount_TextChanged;
            _edtComment.FocusChange += edtComment_FocusChange;

            // Fetches this asset's expenses from the last Time.HoursInMonth hours, online when the
            // device has internet access. The callbacks turn the comments into suggestions, or
            // handle the failure.
            SharedUi.LoadAssetExpenses(
                this,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                _targetAsset.Id,
                DateTime.UtcNow.AddHours(-Time.HoursInMonth),
                DateTime.UtcNow,
                LoadAssetExpenses_onError,
                LoadAssetExpenses_onLoaded);

            _edtOdometer.FocusChange += edtOdometer_FocusChange;

            // Each selection rewrites the shown view with a label prefix, indexing the list by
            // spinner position; these handlers depend on every list matching its adapter's order.
            _spnType.ItemSelected += (sender, args) => { ((TextView)args.View).Text = "Type: " + _types[args.Position].Name; };
            _spnDepartment.ItemSelected += (sender, args) => { ((TextView)args.View).Text = "Department: " + _departments[args.Position].Name; };
            _spnProject.ItemSelected += (sender, args) => { ((TextView)args.View).Text = "Project: " + _projects[args.Position].Name; };
            _spnDriver.ItemSelected += (sender, args) => { ((TextView)args.View).Text = "Driver: " + _drivers[args.Position].Name; };

            // Without expense types the form cannot save, so the user is told and sent back to the
            // landing page with a reversed slide animation.
            _types = SharedUi.GetAssetExpenseTypes();
            if (_types == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Ensure the organisation has expense types", "Error", () =>
                {
                    NavigateToWithResult(typeof(LandingPageActivity), null, Resource.Animation.slide_in_left, Resource.Animation.slide_out_right);
                });
            }
            else
            {
                PopulateSpinner(_spnType, _types.Select(x => x.Name).ToList());
            }

            // The None placeholder is inserted at position 0, so position 0 means no department
            // and real entries start at position 1; projects and drivers follow the same pattern.
            _departments = _organisationInfo.Departments;
            Department noneDepartment = new Department() { Name = "None" };
            _departments.Insert(0, noneDepartment);
            PopulateSpinner(_spnDepartment, _departments.Select(x => x.Name).ToList());

            _projects = _organisationInfo.Projects;
            Project noneProject = new Project() { Name = "None" };
            _projects.Insert(0, noneProject);
            PopulateSpinner(_spnProject, _projects.Select(x => x.Name).ToList());

            _drivers = _organisationInfo.Drivers;
            Driver noneDriver = new Driver() { Name = "None" };
            _drivers.Insert(0, noneDriver);
            PopulateSpinner(_spnDriver, _drivers.Select(x => x.Name).ToList());

            // Delete and update start hidden; ToggleEditMode shows them when an expense is being
            // edited.
            _btnCapture.Click += btnCapture_Click;
            _btnDelete.Visibility = ViewStates.Gone;
            _btnDelete.Click += btnDelete_Click;
            _btnUpdate.Visibility = ViewStates.Gone;
            _btnUpdate.Click += btnUpdate_Click;
        }

        /// <summary>
        /// Opens the date dialog at today's date, with the month made zero-based for
        /// DatePickerDialog. Cancel, dismiss and OnDateSet all clear the flag so the next touch can
        /// open the dialog again.
        /// </summary>
        private void edtDate_Touch(object sender, View.TouchEventArgs e)
        {
            if (_isDatePickerVisible)
                return;

            var now = DateTime.Now;

            var datePicker = new DatePickerDialog(ParentContext, this, now.Year, now.Month - 1, now.Day);

            datePicker.CancelEvent += (s, args) => { _isDatePickerVisible = false; };
            datePicker.DismissEvent += (s, args) => { _isDatePickerVisible = false; };

            _isDatePickerVisible = true;
            datePicker.Show();
        }

        /// <summary>
        /// Clears the amount error and hides its space as soon as the text parses as an en-GB
        /// number; an invalid entry leaves any existing error in place.
        /// </summary>
        private void edtAmount_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            if (_edtAmount.Text.Length > 0 && decimal.TryParse(_edtAmount.Text, NumberStyles.Number, new CultureInfo("en-GB"), out decimal amount))
            {
                _lytAmount.Error = null;
                _lytAmountLayoutParams.BottomMargin = -45;
            }
        }

        /// <summary>
        /// Gaining focus shows a 0.00 hint and forces the soft keyboard open; losing focus removes
        /// the hint.
        /// </summary>
        private void edtAmount_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                _edtAmount.Hint = "0.00";
                InputMethodManager inputManager = (InputMethodManager)ParentContext.GetSystemService(Context.InputMethodService);

                inputManager?.ShowSoftInput(_edtAmount, ShowFlags.Forced);
            }
            else
                _edtAmount.Hint = string.Empty;
        }

        /// <summary>
        /// Follows the same focus pattern as the amount field, with an example comment as the hint.
        /// </summary>
        private void edtComment_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                _edtComment.Hint = "E.g. Oil change";
                InputMethodManager inputManager = (InputMethodManager)ParentContext.GetSystemService(Context.InputMethodService);

                inputManager?.ShowSoftInput(_edtComment, ShowFlags.Forced);
            }
            else
                _edtComment.Hint = string.Empty;
        }

        /// <summary>
        /// The hint names the unit the odometer is entered in, miles or kilometers, following the
        /// user's distance setting.
        /// </summary>
        private void edtOdometer_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                _edtOdometer.Hint = "0 " + (_user.UseImperialDistance ? "mi" : "km");
                InputMethodManager inputManager = (InputMethodManager)ParentContext.GetSystemService(Context.InputMethodService);

                inputManager?.ShowSoftInput(_edtOdometer, ShowFlags.Forced);
            }
            else
                _edtOdometer.Hint = string.Empty;
        }

        /// <summary>
        /// A failed organisation load signs the user out, because capture needs the organisation
        /// id.
        /// </summary>
        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Stores the organisation whose Id is written into newly captured expenses.
        /// </summary>
        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            _organisation = organisation;
        }

        /// <summary>
        /// Every spinner gets the same padding, item layout and checked dropdown rows. The order of
        /// the string list fixes the positions that the save code indexes with.
        /// </summary>
        private void PopulateSpinner(Spinner targetSpinner, IList<string> spinnerItems)
        {
            targetSpinner.SetPadding(30, 30, 30, 30);

            ArrayAdapter<string> customerAdapter = new ArrayAdapter<string>(ParentContext, Resource.Layout.spinner_dropdown_item, spinnerItems);
            customerAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleListItemChecked);
            targetSpinner.Adapter = customerAdapter;
        }

        /// <summary>
        /// Checks every rule before returning instead of stopping at the first failure, so several
        /// messages can appear at once; an empty odometer is allowed.
        /// </summary>
        private bool IsFormValid()
        {
            var isValid = true;

            if (_targetAsset == null)
            {
                isValid = false;
                PlatformUi.ShowInformation(ParentContext, null, "Invalid Asset");
            }

            // Spaces are removed before parsing, and NumberStyles.Number accepts grouping commas
            // and a decimal point, so 1 234.50 and 1,234.50 both pass as 1234.50.
            if (!decimal.TryParse(_edtAmount.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB"), out decimal amount))
            {
                isValid = false;
                // A zero margin makes room for the error text that the negative margin hid.
                _lytAmountLayoutParams.BottomMargin = 0;
                _lytAmount.Error = "Amount is required";
            }

            // Both halves around the dash must parse under en-GB rules: the first as a
            // day/month/year date, the second as a time.
            if (!DateTime.TryParse(_edtDate.Text.Split('-')[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out _) || !DateTime.TryParse(_edtDate.Text.Split('-')[1], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out _))
            {
                isValid = false;
                PlatformUi.ShowInformation(ParentContext, null, "Invalid Date");
            }

            // When an odometer value is given it must be a whole number; grouping commas, as in
            // 12,345, are accepted.
            if (_edtOdometer.Text != string.Empty && !long.TryParse(_edtOdometer.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB"), out long _))
            {
                isValid = false;
                PlatformUi.ShowInformation(ParentContext, null, "Invalid Odometer");
            }

            return isValid;
        }

        /// <summary>
        /// Validation runs first, so the parses below only see text already known to parse.
        /// </summary>
        private void btnCapture_Click(object sender, EventArgs e)
        {
            if (!IsFormValid())
                return;

            try
            {
                // ExpenseId 0 marks a new record. Position 0 on the department, driver and project
                // spinners becomes a null id and name, while types have no placeholder, so every
                // position maps to a real type. DateUtc takes the parsed date, adds the time of
                // day from the time half, treats the result as local time and converts it to UTC.
                AssetExpense assetExpense = new AssetExpense()
                {
                    Amount = decimal.Parse(_edtAmount.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB")),
                    AssetId = _targetAsset.Id,
                    AssetName = _targetAsset.Name,
                    Comment = _edtComment.Text,
                    DateCapturedUtc = DateTime.UtcNow,
                    DateUtc = DateTime.Parse(_edtDate.Text.Split('-')[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).Add(DateTime.Parse(_edtDate.Text.Split('-')[1], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).TimeOfDay).ToUniversalTime(),
                    DepartmentId = _spnDepartment.SelectedItemPosition == 0 ? (int?)null : _departments[_spnDepartment.SelectedItemPosition].DepartmentId,
                    DepartmentName = _spnDepartment.SelectedItemPosition == 0 ? (string)null : _departments[_spnDepartment.SelectedItemPosition].Name,
                    DriverId = _spnDriver.SelectedItemPosition == 0 ? (int?)null : _drivers[_spnDriver.SelectedItemPosition].DriverId,
                    DriverName = _spnDriver.SelectedItemPosition == 0 ? (string)null : _drivers[_spnDriver.SelectedItemPosition].Name,
                    ExpenseId = 0,
                    ExpenseTypeId = _types[_spnType.SelectedItemPosition].ExpenseTypeId,
                    ExpenseTypeName = _types[_spnType.SelectedItemPosition].Name,
                    OdometerMeters = _edtOdometer.Text == string.Empty ? (long?)null : Units.ConvertToMeters(long.Parse(_edtOdometer.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB")), _user.UseImperialDistance),
                    OrganisationId = _organisation.Id,
                    ProjectId = _spnProject.SelectedItemPosition == 0 ? (int?)null : _projects[_spnProject.SelectedItemPosition].ProjectId,
                    ProjectName = _spnProject.SelectedItemPosition == 0 ? (string)null : _projects[_spnProject.SelectedItemPosition].Name,
                    UserCaptured = _user.Id
                };

                // Passes whether the device has internet access and allows offline capture; the
                // result arrives in one of the two callbacks.
                SharedUi.CaptureAssetExpense(
                    ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    assetExpense,
                    CaptureAssetExpense_onError,
                    CaptureAssetExpense_onCaptured,
                    captureOffLine: true);
            }
            catch (Exception ex)
            {
                // Any exception while building or sending the expense logs the error and signs the
                // user out, and nothing further is shown.
                LogExceptionAndSignOut(ex);
                return;
            }
        }

        private void CaptureAssetExpense_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// A false result means the save was refused for permissions. Either way the loader is
        /// hidden, a message is shown, and the form is reset for the next capture.
        /// </summary>
        private void CaptureAssetExpense_onCaptured(bool success)
        {
            Analytics.TrackEvent("Expense Captured");

            PlatformUi.HideLoader();
            string message = success ? "Expense Captured" : "Insufficient Permissions";
            PlatformUi.ShowInformation(ParentContext, null, message);
            CleanForm();
        }

        /// <summary>
        /// Nothing is deleted until the user confirms; Cancel just closes the dialog.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(ParentContext);
            builder.SetTitle("Delete Asset Expense");
            builder.SetMessage("Are You Sure?");
            builder.SetPositiveButton("Delete", (senderAlert, args) =>
            {
                // Deletes the expense that PopulateForm loaded, online when the device has
                // internet access and with offline deletion allowed.
                SharedUi.DeleteAssetExpense(
                    ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    _editableAssetExpense,
                    DeleteAssetExpense_onError,
                    DeleteAssetExpense_onDeleted,
                    deleteOffLine: true);
            });
            builder.SetNegativeButton("Cancel", (senderAlert, args) =>
            {
                return;
            });

            builder.Create().Show();
        }

        private void DeleteAssetExpense_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Whatever the result, the second tab of the parent's landing tab layout is relabelled Add
        /// Expense, and the form is cleared and returned to capture mode.
        /// </summary>
        private void DeleteAssetExpense_onDeleted(bool success)
        {
            Analytics.TrackEvent("Expense Deleted");

            PlatformUi.HideLoader();
            string message = success ? "Expense Deleted" : "Insufficient Permissions";
            PlatformUi.ShowInformation(ParentContext, null, message);
            ParentContext.FindViewById<TabLayout>(Resource.Id.tbl_landing).GetTabAt(1).SetText("Add Expense");
            CleanForm();
            ToggleEditMode(false);
        }

        /// <summary>
        /// Update rebuilds the expense from the form but keeps the identity fields of the edited
        /// one: its expense and asset ids, asset name, organisation, capturing user and capture
        /// time.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            if (!IsFormValid())
                return;

            try
            {
                AssetExpense assetExpense = new AssetExpense()
                {
                    Amount = decimal.Parse(_edtAmount.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB")),
                    AssetId = _editableAssetExpense.AssetId,
                    AssetName = _editableAssetExpense.AssetName,
                    Comment = _edtComment.Text,
                    DateCapturedUtc = _editableAssetExpense.DateCapturedUtc,
                    DateUtc = DateTime.Parse(_edtDate.Text.Split('-')[0], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).Add(DateTime.Parse(_edtDate.Text.Split('-')[1], new CultureInfo("en-GB"), DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal).TimeOfDay).ToUniversalTime(),
                    DepartmentId = _spnDepartment.SelectedItemPosition == 0 ? (int?)null : _departments[_spnDepartment.SelectedItemPosition].DepartmentId,
                    DepartmentName = _spnDepartment.SelectedItemPosition == 0 ? (string)null : _departments[_spnDepartment.SelectedItemPosition].Name,
                    DriverId = _spnDriver.SelectedItemPosition == 0 ? (int?)null : _drivers[_spnDriver.SelectedItemPosition].DriverId,
                    DriverName = _spnDriver.SelectedItemPosition == 0 ? (string)null : _drivers[_spnDriver.SelectedItemPosition].Name,
                    ExpenseId = _editableAssetExpense.ExpenseId,
                    ExpenseTypeId = _types[_spnType.SelectedItemPosition].ExpenseTypeId,
                    ExpenseTypeName = _types[_spnType.SelectedItemPosition].Name,
                    OdometerMeters = _edtOdometer.Text == string.Empty ? (long?)null : Units.ConvertToMeters(long.Parse(_edtOdometer.Text.Replace(" ", string.Empty), NumberStyles.Number, new CultureInfo("en-GB")), _user.UseImperialDistance),
                    OrganisationId = _editableAssetExpense.OrganisationId,
                    ProjectId = _spnProject.SelectedItemPosition == 0 ? (int?)null : _projects[_spnProject.SelectedItemPosition].ProjectId,
                    ProjectName = _spnProject.SelectedItemPosition == 0 ? (string)null : _projects[_spnProject.SelectedItemPosition].Name,
                    UserCaptured = _editableAssetExpense.UserCaptured
                };

                // Sends the rebuilt expense with offline update allowed; date, amount and spinner
                // values are derived exactly as in capture.
                SharedUi.UpdateAssetExpense(
                    ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    assetExpense,
                    UpdateAssetExpense_onError,
                    UpdateAssetExpense_onUpdated,
                    updateOffLine: true);
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
                return;
            }
        }

        private void UpdateAssetExpense_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Unlike capture and delete, a finished update leaves the form filled and in edit mode.
        /// </summary>
        private void UpdateAssetExpense_onUpdated(bool success)
        {
            Analytics.TrackEvent("Expense Updated");

            PlatformUi.HideLoader();
            string message = success ? "Expense Updated" : "Insufficient Permissions";
            PlatformUi.ShowInformation(ParentContext, null, message);
        }

        /// <summary>
        /// Builds suggestions from the non-blank comments, most frequent first, with ties in string
        /// order, and one entry per distinct comment. For example, the comments Fuel, Oil, Fuel,
        /// Wash give the suggestions Fuel, Oil, Wash.
        /// </summary>
        private void LoadAssetExpenses_onLoaded(List<AssetExpense> assetExpenses)
        {
            List<string> commentList = assetExpenses
                .Select(a => a.Comment)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .GroupBy(c => c)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.First()).SelectMany(g => g.Distinct())
                .ToList();

            // With no comments, the comment field keeps whatever adapter it already had.
            if (commentList.Count == 0)
            {
                return;
            }
            var adapter = new ArrayAdapter<string>(ParentContext, Resource.Layout.dropdown_menu_popup_item, commentList);
            _edtComment.Adapter = adapter;
        }

        /// <summary>
        /// The error dialog is shown first; logging and sign-out run only when its callback fires.
        /// </summary>
        private void LoadAssetExpenses_onError(Exception ex)
        {
            PlatformUi.ShowInformation(this, "Unable to load user trip comments", "Error", () =>
            {
                LogExceptionAndSignOut(ex);
            });
        }
    }
}
