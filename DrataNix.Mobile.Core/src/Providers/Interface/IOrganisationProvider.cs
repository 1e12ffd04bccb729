/*
 * Declares the current-organisation state: setting, clearing and reading it, and checking whether
 * one has been selected. It loads organisations and organisation info, each with an optional
 * refresh. It offers feature checks for projects, driver ids, trip types and departments.
 * Organisation is taken from the v2 model and OrganisationInfo from v3.
 */
using System.Collections.Generic;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using OrganisationInfo = DrataNix.Api.Model.v3.OrganisationInfo;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IOrganisationProvider
    {
        void SetCurrentOrganisation(Organisation organisation);
        void ClearCurrentOrganisation();
        Organisation GetCurrentOrganisation();
        OrganisationInfo GetCurrentOrganisationInfo();
        List<Organisation> LoadAllWithAssets(bool forceRefresh = false);
        OrganisationInfo LoadCurrentOrganisationInfo(int organisationId, bool forceRefresh = false);
        bool HasOrganisationBeenSelected();
        bool HasProjectFunctionality();
        bool HasDriverIdFunctionality();
        bool HasTripTypeFunctionality();
        bool HasDepartmentFunctionality();
    }
}
