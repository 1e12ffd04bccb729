using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Providers;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils.Http;
using DrataNix.Mobile.Storage;
using DrataNixApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using SQLite;
using Unity;
using Unity.Lifetime;

namespace DrataNix.Mobile.Tests
{
  // The DrataNix API server stand-in, in this process on a free port of 127.0.0.1, from the default seed.
  public sealed class TestServer : IDisposable
  {
    public StringWriter Console { get; } = new StringWriter();
    public WebApplication App { get; }
    // The phone's storage: a Device made again on the same server is the app restarted.
    public string PhoneFolder { get; } = Directory.CreateTempSubdirectory("dratanix-core").FullName;

    public TestServer()
    {
      // Port 0 lets the system pick a free port; Address reads the one bound. The writer is
      // synchronized because server threads log at once.
      App = DrataNixApiServer.Create("http://127.0.0.1:0", null, TextWriter.Synchronized(Console));
      App.Start();
    }

    public string Address => DrataNixApiServer.BoundAddress(App);
    public State State => DrataNixApiServer.StateOf(App);

    // Changes the server's data as its own handlers do: under the state's lock.
    public void Change(Action<State> change)
    {
      // The same lock the handlers take, so a change never interleaves with a request.
      lock (State)
        change(State);
    }

    public void Dispose()
    {
      // The server is stopped before its phone folder is deleted.
      App.DisposeAsync().AsTask().Wait();
      Directory.Delete(PhoneFolder, true);
    }
  }

  // A phone: Core's providers and services joined as Infrastructure/Unity.cs joins them (storage
  // clients and providers one per container, services per resolve), on the SQLite file of the phone folder,
  // with its settings pointing at the test server; the steps SharedUi takes are its methods.
  public sealed class Device : ILogger, IConfigurationHelper, IConfigurationClient
  {
    readonly UnityContainer _container = new UnityContainer();
    readonly string _discoveryUrl;
    readonly string _geocodingUrl;
    readonly string _folder;

    public Device(TestServer server)
    {
      _discoveryUrl = server.Address + "/regions";
      _geocodingUrl = server.Address + "/geocode/json?address=";
      _folder = server.PhoneFolder;
      // The second argument makes sqlite-net store DateTime values as ticks.
      _container.RegisterInstance(new SQLiteConnection(GetDatabasePath("DrataNixDatabase.db3"), true));
      _container.RegisterInstance<ILogger>(this);
      _container.RegisterInstance<IConfigurationHelper>(this);
      _container.RegisterInstance<IConfigurationClient>(this);
      _container.RegisterInstance(new ResilientHttpClientFactory().CreateResilientHttpClient($"TGMobile/{AppVersion} (Android)"));
      foreach (var type in typeof(StringClient).Assembly.GetTypes().Concat(typeof(UserProvider).Assembly.GetTypes()))
      {
        // A class is registered only under an interface named "I" plus its own name. Services get
        // a new instance per resolve; every other type is one per container.
        var contract = type.IsClass ? type.GetInterface("I" + type.Name) : null;
        if (contract != null && type.Name.EndsWith("Service"))
          _container.RegisterType(contract, type);
        else if (contract != null)
          _container.RegisterType(contract, type, new ContainerControlledLifetimeManager());
      }
    }

    public T Get<T>() => _container.Resolve<T>();

    public void Use<T>(T instance) => _container.RegisterInstance(instance);

    // SharedUi.StartApplication: the region list, then the stored session.
    public void Start()
    {
      Get<IUserProvider>().SetLatestApiList(Get<IApiProvider>().EnsureValidForXMinutes(30, PartnerId));
      Get<IUserProvider>().Initialise(null, null, true);
    }

    // SharedUi.AuthenticateUser: what each region answered.
    public Dictionary<ApiDetail, AuthenticateResponse> LogIn(string email, string password, string otp = null)
    {
      Get<IUserProvider>().Authenticate("test phone", email, password, otp, AppVersion, Get<IApiProvider>().CurrentApiUrl).Wait();
      return Get<IApiProvider>().UserApisAndTokens;
    }

    // SharedUi.LoadSelectedApi, then SelectOrganisation when one is named.
    public void Choose(string region, int organisationId = 0)
    {
      // First throws when the region is not among those that answered.
      var (api, token) = Get<IApiProvider>().UserApisAndTokens.First(a => a.Key.Name == region);
      Get<IApiProvider>().CurrentApi = api;
      Get<IUserProvider>().Initialise(token.AccessToken, token.TrustedDeviceToken);
      // 0 means no organisation is chosen.
      if (organisationId > 0)
        Get<IOrganisationProvider>().SetCurrentOrganisation(Get<IOrganisationProvider>().LoadAllWithAssets().First(o => o.Id == organisationId));
    }

    public Device SignIn(string email, string password, int organisationId = 1)
    {
      Start();
      LogIn(email, password);
      Choose("Europe", organisationId);
      return this;
    }

    public void LogEvent(string message) { }
    public void LogError(Exception ex, Dictionary<string, string> sundryData = null) { }

    /// <summary>
    /// Any other setting is null.
    /// </summary>
    public string GetValue(string name) => name == "ApiDiscoveryUrl" ? _discoveryUrl : name == "GeocodingUrl" ? _geocodingUrl : null;
    public string GetDatabasePath(string databaseName) => Path.Combine(_folder, databaseName);

    public int? PartnerId => null;
    public string AppCenterSecret => null;
    public string AppPackageName => "com.dratanix.mobile";
    public string AppVersion => "1.0";
  }
}
