using System.Collections.Generic;

namespace DrataNix.Api.Model.v3
{
    /// <summary>
    /// Returned from GET v3/Organisation 
    /// </summary>
    public class OrganisationInfo
    {
        /// <summary>
        /// A list of functional IDs which, taken together represent the functionalities enabled for this organisation
        /// </summary>
        public List<short> FunctionalityIds { get; set; }

        /// <summary>
        /// List of Drivers registered to this organisation
        /// </summary>
        public List<Driver> Drivers { get; set; }

        /// <summary>
        /// List of projects defined for this organisation which are visible to the current user (viewing as)
        /// </summary>
        public List<Project> Projects { get; set; }

        /// <summary>
        /// List of departments defined for this organisation which are visible to the current user
        /// </summary>
        public List<Department> Departments { get; set; }

        /// <summary>
        /// List of trip types defined for this organisation
        /// </summary>
        public List<TripType> TripTypes { get; set; }

        /// <summary>
        /// Version numbers for templates, projects and departments.
        /// </summary>
        public OrganisationVersion Versions { get; set; }

        /// <summary>
        /// Set of map overlays which can visualise additional information if enabled, for example weather tracking maps.
        /// </summary>
        public List<MapOverlay> MapOverlays { get; set; }

        /// <summary>
        /// All available asset types
        /// </summary>
        public List<AssetType> AssetTypes { get; set; }

        /// <summary>
        /// A set of partnered Tagged Asset device types which may be resold. 
        /// </summary>
        public List<PartnerDeviceType> PartnerDeviceTypes { get; set; }

        /// <summary>
        /// A string containing details/configuration for this tenant/account.
        /// Many flags and fields in the "older" version of this system have moved to this simple one so
        /// application code should only use this where assured of backend support for the version being used.
        /// </summary>
        public string OrganisationKey { get; set; }

        /// <summary>
        /// Every list and Versions start non-null, so an organisation with no data serialises empty
        /// lists rather than nulls. OrganisationKey alone stays null until set.
        /// </summary>
        public OrganisationInfo()
        {
            FunctionalityIds = new List<short>();
            Drivers = new List<Driver>();
            Projects = new List<Project>();
            Departments = new List<Department>();
            TripTypes = new List<TripType>();
            // A new OrganisationVersion has every version number at zero until it is filled.
            Versions = new OrganisationVersion();
            MapOverlays = new List<MapOverlay>();
            AssetTypes = new List<AssetType>();
            PartnerDeviceTypes = new List<PartnerDeviceType>();
        }
    }
}
