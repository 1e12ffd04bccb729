using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Core.Providers
{
    /// <summary>
    /// Caches asset trips across several loaded UTC ranges, driver trips for a single range, and
    /// daily coverage points per UTC window for one asset.
    /// </summary>
    public class TripProvider : BaseProvider, ITripProvider
    {
        private readonly ITripService _tripService;
        private readonly IUserProvider _userProvider;
        private readonly IAssetProvider _assetProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private List<Trip> _assetTrips;
        private List<KeyValuePair<DateTime, DateTime>> _assetTripsDateBoundsUtc = new List<KeyValuePair<DateTime, DateTime>>(); //the (utc) date ranges already loaded into the _assetTrips list
        private List<Trip> _driverTrips;
        private DateTime _driverTripsStartDateUtc, _driverTripsEndDateUtc; //the (utc) date range loaded into the _driverTrips list
        private Trip _targetTrip;
        private Asset _targetAsset;
        private int _assetDailyCoverageAssetId;
        private List<KeyValuePair<DateTime, double[][]>> _assetDailyCoveragePoints = new List<KeyValuePair<DateTime, double[][]>>();
        private const int _maxNumPointQueries = 6; //max queries to the server for points is 6 (hard limit)
        private const int _maxPointsPerQuery = 1500; //max points returned per query to the server for points is 1500 (because otherwise it's a lot of data)

        public TripProvider(ITripService tripService,
            IUserProvider userProvider, IAssetProvider assetProvider,
            IOrganisationProvider organisationProvider, ILogger logger) : base(logger)
        {
            _tripService = tripService;
            _userProvider = userProvider;
            _assetProvider = assetProvider;
            _organisationProvider = organisationProvider;
        }

        /// <summary>
        /// Asset trips are cached for one asset at a time. Requests that overlap or extend the
        /// loaded ranges fetch only the missing parts and merge them into the cache. The result is
        /// always filtered to the requested range.
        /// </summary>
        public List<Trip> LoadForAsset(int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            // The refresh check is also true when the cached list is empty, so an asset with no
            // trips is fully reloaded on every call.
            if (forceRefresh || AssetTripsRequireRefresh(assetId))
            {
                _assetTrips = _tripService.LoadForAsset(_organisationProvider.GetCurrentOrganisation().Id, assetId,
                    startDateUtc, endDateUtc,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

                //update the date bounds list
                _assetTripsDateBoundsUtc =
                    new List<KeyValuePair<DateTime, DateTime>>
                    {
                        new KeyValuePair<DateTime, DateTime>(startDateUtc, endDateUtc)
                    }; //start out with one bound covering the new date bounds
                return _assetTrips;
            }
            else
            {
                //find the existing bounds holding the requested dates and the bounds lying within the requested range
                KeyValuePair<DateTime, DateTime> startDateRequestStart_ = new KeyValuePair<DateTime, DateTime>(), endDateRequestStart_ = new KeyValuePair<DateTime, DateTime>();
                var requestsToremove_ = new List<KeyValuePair<DateTime, DateTime>>();
                // A bound lying strictly inside the request is marked for removal. A bound
                // containing the start or end date is remembered for that date. If several bounds
                // contain the same date, the last one wins.
                foreach (var kvp in _assetTripsDateBoundsUtc) //iterate through the list and find the bounds that match the dates
                {
                    //if the input dates are less specific than the dates in the store
                    if (startDateUtc < kvp.Key && endDateUtc > kvp.Value)
                    {
                        //remove the store's dates because it's less specific than the input dates
                        requestsToremove_.Add(kvp);
                    }

                    //else if the inputs are within a store date range
                    if (startDateUtc >= kvp.Key && startDateUtc <= kvp.Value)
                    {
                        startDateRequestStart_ = kvp;
                    }

                    if (endDateUtc >= kvp.Key && endDateUtc <= kvp.Value)
                    {
                        endDateRequestStart_ = kvp;
                    }
                }

                var newTrips = new List<Trip>();
                //start and end are inside the same existing bound - return the data from memory and don't add to the bounds lists
                if (startDateRequestStart_.Key == endDateRequestStart_.Key && startDateRequestStart_.Key != default(DateTime))
                {
                    // A trip is kept when it starts at or after the start and ends at or before
                    // the end; a trip with no end uses its start time. For example, with bound
                    // 1–10 Jan, a request for 3–5 Jan is answered from memory.
                    var detailedAssets = _assetTrips.Where(t => t.StartTimeUtc >= startDateUtc && (t.EndTimeUtc ?? t.StartTimeUtc) <= endDateUtc)
                        ?.ToList();
                    return detailedAssets;
                }

                // Reached when neither date lies in any bound, because both keys are default.
                if (startDateRequestStart_.Key == endDateRequestStart_.Key) //start and end are outside the existing bounds - load the requested range and add it to the bounds list
                {
                    // For example, with stored bound 5–7 and a request for 1–10, this loads 1–5
                    // and 7–10. With two or more bounds inside the request, the whole range is
                    // loaded instead.
                    if (requestsToremove_.Count == 1) //one existing bound lies within the requested range - only load the gaps either side of it
                    {
                        newTrips.AddRange(
                            _tripService.LoadForAsset(_organisationProvider.GetCurrentOrganisation().Id, assetId,
                                startDateUtc, requestsToremove_.First().Key,
                                _userProvider.GetAccessToken(), _userProvider.GetApiUrl()));
                        newTrips.AddRange(
                            _tripService.LoadForAsset(_organisationProvider.GetCurrentOrganisation().Id, assetId,
                                requestsToremove_.First().Value, endDateUtc,
                                _userProvider.GetAccessToken(), _userProvider.GetApiUrl()));
                    }
                    else
                    {
                        //load updated dataset
                        newTrips = _tripService.LoadForAsset(_organisationProvider.GetCurrentOrganisation().Id, assetId,
                            startDateUtc, endDateUtc,
                            _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                    }

                    // The new bound spans the whole request. Bounds inside it are removed further
                    // down.
                    _assetTripsDateBoundsUtc.Add(new KeyValuePair<DateTime, DateTime>(startDateUtc, endDateUtc));
                }
                else //the start and end dates are in different bounds or one of them is outside of the existing bounds - run the appropriate queries and add them to the existing list and add the dates to the bounds lists
                {
                    // For example, with bound 5–10 and a request for 1–8, this loads 1–5 and
                    // stores 1–10.
                    if (startDateRequestStart_.Key == default(DateTime)) //the start date is outside the existing bounds
                    {
                        //load updated dataset
                        newTrips = _tripService.LoadForAsset(
                            _organisationProvider.GetCurrentOrganisation().Id, assetId,
                            startDateUtc, endDateRequestStart_.Key,
                            _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                        _assetTripsDateBoundsUtc.Add(new KeyValuePair<DateTime, DateTime>(startDateUtc,
                            endDateRequestStart_.Value)); //the union of the requested range and the matched bound
                    }
                    else if (endDateRequestStart_.Key == default(DateTime)) //the end date is outside the existing bounds
                    {
                        //load updated dataset
                        newTrips = _tripService.LoadForAsset(_organisationProvider.GetCurrentOrganisation().Id, assetId,
                            startDateRequestStart_.Value, endDateUtc,
                            _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                        _assetTripsDateBoundsUtc.Add(new KeyValuePair<DateTime, DateTime>(
                            startDateRequestStart_.Key, endDateUtc)); //the union of the matched bound and the requested range
                    }
                    else if (startDateRequestStart_.Key != endDateRequestStart_.Key)//the start and end dates are in two different bounds
                    {
                        //load updated dataset
                        newTrips = _tripService.LoadForAsset(_organisationProvider.GetCurrentOrganisation().Id, assetId,
                            startDateRequestStart_.Value, endDateRequestStart_.Key,
                            _userProvider.GetAccessToken(), _userProvider.GetApiUrl()); //only load the gap between the two bounds
                        _assetTripsDateBoundsUtc.Add(new KeyValuePair<DateTime, DateTime>(startDateRequestStart_.Key, endDateRequestStart_.Value)); //add the new merged trip metadata bounds
                    }
                    
                }

                //it's possible some of the trips returned are already in the list - strip out the ones that are already there.
                if (newTrips.Count > 0)
                {
                    // Each range query shares its edge dates with a stored bound, so a trip near
                    // an edge can come back a second time. Duplicates are matched by TripId.
                    var serverplease = newTrips.Where(newTrip =>
                    {
                        return _assetTrips.FirstOrDefault(existingTrip => newTrip.TripId == existingTrip.TripId) == null; //only keep the ones that aren't already in the list
                    })?.ToList();
                    newTrips = serverplease; //replace the new set of trips with the new trips that aren't already present in the list
                }

                _assetTrips.AddRange(newTrips); //merge the new trips into the previous server retrieved list

                //remove the date bounds that are within the newly added bounds
                foreach (var remove_ in requestsToremove_)
                {
                    _assetTripsDateBoundsUtc.Remove(remove_);
                }
                // The matched bounds are removed after the merged bound was added, leaving one
                // bound for the union. When a date matched nothing, the default pair is passed,
                // which removes nothing.
                _assetTripsDateBoundsUtc.Remove(startDateRequestStart_);
                _assetTripsDateBoundsUtc.Remove(endDateRequestStart_);

                //return only the trips with the requested dates
                return _assetTrips?.Where(t => t.StartTimeUtc >= startDateUtc && (t.EndTimeUtc ?? t.StartTimeUtc) <= endDateUtc).ToList();
            }
        }

        /// <summary>
        /// Loads the trips for the specified driver for the provided period
        /// </summary>
        /// <param name="driverId">The id of the driver whose trips to load</param>
        /// <param name="startDateUtc">The UTC start date and time</param>
        /// <param name="endDateUtc">The UTC end date and time</param>
        /// <param name="forceRefresh">Whether to refresh data from the data source</param>
        /// <returns>List of Trips</returns>
        public List<Trip> LoadForDriver(int driverId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }
            // Offline calls return a new empty list without touching the cached driver trips.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return new List<Trip>();
            }

            // The cache is reused only for the same driver with exactly the same start and end.
            // Any other range refetches, and so does an empty cached list.
            if (forceRefresh || DriverTripsRequireRefresh(driverId) ||
                _driverTripsStartDateUtc != startDateUtc || _driverTripsEndDateUtc != endDateUtc)
            {
                _driverTrips = _tripService.LoadForDriver(driverId, startDateUtc, endDateUtc,
                    _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                _driverTripsStartDateUtc = startDateUtc;
                _driverTripsEndDateUtc = endDateUtc;

                // Assets are looked up only when trips are fetched, so cached trips keep the
                // filtering done at that time.
                var assets = _assetProvider.LoadAll();

                //remove any inactive assets
                _driverTrips = _driverTrips.Where(t => assets.FirstOrDefault(a => a.Id == t.AssetId) != null)?.ToList();
            }

            // Never returns null; an empty list is stored when nothing was loaded.
            return _driverTrips ?? (_driverTrips = new List<Trip>());
        }

        /// <summary>
        /// Loads trip/route points for the specified trip. <br />
        /// Second value of the pair is true if the last query returned at least 1500 records (limit for single point request)
        /// </summary>
        /// <param name="tripId">The id of the trip for which to load points</param>
        /// <returns>Collection of Current Locations and whether the number of locations is above the limit for a single points request</returns>
        public KeyValuePair<double[][], bool> LoadPoints(int tripId)
        {
            // Index 2 is where the data id sits in each trip point, whereas daily coverage points
            // use index 0. At most 6 pages of 1500 are read, so up to 9000 points.
            return LoadPoints((lastDataId) => _tripService.LoadPoints(tripId, _maxPointsPerQuery, lastDataId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl()), 2);
        }

        /// <summary>
        /// Loads points for daily history coverage (intended to be used in conjunction with a LoadForAsset trips list)
        /// </summary>
        /// <param name="assetId">The id of the asset to get points for</param>
        /// <param name="dateLocal">Date local (shifted to UTC within this function's body)</param>
        /// <param name="forceRefresh">Forces the points request to go to the server</param>
        /// <returns>Collection of Current Locations and whether the number of locations is above the limit for a single points request</returns>
        public KeyValuePair<double[][], bool> LoadAssetDailyCoveragePoints(int assetId, DateTime dateLocal, bool nightMode = false, bool forceRefresh = false)
        {
            // Local midnight is converted to UTC. For example, at UTC+10, 5 Jan local gives a
            // window from 4 Jan 14:00 to 5 Jan 14:00 UTC.
            var startDateTimeUtc = dateLocal.Date.ToUniversalTime();
            var endDateTimeUtc = startDateTimeUtc.AddDays(1);

            // Night mode moves the 24-hour window 12 hours later, covering local noon to the next
            // noon.
            if (nightMode)
            {
                startDateTimeUtc = startDateTimeUtc.AddHours(12);
                endDateTimeUtc = endDateTimeUtc.AddHours(12);
            }

            // Entries are keyed by the window's UTC start, so the day and night windows of one
            // date are cached separately. When no entry exists, the default pair's null Value
            // signals a missing date.
            var dateAndDatesCoveragePoints = _assetDailyCoveragePoints.FirstOrDefault(kvp => kvp.Key == startDateTimeUtc);
            double[][] potentialDatesCoveragePoints = dateAndDatesCoveragePoints.Value; //not to be used if forceRefresh == true or need to reload significantly

            // A different asset, or an empty cache, discards every cached date and starts a new
            // list holding only this window.
            if (AssetDailyCoveragePointsRequireHardRefresh(assetId)) //update the whole list
            {
                //get the new points for the date
                var assetNewPoints_ = LoadPoints((lastDataId) =>
                    _tripService.LoadAssetHistoryPoints(assetId, startDateTimeUtc, endDateTimeUtc, _maxPointsPerQuery,
                        lastDataId,
                        _userProvider.GetAccessToken(), _userProvider.GetApiUrl()), 0);
                
                _assetDailyCoveragePoints =
                    new List<KeyValuePair<DateTime, double[][]>>
                    {
                        new KeyValuePair<DateTime, double[][]>(startDateTimeUtc, assetNewPoints_.Key)
                    }; //start out with one points entry for the date
                _assetDailyCoverageAssetId = assetId;
                return assetNewPoints_;
            }
            else if (forceRefresh || potentialDatesCoveragePoints == null || potentialDatesCoveragePoints.Length == 0)
            {
                //get the new points for the date
                var assetNewPoints_ = LoadPoints((lastDataId) =>
                    _tripService.LoadAssetHistoryPoints(assetId, startDateTimeUtc, endDateTimeUtc, _maxPointsPerQuery,
                        lastDataId,
                        _userProvider.GetAccessToken(), _userProvider.GetApiUrl()), 0);
                // Any previous entry for this window is replaced. When there is none, removing the
                // default pair removes nothing.
                _assetDailyCoveragePoints.Remove(_assetDailyCoveragePoints.FirstOrDefault(kvp => kvp.Key == startDateTimeUtc));
                _assetDailyCoveragePoints.Add(new KeyValuePair<DateTime, double[][]>(startDateTimeUtc, assetNewPoints_.Key));
                return assetNewPoints_;
                
            }

            //there are already coverage points for the date
            return new KeyValuePair<double[][], bool>(potentialDatesCoveragePoints, false); //use the old coverage points for the date
        }

        /// <summary>
        /// Assigns the trip to a specific project and commits the change directly to the data source
        /// </summary>
        /// <param name="tripId">The id of the trip to assign to a project</param>
        /// <param name="projectId">The id of the project to assign to the trip</param>
        /// <returns>The status of the update</returns>
        public bool AssignProject(int tripId, int projectId)
        {
            // Only the server is updated here. Cached trip lists keep their old project values.
            var result = _tripService.AssignProject(tripId, projectId,
                _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            return result;
        }

        /// <summary>
        /// Assigns the trip to a specific reason/type and commits the change directly to the data source
        /// </summary>
        /// <param name="tripId">The id of the trip to assign to a type</param>
        /// <param name="tripTypeId">The id of the type to assign to the trip</param>
        /// <returns>The status of the update</returns>
        public bool AssignType(int tripId, int tripTypeId)
        {
            var result = _tripService.AssignType(tripId, tripTypeId,
                _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            return result;
        }

        /// <summary>
        /// Assigns the trip driver comments and commits the change directly to the data source
        /// </summary>
        /// <param name="tripId">The id of the trip to assign comments</param>
        /// <param name="comment">The driver comment to assign to the trip</param>
        /// <returns>The status of the update</returns>
        public bool AssignComment(int tripId, string comment)
        {
            var result = _tripService.AssignComment(tripId, comment,
                _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            return result;
        }

        /// <summary>
        /// Assigns the trip designation and commits the change directly to the data source
        /// </summary>
        /// <param name="tripId">The id of the trip to assign the designation</param>
        /// <param name="isBusiness">The designation to assign to the trip</param>
        /// <returns>The status of the update</returns>
        public bool AssignDesignation(int tripId, bool isBusiness)
        {
            var result = _tripService.AssignDesignation(tripId, isBusiness,
                _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

            return result;
        }

        /// <summary>
        /// Sets the trip that is to be viewed/edited
        /// </summary>
        /// <param name="trip">The trip to mark as the current target</param>
        public void SetTargetTrip(Trip trip)
        {
            _targetTrip = trip;
        }

        /// <summary>
        /// Gets the trip currently set as the target trip
        /// </summary>
        /// <returns>The trip currently marked as the current target</returns>
        public Trip GetTargetTrip()
        {
            return _targetTrip;
        }

        /// <summary>
        /// Sets the asset that is to be viewed/edited
        /// </summary>
        /// <param name="asset">The asset to mark as the current target</param>
        public void SetTargetAsset(Asset asset)
        {
            _targetAsset = asset;
        }

        /// <summary>
        /// Gets the asset currently set as the target asset
        /// </summary>
        /// <returns>The asset currently marked as the current target</returns>
        public Asset GetTargetAsset()
        {
            return _targetAsset;
        }

        /// <summary>
        /// Pages through points, passing the data id of the last point received into the next
        /// query. Paging stops on a page under 1500 points, on an id that does not advance, on an
        /// exception, or after 6 queries. For example, pages of 1500, 1500 and 200 give 3200 points
        /// and false.
        /// </summary>
        private KeyValuePair<double[][], bool> LoadPoints(Func<long, double[][]> onPointsLoaded, int dataIdArrayIndex)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }
            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new Exception("No organisation has been selected");
            }

            List<double[]> allPoints_ = new List<double[]>(); //points returned after all queries for trips/day history are run
            bool isAtMaxPoints_ = false; //assume not at max after query
            int currentNumQueries_ = 0; //the count of queries run
            long lastDataId_ = 0; //data id of the last point returned, passed to the next query

            // If all 6 queries return full pages, the loop exits with the flag still true, telling
            // the caller more points exist.
            while (currentNumQueries_ < _maxNumPointQueries)
            {
                try
                {
                    double[][] points_ = onPointsLoaded(lastDataId_);
                    var pointsRetunred_ = points_?.ToList();
                    isAtMaxPoints_ = pointsRetunred_?.Count >= _maxPointsPerQuery; // the condition to know if the coverage reaches the end of the data set to be selected
                    // A null page gives a null id. The lifted comparison below is then false, so
                    // the loop ends without adding anything.
                    var newlastDataId_ = (long?) pointsRetunred_?.Last()?[dataIdArrayIndex];
                    // Only a strictly increasing id is accepted. A repeated id ends paging, so the
                    // same page is never appended twice.
                    if (newlastDataId_ > lastDataId_)
                    {
                        // the lastDataId_ variable takes the incremental value of the latest received data in meta sub set (1500 data)
                        lastDataId_ = newlastDataId_.Value;
                        allPoints_?.AddRange(pointsRetunred_);
                    }
                    else
                    {
                        break;
                    }
                }
                catch
                {
                    // A failed query reports the limit as reached. Points gathered from earlier
                    // pages are still returned.
                    isAtMaxPoints_ = true;
                    break;
                }

                if (!isAtMaxPoints_)
                {
                    break;
                }
                currentNumQueries_++;
            }

            return new KeyValuePair<double[][], bool>(allPoints_?.ToArray(), isAtMaxPoints_);
        }

        private bool AssetTripsRequireRefresh(int assetId)
        {
            return _assetTrips == null || _assetTrips.Count == 0 || _assetTrips[0].AssetId != assetId ||
                   _assetTripsDateBoundsUtc == null || _assetTripsDateBoundsUtc.Count == 0;
        }

        private bool AssetDailyCoveragePointsRequireHardRefresh(int assetId) //hard refresh means replace the whole _assetDailyCoveragePoints list and update the _assetDailyCoverageAssetId
        {
            return _assetDailyCoverageAssetId != assetId || _assetDailyCoveragePoints == null || _assetDailyCoveragePoints.Count == 0;
        }

        /// <summary>
        /// The cached driver is taken from the first trip, so an empty cached list always counts as
        /// stale.
        /// </summary>
        private bool DriverTripsRequireRefresh(int driverId)
        {
            return _driverTrips == null || _driverTrips.Count == 0 || _driverTrips[0].DriverId != driverId;
        }
    }
}
