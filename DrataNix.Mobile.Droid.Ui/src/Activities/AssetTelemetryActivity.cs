/*
 * Shows one asset's IO telemetry for a 24-hour window as an OxyPlot chart above a sticky-header
 * list. OnCreate reads the asset, asset list and IO maps from the telemetry provider, then sets up
 * the views and requests data. Spinner picks and date picks change the selection fields and call
 * UpdateAssetData. That method either reuses rows already loaded or asks the shared UI loader to
 * fetch them. On success the rows are sorted, turned into plot points by UpdatePlotView and handed
 * to a new list adapter by UpdateDataList. The flag _assetIOWasDigital is shared by all these
 * paths and decides whether a fetch can be skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;
using DrataNix.Api.Model;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using AndroidDialog = Android.App.Dialog;
using AlertDialog = Android.App.AlertDialog;
using AppCompatAlertDialog = AndroidX.AppCompat.App.AlertDialog;
using AndroidApplication = Android.App.Application;
using AndroidColor = Android.Graphics.Color;
using Button = Android.Widget.Button;
using EditText = Android.Widget.EditText;
using TextStyle = Android.Graphics.TextStyle;
using DatePickerDialog = Android.App.DatePickerDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using AndroidApp = Android.App;
using OxyColor = OxyPlot.OxyColor;
using StairStepSeries = OxyPlot.Series.StairStepSeries;
using StickyListHeaders;
using Android.Net;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AssetTelemetryActivity : BaseActivity, DatePickerDialog.IOnDateSetListener
    {
        /// <summary>
        /// Amount of days back in time to display for the date range
        /// </summary>
        private const int DateRangeDecrementDays = -1;

        /// <summary>
        /// Time period between each label on the axis
        /// </summary>
        private const double MajorStepInterval = 0.08333333333333333;

        private IAssetTelemetryProvider _assetTelemetryProvider;
        private IPlatformUi _platformUi;
        private ISharedUi _sharedUi = null;

        private Toolbar _toolbar;
        private TextView _txtToolbarTitle = null;
        private PlotView _plotView = null;
        private EditText _edtDate = null;
        private Spinner _spnAssetSelect = null;
        private Spinner _spnAssetIOSelect = null;
        private StickyListHeadersListView _lstAssetData;

        private List<DataPoint> _pltDataPoints = null;

        private Core.Model.Asset _selectedAsset = null;
        private List<Core.Model.Asset> _assets = null;
        private List<AssetIOBaseMap> _assetIOMaps = null;
        private AssetIOBaseMap _selectedAssetIO = null;
        private List<AssetIOData> _assetIOData = null;
        private DateTime _datePicked;
        private bool _isDatePickerVisible = false;
        /// <summary>
        /// True when the map shown before the latest IO spinner change was digital. Asset and date
        /// changes reset it to false, so the next update always fetches rows for the new asset or
        /// window.
        /// </summary>
        private bool _assetIOWasDigital;

        private PlotModel _plotModel = null;
        private AreaSeries _analogSeries = null;
        private StairStepSeries _digitalSeries = null;
        LinearAxis _yAnalogAxis = null;
        LinearAxis _yDigitalAxis = null;
        readonly DateTimeAxis _xAxis = null;

        /// <summary>
        /// Chart objects are built once here and reused on every update; SetupAxes and
        /// UpdatePlotView only swap them in and out of _plotModel.
        /// </summary>
        public AssetTelemetryActivity() : base()
        {
            _plotModel = new PlotModel()
            {
                Background = OxyColors.Transparent,
                PlotAreaBorderColor = OxyColors.Transparent,
                Padding = new OxyThickness(5, 5, 18, 0 /* The right padding > 0 will prevent the right-hand axis label from being chopped off to small resolutions */)
            };

            _analogSeries = new AreaSeries()
            {
                LineJoin = OxyPlot.LineJoin.Miter,
                LineStyle = OxyPlot.LineStyle.Solid,
                InterpolationAlgorithm = OxyPlot.InterpolationAlgorithms.UniformCatmullRomSpline //Change this back to 'CanonicalSpline' if we find issues with it.  This one has no overshoot, the canonical one does overshoot.
            };

            _digitalSeries = new StairStepSeries()
            {
                LineJoin = OxyPlot.LineJoin.Miter,
                LineStyle = OxyPlot.LineStyle.Solid
            };

            _yAnalogAxis = new LinearAxis()
            {
                FontSize = 10,
                Position = OxyPlot.Axes.AxisPosition.Left,
                TickStyle = TickStyle.Outside,
                AxislineStyle = OxyPlot.LineStyle.Solid,
                AxislineColor = OxyColors.Black,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MajorGridlineColor = OxyColors.Gray,
                MinorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineColor = OxyColors.LightGray,
                CropGridlines = true
            };

            // Ticks step by 1 across -0.1..1.1, so only the 0 and 1 states get labels, and the
            // margin keeps the step line off the frame edge.
            _yDigitalAxis = new LinearAxis()
            {
                FontSize = 10,
                Position = OxyPlot.Axes.AxisPosition.Left,
                TickStyle = TickStyle.Inside,
                AxislineStyle = OxyPlot.LineStyle.Solid,
                AxislineColor = OxyColors.Black,
                MajorTickSize = 1,
                MajorStep = 1,
                MinorTickSize = 1,
                MinorStep = 1,
                Maximum = 1.1,
                Minimum = -0.1
            };

            // DateTimeAxis measures in days, so MajorStepInterval (1/12 of a day) puts a time
            // label every two hours.
            _xAxis = new DateTimeAxis()
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                TickStyle = TickStyle.Inside,
                FontSize = 10,
                StringFormat = "HH:mm",
                Angle = 45,
                PositionAtZeroCrossing = true,
                AxislineStyle = OxyPlot.LineStyle.Solid,
                AxislineColor = OxyColors.Black,
                //The DateTimeAxis control has an issue with drawing gridlines.
                //This means we can't rely on control rendering for the major gridlines.
                MajorGridlineColor = OxyColors.Transparent,
                MajorStep = MajorStepInterval,
                IntervalType = DateTimeIntervalType.Hours,
                IntervalLength = 10,
                MinorTickSize = 0
            };
        }

        /// <summary>
        /// SetContentView must run before FindViewById, and the provider must be resolved before
        /// the selection fields are read from it.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_assettelemetry);

            _assetTelemetryProvider = Infrastructure.Unity.Container.Resolve<IAssetTelemetryProvider>();
            _platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>();
            _sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>();

            _selectedAsset = _assetTelemetryProvider.GetAssetForTelemetry();
            _assets = _assetTelemetryProvider.GetAssetsForTelemetry(false);
            _assetIOMaps = _assetTelemetryProvider.GetAssetIOMapsForTelemetry();
            // If there are no maps this is null, and the later calls on it depend on how the
            // provider handles null.
            _selectedAssetIO = _assetIOMaps.FirstOrDefault(); //Defualt
            _assetIOWasDigital = _assetTelemetryProvider.IsAssetIOMapDigital(_selectedAssetIO);
            // Starting from now, the first fetch covers the last 24 hours up to this moment.
            _datePicked = DateTime.Now;

            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.toolbar_title);
            _plotView = FindViewById<PlotView>(Resource.Id.plotview);
            _edtDate = FindViewById<EditText>(Resource.Id.edt_date);
            _spnAssetSelect = FindViewById<Spinner>(Resource.Id.spn_asset_select);
            _spnAssetIOSelect = FindViewById<Spinner>(Resource.Id.spn_assetio_select);
            _lstAssetData = FindViewById<StickyListHeadersListView>(Resource.Id.lst_assetio_data);

            SetupUi();
            UpdateAssetData(); //Fetch telemetry data for the default options
        }

        private void SetupUi()
        {
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_abc_ab_back_material_mtrl, Resource.Color.TelematicsAppBarStyle_PrimaryIconTintColor));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _txtToolbarTitle.Text = $"IO Telemetry - {_selectedAsset.Name}";
            _txtToolbarTitle.Click += (sender, args) =>
            {
                OnBackPressed();
            };

            SetupPlot();
            // The en-GB short pattern shows the date as day/month/year.
            _edtDate.Text = _datePicked.ToString("d", new System.Globalization.CultureInfo("en-GB"));
            _edtDate.Touch += edtDate_Touch;
            PopulateSpinners();
        }

        /// <summary>
        /// Handlers are attached before the adapters are set. When a spinner reports the position
        /// already selected, the Id comparison turns that event into a no-op.
        /// </summary>
        private void PopulateSpinners()
        {
            _spnAssetSelect.ItemSelected += (sender, args) =>
            {
                if (_selectedAsset.Id != _assets[args.Position].Id)
                {
                    // A different asset makes the cached rows stale, so the digital flag is
                    // cleared below to force a fetch.
                    _selectedAsset = _assets[args.Position];
                    ((TextView)args.View).Text = _selectedAsset.Name ?? "";
                    _txtToolbarTitle.Text = $"IO Telemetry - {_selectedAsset.Name}";
                    _assetIOWasDigital = false;
                    UpdateAssetData();
                }
            };

            _spnAssetIOSelect.ItemSelected += (sender, args) =>
            {
                if (_selectedAssetIO.Id != _assetIOMaps[args.Position].Id)
                {
                    // This must be read from the outgoing map before the assignment below replaces
                    // it.
                    _assetIOWasDigital = _assetTelemetryProvider.IsAssetIOMapDigital(_selectedAssetIO);

                    _selectedAssetIO = _assetIOMaps[args.Position];
                    ((TextView)args.View).Text = _selectedAssetIO.Name ?? "";
                    UpdateAssetData();
                }
            };

            PopulateSpinner(_spnAssetSelect, _assets.Select(x => x.Name).ToList());
            _spnAssetSelect.SetSelection(_assets.FindIndex(a => a.Id == _selectedAsset.Id));

            // The suffix marks each map as digital (D) or analog (A) in the dropdown.
            PopulateSpinner(_spnAssetIOSelect, _assetIOMaps.Select(x => _assetTelemetryProvider.IsAssetIOMapDigital(x) ? string.Format("{0} (D)", x.Name) : string.Format("{0} (A)", x.Name)).ToList());
            _spnAssetIOSelect.SetSelection(_assetIOMaps.FindIndex(a => a.Id == _selectedAssetIO.Id));
        }

        private void SetupPlot()
        {
            // The colour is sent through a hex string because OxyColor.Parse takes text, not an
            // Android colour int.
            string hexColor = ColorIntToHexStr(ContextCompat.GetColor(this, Resource.Color.telematicsColorPrimary));
            _analogSeries.Color = OxyColor.Parse(hexColor);
            // Color2 is the same colour with alpha 2 of 255, so it is nearly invisible.
            _analogSeries.Color2 = OxyColor.FromAColor(2, OxyColor.Parse(hexColor));
            _digitalSeries.Color = OxyColor.Parse(hexColor);

            _plotView.Model = _plotModel;
        }

        /// <summary>
        /// Axes are rebuilt on every plot update because the y axis depends on whether the selected
        /// map is digital or analog.
        /// </summary>
        private void SetupAxes()
        {
            _plotModel.Title = string.Empty;
            _plotModel.Axes.Clear();

            if (_assetTelemetryProvider.IsAssetIOMapDigital(_selectedAssetIO))
            {
                _yDigitalAxis.LabelFormatter = StateLabelFormatter;
                _plotModel.Axes.Add(_yDigitalAxis);
            }
            else
            {
                // The AnalogMap limits win over the GeneralMap limits. A NaN maximum lets OxyPlot
                // scale the top from the data, while a missing minimum pins the bottom at 0.
                _yAnalogAxis.Maximum = _selectedAssetIO.AnalogMap?.Maximum ?? _selectedAssetIO.GeneralMap?.Maximum ?? double.NaN;
                _yAnalogAxis.Minimum = _selectedAssetIO.AnalogMap?.Minimum ?? _selectedAssetIO.GeneralMap?.Minimum ?? 0;
                _yAnalogAxis.Unit = _selectedAssetIO.AnalogMap?.Unit ?? _selectedAssetIO.GeneralMap?.Unit;
                _plotModel.Axes.Add(_yAnalogAxis);
            }

            _plotModel.Axes.Add(_xAxis);
        }

        /// <summary>
        /// Digital maps read their state from one bit of each row's Value, so rows loaded for one
        /// digital map can serve another. Any other case fetches again.
        /// </summary>
        private void UpdateAssetData()
        {
            // If it's a digital map and it was digital previously, reuse the loaded values...
            if (_assetTelemetryProvider.IsAssetIOMapDigital(_selectedAssetIO) && _assetIOWasDigital && _assetIOData != null)
            {
                UpdatePlotView();
                UpdateDataList();
            }
            else
            {
                // Otherwise update
                _sharedUi.LoadAssetIOData(
                this, Connectivity.NetworkAccess == NetworkAccess.Internet, _selectedAsset.Id, _selectedAssetIO, _datePicked.AddDays(DateRangeDecrementDays), _datePicked,
                UpdateAssetIODataList_onError, UpdateAssetIODataList_onLoaded, null, false, true);
            }
        }

        /// <summary>
        /// The loaded rows are kept newest-first for the list, so the points are re-sorted by
        /// ascending time for the series.
        /// </summary>
        private void UpdatePlotView()
        {
            _plotModel.Series.Clear();
            _pltDataPoints = _assetIOData.ConvertAll(AssetIoDataToDataPoint).OrderBy(p => p.X).ToList();

            // With no points, the axes are removed and only the title is shown.
            if (_pltDataPoints == null || _pltDataPoints.Count == 0)
            {
                _plotModel.Axes.Clear();
                _plotModel.Title = "No Data To Display";
                _plotModel.InvalidatePlot(true);
                return;
            }
            SetupAxes();
            if (_assetTelemetryProvider.IsAssetIOMapDigital(_selectedAssetIO))
            {
                // Points are cleared first because the same series object is reused, and new
                // points would otherwise add to the old ones.
                _digitalSeries.Points.Clear();
                _digitalSeries.Points.AddRange(_pltDataPoints);
                _plotModel.Series.Add(_digitalSeries);
            }
            else
            {
                _analogSeries.Points.Clear();
                _analogSeries.Points.AddRange(_pltDataPoints);
                _plotModel.Series.Add(_analogSeries);
            }
            _plotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// After the descending sort, the list adapter shows the newest reading at the top.
        /// </summary>
        private void UpdateAssetIODataList_onLoaded(List<AssetIOData> assetData)
        {
            _platformUi.HideLoader();
            _assetIOData = assetData.OrderByDescending(item => item.DateTimeLocal).ToList();

            UpdatePlotView();
            UpdateDataList();
        }

        /// <summary>
        /// _assetIOData is left as it was, so the plot and list keep showing the previous data.
        /// </summary>
        private void UpdateAssetIODataList_onError(Exception ex)
        {
            _platformUi.HideLoader();
            _platformUi.LogExceptionAndContinue(this, ex);
            _platformUi.ShowInformation(this, "Could not load asset IO data", "Error");
        }

        /// <summary>
        /// Touch fires for every motion event of a single tap, so the flag stops a second dialog
        /// from opening over the first. Cancel and Dismiss both clear the flag.
        /// </summary>
        private void edtDate_Touch(object sender, View.TouchEventArgs e)
        {
            if (_isDatePickerVisible)
            {
                return;
            }

            DateTime today = DateTime.Now;

            // Android's picker months run from 0 to 11, hence Month - 1. The dialog always opens
            // at today, not at the date already picked.
            DatePickerDialog datePickerDialog = new DatePickerDialog(this, this, today.Year, today.Month - 1, today.Day);
            datePickerDialog.CancelEvent += (s, ev) => { _isDatePickerVisible = false; };
            datePickerDialog.DismissEvent += (s, ev) => { _isDatePickerVisible = false; };
            _isDatePickerVisible = true;

            datePickerDialog.Show();
        }

        /// <summary>
        /// Month comes back 0-based, so month + 1 restores it. Ending the range at 23:59:59 makes
        /// the fetched window run from the previous day's 23:59:59 to the end of the chosen day.
        /// </summary>
        public void OnDateSet(DatePicker view, int year, int month, int dayOfMonth)
        {
            // get the end of the selected day, 23:59:59
            DateTime dateSelected = new DateTime(year, month + 1, dayOfMonth, 23, 59, 59);

            // Only calendar days are compared, so today is accepted even though 23:59:59 is later
            // than now.
            if (DateTimeCompare(dateSelected, DateTime.Now) > 0)
            {
                _platformUi.ShowInformation(this, "Date cannot be in the future. Please try again.", "Error");
                return;
            }

            // Picking the same day as the current selection does nothing. At startup that means
            // picking today keeps the window ending now rather than at midnight.
            if (DateTimeCompare(_datePicked, dateSelected) == 0)
            {
                return;
            }

            _isDatePickerVisible = false;
            _datePicked = dateSelected;
            _edtDate.Text = _datePicked.ToString("d", new System.Globalization.CultureInfo("en-GB"));
            _assetIOWasDigital = false;
            UpdateAssetData();
        }

        private void PopulateSpinner(Spinner targetSpinner, IList<string> spinnerItems)
        {
            // Padding is applied in raw pixels. The closed spinner uses the app's own item layout,
            // and the dropdown uses Android's stock layout.
            targetSpinner.SetPadding(30, 30, 30, 30);
            ArrayAdapter arrayAdapter = new ArrayAdapter<string>(this, Resource.Layout.spinner_item, spinnerItems);
            arrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            targetSpinner.Adapter = arrayAdapter;
        }

        /// <summary>
        /// Builds the plot value as factor × raw + offset. For an analog map with factor 0.1 and
        /// offset -40, a raw 650 gives 25. A digital map yields 0 or 1 with factor 1 and offset 0.
        /// </summary>
        private DataPoint AssetIoDataToDataPoint(AssetIOData data)
        {
            double conversionFactor = 1;
            double conversionOffset = 0;
            int valueAsInt = 0;

            try
            {
                if (_assetTelemetryProvider.IsAssetIOMapDigital(_selectedAssetIO)) // bool
                {
                    // The bit index is the map Id minus 128; for example, Id 130 tests bit 2,
                    // which is Value & 4. An Id outside 128..159 makes GetFlag throw.
                    valueAsInt = GetFlag(data.Value, _selectedAssetIO.Id - 128) ? 1 : 0;
                    if (_selectedAssetIO.DigitalMap?.InvertStates == true)
                    {
                        valueAsInt = 1 - valueAsInt;
                    }
                }
                else // analog
                {
                    // A null GeneralMap or a null factor throws here. The exception is caught
                    // below, and the raw value is never read.
                    conversionFactor = (_selectedAssetIO.AnalogMap?.ConversionFactor ?? _selectedAssetIO.GeneralMap.ConversionFactor).Value;
                    conversionOffset = (_selectedAssetIO.AnalogMap?.ConversionOffset ?? _selectedAssetIO.GeneralMap.ConversionOffset).Value;
                    valueAsInt = data.Value;
                }
            }
            catch (Exception ex)
            {
                _platformUi.ShowInformation(this, "Unable to load datapoints for plot. Please try again.", "Error",
                    () =>
                    {
                        _platformUi.LogExceptionAndSignOut(this, ex);
                    });
            }

            return new DataPoint(Axis.ToDouble(data.DateTimeLocal.Value), conversionFactor * valueAsInt + conversionOffset);
        }

        private void UpdateDataList()
        {                    
            // A new adapter is built for each update and given the selected map together with the
            // newest-first rows.
            _lstAssetData.Adapter = new TelemetryDataListAdapter(this, _selectedAssetIO, _assetIOData);
        }

        private string ColorIntToHexStr(int color)
        {
            // Android colour ints hold alpha, red, green and blue in that order, and X8 prints all
            // 32 bits even when the int is negative. Opaque black (-16777216) becomes "#FF000000".
            return $"#{color:X8}";
        }

        private string StateLabelFormatter(double value)
        {
            // Any value other than 0 is labelled with the active state. Both names are null when
            // the map has no DigitalMap.
            return value == 0 ? _selectedAssetIO.DigitalMap?.InactiveStateName : _selectedAssetIO.DigitalMap?.ActiveStateName;
        }

        /// <summary>
        /// Compares calendar days only and ignores the time of day. Today at 23:59:59 against now
        /// returns 0, and an earlier day returns -1.
        /// </summary>
        private int DateTimeCompare(DateTime source, DateTime reference)
        {
            if (source.Year == reference.Year && source.DayOfYear == reference.DayOfYear)
            {
                return 0; // same day
            }

            if (source.Year < reference.Year || source.Year == reference.Year && source.DayOfYear < reference.DayOfYear)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// An int has 32 bits, so only 0 to 31 are valid. Bit 31 is the sign bit, and the mask test
        /// still works for it.
        /// </summary>
        private static bool GetFlag(int data, int bit)
        {
            if (bit < 0 || bit > 31)
            {
                throw new ArgumentOutOfRangeException(nameof(bit));
            }
            return (data & (1 << bit)) != 0;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Returning true consumes the Up press so the base class does not handle it again.
                OnBackPressed();
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
