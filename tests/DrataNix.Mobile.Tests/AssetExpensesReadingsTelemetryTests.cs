/*
 * Drives the app through a DeviceHost wired to a fresh TestServer, sending text commands and
 * reading back a textual dump of the screen, then checks both the dump and the server's in-memory
 * state. AssetMenu logs in, picks an organisation, dismisses the info panel, long-presses the
 * van's row and walks the given menu items, so each test starts on its own screen. The expense and
 * reading tests compare the screen with records read from the server state under a lock. They then
 * capture a record, edit or delete it, and check the server again. The telemetry test picks a day
 * and IO maps, and recomputes the expected values from the server's data for that day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // An asset's expenses, readings and telemetry, opened from its menu on the landing page, on the device
  // against the server: one class a job, so that they run side by side.
  static class AssetMenu
  {
    // Anna in Northwind Logistics holds Van 01 down and chooses the items (a sub-menu, then its item).
    public static DeviceHost Open(TestServer server, params string[] items)
    {
      // Each call builds its own host on the given server; the caller owns it and disposes it with
      // using.
      var phone = new DeviceHost(server);
      phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
      // Organisations are picked by list position, so the seed's order decides which one is used.
      phone.Send("row lstOrganisations 1");
      phone.Send("click buttonAppInfo_Dismiss");
      // The van's row is looked up in the current dump rather than fixed, so the long press still
      // hits it if the asset list order changes.
      phone.Send("longclick lstAssets " + Row(phone.Screen(), "Van 01 - Sprinter"));
      // Items are sent in order, so a sub-menu must come before its item, as in "Asset Management"
      // then "Readings".
      foreach (var item in items)
        phone.Send("menu " + item);
      return phone;
    }

    // The number of the list row holding that text.
    static int Row(string screen, string text)
    {
      // Stays -1 until a row marker is seen, so text shown above the first row yields -1 rather
      // than an error.
      var row = -1;
      foreach (var line in screen.Split('\n').Select(l => l.Trim()))
      {
        // A line of just "row N" starts row N, and the views below it count as that row until the
        // next marker.
        if (Regex.Match(line, @"^row (\d+)$") is { Success: true } match)
          row = int.Parse(match.Groups[1].Value);
        else if (line.EndsWith($"\"{text}\""))
          return row;
      }
      // The whole dump goes into the message, so a failed lookup shows what was on screen.
      throw new InvalidOperationException($"no row shows {text}:\n{screen}");
    }

    // The texts of the views with that id, top to bottom.
    public static string[] Texts(string screen, string id) =>
      Regex.Matches(screen, $@"^\s*{id} \w+ ""(.*?)""", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
  }

  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own server and disposes it
  /// afterwards.
  /// </summary>
  public class ExpensesTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The van is asset 1; ordering newest captured first makes First() after a capture the new
    /// expense, and ToList copies the result while the lock is still held.
    /// </summary>
    List<DrataNix.Api.Model.v3.AssetExpense> VanExpenses()
    {
      lock (_server.State)
        return _server.State.Expenses.Where(e => e.AssetId == 1).OrderByDescending(e => e.DateCapturedUtc).ToList();
    }

    [Fact]
    public void TheExpensesAreListedByDateAndOneIsCapturedEditedAndDeleted()
    {
      using var phone = AssetMenu.Open(_server, "View Expenses");
      var list = phone.Screen();
      var seeded = VanExpenses();
      Assert.Equal("AssetExpensesActivity", DeviceHost.Activity(list));
      // The tab title carries the count: with 3 seeded expenses it reads "View Expenses (3)", then
      // (4) after the capture and (3) again after the delete.
      Assert.Contains($"tab 0 \"View Expenses ({seeded.Count})\" selected", list);
      // Amounts are shown with two decimals in invariant culture, so 12.3 becomes "12.30", in the
      // same newest-first order as VanExpenses.
      Assert.Equal(seeded.Select(e => e.Amount.ToString("0.00", CultureInfo.InvariantCulture)), AssetMenu.Texts(list, "expenseItem__amount__TextView"));
      // There is one header per local day. Dates are converted to local time and formatted as
      // weekday, day, short month and year. Distinct keeps the first of any repeats in order, so
      // several expenses on one day give one header.
      Assert.Equal(seeded.Select(e => e.DateUtc.ToLocalTime()).Select(d => $"{d.DayOfWeek} {d.Day} {d.ToString("MMM", CultureInfo.InvariantCulture)} {d.Year}").Distinct(), AssetMenu.Texts(list, "activityHoursHeader__date__TextView"));

      phone.Send("click imgAddExpense");
      phone.Send("type edtExpenseCaptureAmount 12.34");
      // Spinners are driven by position, not id: row 1 of the type spinner stores type id 2, and
      // row 2 of the others stores id 2, as the tuple below checks.
      phone.Send("row spnExpenseCaptureType 1");
      phone.Send("row spnExpenseCaptureDriver 2");
      phone.Send("row spnExpenseCaptureProject 2");
      phone.Send("row spnExpenseCaptureDepartment 2");
      phone.Send("type edtExpenseCaptureComment Bridge toll");
      phone.Send("click btnExpenseCaptureCapture");
      Assert.Contains("dialog \"Expense Captured\"", phone.Screen());
      var captured = VanExpenses().First();
      // All six fields are compared as one tuple, so a mismatch reports them together; the casts
      // make the element types match the model's byte and nullable int fields.
      Assert.Equal((12.34m, (byte)2, (int?)2, (int?)2, (int?)2, "Bridge toll"), (captured.Amount, captured.ExpenseTypeId, captured.DriverId, captured.ProjectId, captured.DepartmentId, captured.Comment));
      phone.Send("dialog OK");

      // Going back to tab 0 reloads the list with the new expense at its top, which the [0]
      // lookups below rely on.
      phone.Send("tab assetExpenseTabs 0");
      list = phone.Screen();
      Assert.Contains($"tab 0 \"View Expenses ({seeded.Count + 1})\" selected", list);
      // Each field's text is taken from the first view with that id, which is the newest expense.
      // The type, driver, project and department show the names of the chosen entries rather than
      // their ids.
      Assert.Equal(new[] { "12.34", "Tolls", "Otto Bakker", "City Deliveries", "Maintenance", "Bridge toll" },
        new[] { "amount", "type", "driver", "project", "department", "comment" }.Select(f => AssetMenu.Texts(list, $"expenseItem__{f}__TextView")[0]));

      // Tapping the row opens the edit tab with the saved values filled in, including the driver
      // spinner at position 2.
      phone.Send("row lstAssetExpenses 0");
      var edit = phone.Screen();
      Assert.Contains("tab 1 \"Edit Expense\" selected", edit);
      Assert.Contains("edtExpenseCaptureAmount EditText \"12.34\"", edit);
      Assert.Contains("spnExpenseCaptureDriver Spinner selected=2", edit);
      phone.Send("type edtExpenseCaptureAmount 15.00");
      phone.Send("click btnExpenseCaptureUpdate");
      Assert.Contains("dialog \"Expense Updated\"", phone.Screen());
      // The expense is looked up by its id, since an update changes the same record rather than
      // adding one.
      Assert.Equal(15m, VanExpenses().Single(e => e.ExpenseId == captured.ExpenseId).Amount);
      phone.Send("dialog OK");

      phone.Send("click btnExpenseCaptureDelete");
      // Delete asks for confirmation; the server record goes only after the dialog's Delete
      // button.
      phone.Send("dialog Delete");
      Assert.Contains("dialog \"Expense Deleted\"", phone.Screen());
      Assert.DoesNotContain(VanExpenses(), e => e.ExpenseId == captured.ExpenseId);
      phone.Send("dialog OK");
      phone.Send("tab assetExpenseTabs 0");
      // The count falls back to the seeded number, so the deletion shows on the device as well as
      // on the server.
      Assert.Contains($"tab 0 \"View Expenses ({seeded.Count})\" selected", phone.Screen());
    }

    [Fact]
    public void AnotherOrganisationOffersItsOwnExpenseTypes()
    {
      using var phone = AssetMenu.Open(_server, "Capture Expense");
      // The first organisation offers three expense types in this order.
      Assert.EndsWith("item0=\"Fuel\" item1=\"Tolls\" item2=\"Parking\"", DeviceHost.View(phone.Screen(), "spnExpenseCaptureType"));
      // Goes home, switches to the organisation at row 0, long-presses its first asset and opens
      // Capture Expense again; that spinner then holds only one type.
      foreach (var command in new[] { "menu home", "menu Change Organisation", "row lstOrganisations 0", "longclick lstAssets 0", "menu Capture Expense" })
        phone.Send(command);
      Assert.EndsWith("selected=0 item0=\"Fuel\"", DeviceHost.View(phone.Screen(), "spnExpenseCaptureType"));
    }

    [Fact]
    public void AnExpenseWithoutAnAmountOrAWholeOdometerIsNotSent()
    {
      using var phone = AssetMenu.Open(_server, "Capture Expense");
      var count = VanExpenses().Count;
      // With the amount empty, capture puts an error on the amount's layout and opens no dialog,
      // and the server count stays the same.
      phone.Send("click btnExpenseCaptureCapture");
      var refused = phone.Screen();
      Assert.Contains("error=\"Amount is required\"", DeviceHost.View(refused, "lytAssetExpenseCaptureAmount"));
      Assert.DoesNotContain("dialog ", refused);
      Assert.Equal(count, VanExpenses().Count);

      // Typing an amount clears the error without another capture attempt.
      phone.Send("type edtExpenseCaptureAmount 7");
      Assert.DoesNotContain("error=", DeviceHost.View(phone.Screen(), "lytAssetExpenseCaptureAmount"));

      // The amount is valid now, but a fractional odometer is still refused with a dialog and
      // nothing reaches the server.
      phone.Send("type edtExpenseCaptureOdo 84400.5");
      phone.Send("click btnExpenseCaptureCapture");
      Assert.Contains("dialog \"Invalid Odometer\"", phone.Screen());
      Assert.Equal(count, VanExpenses().Count);
    }
  }

  public class ReadingsTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The van's readings, newest first by time, copied out under the state lock like VanExpenses.
    /// </summary>
    List<DrataNix.Api.Model.AssetReading> VanReadings()
    {
      lock (_server.State)
        return _server.State.Readings.Where(r => r.AssetId == 1).OrderByDescending(r => r.TimeUtc).ToList();
    }

    [Fact]
    public void TheReadingsAreListedAndOneIsCapturedAndDeleted()
    {
      // Readings sit under the Asset Management sub-menu.
      using var phone = AssetMenu.Open(_server, "Asset Management", "Readings");
      var readings = phone.Screen();
      var seeded = VanReadings();
      Assert.Equal("AssetReadingsActivity", DeviceHost.Activity(readings));
      Assert.Contains("\"Asset Readings - Van 01 - Sprinter\"", DeviceHost.View(readings, "txtTitle"));
      // Meters are divided by 1000 with long integer division and shown with ".0 km", so 84400000
      // m shows as "84400.0 km".
      Assert.Equal(seeded.Select(r => $"{r.OdometerReadingMeters / 1000}.0 km"), AssetMenu.Texts(readings, "OdometerTextView"));

      // Values are entered in km and hours. The server stores 84400 km as 84400 × 1000 = 84400000
      // m, and 2010.5 h as 2010.5 × 3600 = 7237800 s.
      phone.Send("type edtOdo 84400");
      phone.Send("type edtHours 2010.5");
      phone.Send("click btnCapture");
      var captured = phone.Screen();
      Assert.Contains("dialog \"Asset Reading Captured\"", captured);
      var reading = VanReadings().First();
      Assert.Equal((84400000L, 7237800), (reading.OdometerReadingMeters, reading.RunHourReadingSeconds));
      Assert.Equal(new[] { "84400.0 km", "2010.5 h" }, new[] { AssetMenu.Texts(captured, "OdometerTextView")[0], AssetMenu.Texts(captured, "RunhoursTextView")[0] });
      // Only the leading digits of the estimate are fixed; the rest of its text is not checked.
      Assert.StartsWith("84,40", AssetMenu.Texts(captured, "txtOdoEstimate")[0]);
      phone.Send("dialog OK");

      // Tapping a reading asks before deleting it.
      phone.Send("row lstAssetReadings 0");
      Assert.Contains("dialog \"Delete Asset Reading?\"", phone.Screen());
      phone.Send("dialog Yes");
      var deleted = phone.Screen();
      Assert.Contains("dialog \"Asset Reading Deleted\"", deleted);
      // Comparing times shows that exactly the new reading was removed and the seeded ones are
      // untouched.
      Assert.Equal(seeded.Select(r => r.TimeUtc), VanReadings().Select(r => r.TimeUtc));
      Assert.Equal(seeded.Count, AssetMenu.Texts(deleted, "OdometerTextView").Length);
    }

    [Fact]
    public void AReadingWithoutValuesOrBelowAnEarlierOdometerIsRefused()
    {
      using var phone = AssetMenu.Open(_server, "Asset Management", "Readings");
      var count = VanReadings().Count;

      // With both fields empty the capture is refused with a dialog.
      phone.Send("click btnCapture");
      Assert.Contains("dialog \"Unable To Capture Asset Reading\" \"Provide at least one of the asset readings to capture.\"", phone.Screen());
      phone.Send("dialog OK");

      // 84000 km is below an odometer already held for the van at an earlier time, so the capture
      // is refused and the server count stays the same.
      phone.Send("type edtOdo 84000");
      phone.Send("click btnCapture");
      Assert.Contains("dialog \"Unable To Capture Asset Reading\" \"An odometer reading already exists for this asset with a greater value at an earlier date and time.\"", phone.Screen());
      Assert.Equal(count, VanReadings().Count);
    }
  }

  public class TelemetryTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheIoMapsAreOfferedAndTheChosenOnesDataIsShownForTheChosenDay()
    {
      using var phone = AssetMenu.Open(_server, "Telemetry");
      var telemetry = phone.Screen();
      Assert.Equal("AssetTelemetryActivity", DeviceHost.Activity(telemetry));
      // Analog maps are marked (A) and digital ones (D). On opening, the first map, speed, is
      // selected with one plot series and a km/h label.
      Assert.Contains("spn_assetio_select Spinner selected=0 item0=\"Speed (A)\" item1=\"Battery voltage (A)\" item2=\"Engine temperature (A)\" item3=\"Ignition (D)\" item4=\"Seat belt (D)\"", telemetry);
      Assert.Contains("series=1", DeviceHost.View(telemetry, "plotview"));
      Assert.Equal(new[] { "Value [km/h]" }, AssetMenu.Texts(telemetry, "ValueLabelTextView"));
      Assert.DoesNotContain("dialog ", telemetry);

      // Yesterday: the day before its end, 23:59:59.
      var day = DateTime.Now.Date.AddDays(-1);
      // The date is entered in the dialog as yyyy-MM-dd, and the field then shows it as
      // dd/MM/yyyy.
      phone.Send("click edt_date");
      phone.Send("dialogtype " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
      phone.Send("dialog positive");
      var end = day.AddDays(1).AddSeconds(-1);
      // Fetches the expected data for an IO map: the server's records for asset 1 over the 24
      // hours ending at end, converted to UTC and ordered newest first to match the list. With end
      // at 23:59:59 local time, the window starts at 23:59:59 on the day before.
      List<DrataNix.Api.Model.AssetIOData> Data(byte? analogId)
      {
        lock (_server.State)
          return _server.State.IoData(_server.State.Assets.Single(a => a.Id == 1), analogId, end.AddDays(-1).ToUniversalTime(), end.ToUniversalTime())
            .OrderByDescending(d => d.DateTimeLocal).ToList();
      }

      // Row 1 is battery voltage, fetched below as analog id 1.
      phone.Send("row spn_assetio_select 1");
      var voltage = phone.Screen();
      Assert.Contains(day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), DeviceHost.View(voltage, "edt_date"));
      Assert.Equal(new[] { "Value [V]" }, AssetMenu.Texts(voltage, "ValueLabelTextView"));
      Assert.Contains("series=1", DeviceHost.View(voltage, "plotview"));
      var analog = Data(1);
      // A non-empty list keeps the comparisons below from passing on two empty sequences.
      Assert.NotEmpty(analog);
      // Raw values are scaled by 0.001 and shown with two decimals, so 12600 becomes "12.60" V.
      Assert.Equal(analog.Select(d => (d.Value * 0.001).ToString("F2")), AssetMenu.Texts(voltage, "IOValueTextView"));
      Assert.Equal(analog.Select(d => d.DateTimeLocal.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)), AssetMenu.Texts(voltage, "IODateTimeTextView"));

      // Row 3 is ignition, a digital input, so its expected data is fetched with no analog id.
      phone.Send("row spn_assetio_select 3");
      var ignition = phone.Screen();
      Assert.Equal(new[] { "Value" }, AssetMenu.Texts(ignition, "ValueLabelTextView"));
      // Only bit 0 of each value decides the text: 3 shows "On" and 2 shows "Off".
      Assert.Equal(Data(null).Select(d => (d.Value & 1) != 0 ? "On" : "Off"), AssetMenu.Texts(ignition, "IOValueTextView"));
    }
  }
}
