/*
 * Contract for loading one local day's asset coverage and stopping an in-trip timer.
 */
using System;

namespace DrataNix.Mobile.Ui.Modules
{
    public interface IAssetDailyCoverageModule
    {
        void LoadAssetCoverageData(DateTime localDate, bool nightModeEnabled);
        void StopInTripAssetTimer();
    }
}
