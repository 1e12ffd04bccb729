/*
 * Keeps the list of selectable API endpoints and the chosen endpoint, backed by string storage so
 * both survive restarts. The list lives in _apiDetails and is guarded by _queryLock. It is
 * refetched from IApiService when it is missing, empty, forced or older than ApiListRefresh;
 * UpdateRequired makes that decision and SetLastApiEndpoints writes memory and storage together.
 * The synchronous and async getters, EnsureValidForXMinutes and ListIsFresh all read through that
 * check, while each assignment to CurrentApi is persisted through SetLastApi. The constructor
 * restores both values from storage before any other call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Core.Providers
{
    public class ApiProvider : BaseProvider, IApiProvider
    {
        private readonly IApiService _apiService;
        private readonly IStringClient _stringClient;
        private readonly ReaderWriterLockSlim _queryLock;
        /// <summary>
        /// Refresh period in seconds: 15 × 24 × 60 × 60 = 1,296,000, which is 15 days, compared
        /// against the list's age in UpdateRequired.
        /// </summary>
        private const int ApiListRefresh = 15 * 24 * 60 * 60;
        /// <summary>
        /// Restored from storage in the constructor, so it is null when nothing was saved or the
        /// saved JSON is unreadable; CurrentApiUrl uses ?. for that case.
        /// </summary>
        private ApiDetail _currentApi;
        /// <summary>
        /// Endpoint list shared by all readers; read and replaced under _queryLock everywhere
        /// except InvalidateEndpointList. It is null after a failed constructor load.
        /// </summary>
        private ApiDetailList _apiDetails;

        /// <summary>
        /// Set by each fetch attempt in the sync and async getters: true when the service call
        /// threw and the cached list was returned instead.
        /// </summary>
        public bool LastUpdateFailed { get; private set; }

        public string CurrentApiUrl => CurrentApi?.Url;

        public ApiDetail CurrentApi
        {
            get => _currentApi;
            set
            {
                // Storage is written before the field, and a null value saves null, clearing the
                // stored choice as well as the in-memory one.
                SetLastApi(value);
                _currentApi = value;
            }
        }

        /// <summary>
        /// Builds a new instance on every read; the synchronous refresh appends it to each
        /// successfully fetched list.
        /// </summary>
        public ApiDetail QaApi => new ApiDetail
        {
            Code = "DMQA01",
            IsDefault = false,
            Name = "QA",
            Url = "https://api-qa.fleetplatform.example/"
        };

        public Dictionary<ApiDetail, AuthenticateResponse> UserApisAndTokens { get; set; }

        public ApiProvider(IApiService apiService, IStringClient stringClient, ILogger logger) : base(logger)
        {
            _currentApi = new ApiDetail();
            UserApisAndTokens = new Dictionary<ApiDetail, AuthenticateResponse>();
            _apiDetails = new ApiDetailList();
            _apiService = apiService;
            _stringClient = stringClient;
            _queryLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

            // The write lock covers both storage reads so no reader sees the fields half restored;
            // the lock uses NoRecursion, so nothing called here may take it again.
            _queryLock.EnterWriteLock();

            _currentApi = GetLastApi();
            try
            {
                _apiDetails = GetLastApiEndpoints();
            }
            catch
            {
                // A storage failure leaves the list null, which UpdateRequired treats as needing a
                // refresh on first use.
                _apiDetails = null;
            }
            finally
            {
                _queryLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Double-checked refresh: the upgradeable read lock lets only one caller at a time into
        /// the check, and the check is repeated under the write lock before fetching. If the fetch
        /// throws, the cached list (possibly null) is returned and LastUpdateFailed is set.
        /// </summary>
        public IList<ApiDetail> GetPossibleApiEndpoints(int? partnerId = null, bool forceRefresh = false)
        {
            _queryLock.EnterUpgradeableReadLock();
            try
            {
                if (UpdateRequired(forceRefresh))
                {
                    _queryLock.EnterWriteLock();
                    try
                    {
                        if (UpdateRequired(forceRefresh))
                        {
                            ApiDetail[] results;
                            try
                            {
                                var list = _apiService.GetApiDetails(partnerId).ToList();
                                LastUpdateFailed = false;
                                list.Add(QaApi);
                                results = list.ToArray();
                            }
                            catch
                            {
                                LastUpdateFailed = true;
                                // Returning inside the try still runs both finally blocks, so the
                                // write and upgradeable locks are released.
                                return _apiDetails?.ApiDetails;
                            }

                            if (results != null && results.Length > 0)
                            {
                                results = results.OrderBy(api => api.Name).ToArray();
                                var lastApiEndpoints = new ApiDetailList
                                {
                                    LastLoadUtc = DateTime.UtcNow,
                                    ApiDetails = results
                                };
                                SetLastApiEndpoints(lastApiEndpoints);
                            }
                            else
                            {
                                // something went wrong while querying for endpoints, set list to have a minimum time that has passed
                                var lastApiEndpoints = new ApiDetailList()
                                {
                                    LastLoadUtc = DateTime.MinValue,
                                    ApiDetails = new ApiDetail[0]
                                };
                                // SetLastApiEndpoints ignores an empty list: _apiDetails stays as
                                // it was and null is saved, clearing the stored copy.
                                SetLastApiEndpoints(lastApiEndpoints);
                            }
                        }
                    }
                    finally
                    {
                        _queryLock.ExitWriteLock();
                    }
                }

                return _apiDetails?.ApiDetails;
            }
            finally
            {
                _queryLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Ensures the list will still count as fresh for the given number of minutes. The read
        /// lock is released before GetPossibleApiEndpoints is called, because that method takes the
        /// lock itself and recursion is not allowed. When the window check was true, LastLoadUtc is
        /// then set to now minus minutes. The lock is dropped between these steps, so they are not
        /// one atomic operation.
        /// </summary>
        public IList<ApiDetail> EnsureValidForXMinutes(int minutes, int? partnerId = null)
        {
            bool shouldUpdateTs = false;
            _queryLock.EnterReadLock();
            try
            {
                shouldUpdateTs = UpdateRequired(false, minutes);
            }
            finally
            {
                _queryLock.ExitReadLock();
            }

            var results = GetPossibleApiEndpoints(partnerId);

            if (shouldUpdateTs)
            {
                _queryLock.EnterWriteLock();
                try
                {
                    if (_apiDetails != null)
                    {
                        // With minutes = 30 the list now looks 30 minutes old, so a repeat call
                        // computes 1,800 + 1,800 = 3,600 seconds, well under 1,296,000.
                        _apiDetails.LastLoadUtc = DateTime.UtcNow.AddMinutes(-minutes);
                    }
                }
                finally
                {
                    _queryLock.ExitWriteLock();
                }
            }

            return results;
        }

        public bool ListIsFresh()
        {
            _queryLock.EnterReadLock();
            try
            {
                return !UpdateRequired(false);
            }
            finally
            {
                _queryLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Async variant. ReaderWriterLockSlim is tied to the thread that entered it, so no lock is
        /// held across the await; the check, the store and the final read each take the lock
        /// separately. Two concurrent callers can therefore both fetch, and the later one
        /// overwrites the earlier. Unlike the synchronous path, no QA entry is appended.
        /// </summary>
        public async Task<IList<ApiDetail>> GetPossibleApiEndpointsAsync(int? partnerId = null, bool forceRefresh = false)
        {
            bool updateRequired;
            _queryLock.EnterReadLock();
            try
            {
                updateRequired = UpdateRequired(forceRefresh);
            }
            finally
            {
                _queryLock.ExitReadLock();
            }

            if (updateRequired)
            {
                ApiDetail[] results;
                try
                {
                    results = await _apiService.GetApiDetailsAsync(partnerId);
                    LastUpdateFailed = false;
                }
                catch (Exception)
                {
                    LastUpdateFailed = true;
                    return _apiDetails?.ApiDetails;
                }

                _queryLock.EnterWriteLock();
                try
                {
                    if (results != null && results.Length > 0)
                    {
                        results = results.OrderBy(api => api.Name).ToArray();
                        var lastApiEndpoints = new ApiDetailList
                        {
                            LastLoadUtc = DateTime.UtcNow,
                            ApiDetails = results
                        };
                        SetLastApiEndpoints(lastApiEndpoints);
                    }
                    else
                    {
                        // something went wrong while querying for endpoints, set list to have a minimum time that has passed
                        var lastApiEndpoints = new ApiDetailList()
                        {
                            LastLoadUtc = DateTime.MinValue,
                            ApiDetails = new ApiDetail[0]
                        };
                        SetLastApiEndpoints(lastApiEndpoints);
                    }
                }
                finally
                {
                    _queryLock.ExitWriteLock();
                }
            }

            _queryLock.EnterReadLock();
            try
            {
                return _apiDetails?.ApiDetails;
            }
            finally
            {
                _queryLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Marks the stored list as expired by stamping DateTime.MinValue; SetLastApiEndpoints also
        /// installs that copy as _apiDetails, so the next UpdateRequired returns true. It runs
        /// without taking _queryLock and does nothing when storage holds no list or an empty one.
        /// </summary>
        public void InvalidateEndpointList()
        {
            var lastApiEndpoints = GetLastApiEndpoints();
            if (lastApiEndpoints == null || lastApiEndpoints.ApiDetails.Length == 0)
            {
                return;
            }

            lastApiEndpoints.LastLoadUtc = DateTime.MinValue;
            SetLastApiEndpoints(lastApiEndpoints);
        }

        /// <summary>
        /// Returns null when storage is empty or its JSON can't be parsed, instead of throwing for
        /// bad content.
        /// </summary>
        public ApiDetailList GetLastApiEndpoints()
        {
            var response = _stringClient.Load(StorageKeys.ApiEndpoints);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<ApiDetailList>(response);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The caller must hold _queryLock. additionalMinutes widens the age test: for a list
        /// loaded 14 days 23.5 hours ago (1,294,200 s) with 60 minutes, 1,294,200 + 3,600 &gt;
        /// 1,296,000, so it already counts as stale.
        /// </summary>
        private bool UpdateRequired(bool forceRefresh, int additionalMinutes = 0)
        {
            if (forceRefresh || _apiDetails?.ApiDetails == null || _apiDetails.ApiDetails.Length == 0)
            {
                return true;
            }

            return (DateTime.UtcNow - _apiDetails.LastLoadUtc).TotalSeconds + 60 * additionalMinutes > ApiListRefresh;
        }

        private void SetLastApiEndpoints(ApiDetailList value)
        {
            string valueToSave = null;
            // Only a non-empty list replaces the cache; anything else saves null, which removes
            // the stored list while memory keeps the old one.
            if (value?.ApiDetails != null && value.ApiDetails.Length > 0)
            {
                _apiDetails = value;
                valueToSave = JsonConvert.SerializeObject(value);
            }

            _stringClient.Save(StorageKeys.ApiEndpoints, valueToSave);
        }

        private ApiDetail GetLastApi()
        {
            var response = _stringClient.Load(StorageKeys.LastApi);
            if (string.IsNullOrEmpty(response))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<ApiDetail>(response);
            }
            catch
            {
                return null;
            }
        }

        private void SetLastApi(ApiDetail value)
        {
            string valueToSave = null;
            if (value != null)
            {
                valueToSave = JsonConvert.SerializeObject(value);
            }

            _stringClient.Save(StorageKeys.LastApi, valueToSave);
        }
    }
}
