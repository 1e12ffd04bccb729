// Stand-in for the Play Services Maps binding (Android.Gms.Maps) and Maps Utils (clustering,
// IconGenerator): a map fragment handing over its GoogleMap on the main thread, and a map
// keeping its markers, polylines, camera and type, with marker and map clicks raised when the
// user taps them. Cluster managers keep their items and render each as a marker.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
  public interface IOnMapReadyCallback : Runtime.IJavaObject
  {
    void OnMapReady(GoogleMap googleMap);
  }

  public interface IOnMapsSdkInitializedCallback : Runtime.IJavaObject
  {
    void OnMapsSdkInitialized(MapsInitializer.Renderer renderer);
  }

  public static class MapsInitializer
  {
    public enum Renderer
    {
      Legacy,
      Latest
    }

    public static int Initialize(Context context, Renderer preferredRenderer, IOnMapsSdkInitializedCallback callback)
    {
      Phone.Post(() => callback?.OnMapsSdkInitialized(preferredRenderer));
      return 0;
    }
  }

  public class SupportMapFragment : AndroidX.Fragment.App.Fragment
  {
    public GoogleMap Map { get; } = new GoogleMap();

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new MapView(Activity, Map);

    public void GetMapAsync(IOnMapReadyCallback callback) => Phone.Post(() => callback.OnMapReady(Map));
  }

  // The map's view on screen.
  public class MapView : ViewGroup
  {
    public MapView(Context context, GoogleMap map) : base(context) => Map = map;

    public GoogleMap Map { get; }
  }

  public class CameraUpdate : Java.Lang.Object
  {
    internal CameraUpdate(Func<CameraPosition, CameraPosition> apply) => Apply = apply;

    internal Func<CameraPosition, CameraPosition> Apply { get; }
  }

  public static class CameraUpdateFactory
  {
    public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate(c => new CameraPosition(latLng, c.Zoom));

    public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate(c => new CameraPosition(latLng, zoom));

    // The bounds' centre, at the zoom that shows them on the device's screen.
    public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate(c =>
    {
      var span = Math.Max(bounds.Northeast.Latitude - bounds.Southwest.Latitude, bounds.Northeast.Longitude - bounds.Southwest.Longitude);
      // The padding argument is ignored here; the real update keeps that many pixels clear at the
      // map's edges.
      return new CameraPosition(bounds.Center, span <= 0 ? 21 : (float)Math.Min(21, Math.Log2(360 / span)));
    });
  }

  public class GoogleMap : Java.Lang.Object
  {
    public const int MapTypeNormal = 1;
    public const int MapTypeSatellite = 2;

    IOnMarkerClickListener _markerClick;
    IOnMapClickListener _mapClick;

    internal List<Marker> Markers { get; } = new List<Marker>();

    internal List<Polyline> Polylines { get; } = new List<Polyline>();

    public int MapType { get; set; } = MapTypeNormal;

    public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2);

    public Marker AddMarker(MarkerOptions options)
    {
      var marker = new Marker(this, options);
      Markers.Add(marker);
      return marker;
    }

    public Polyline AddPolyline(PolylineOptions options)
    {
      var polyline = new Polyline(this, options);
      Polylines.Add(polyline);
      return polyline;
    }

    public void MoveCamera(CameraUpdate update) => CameraPosition = update.Apply(CameraPosition);

    public void Clear()
    {
      Markers.Clear();
      Polylines.Clear();
    }

    /// <summary>
    /// Calls back on the next posted turn at once; the real SDK waits until the map has finished
    /// rendering.
    /// </summary>
    public void SetOnMapLoadedCallback(IOnMapLoadedCallback callback) => Phone.Post(() => callback?.OnMapLoaded());

    public void SetOnMarkerClickListener(IOnMarkerClickListener listener) => _markerClick = listener;

    public void SetOnMapClickListener(IOnMapClickListener listener) => _mapClick = listener;

    // A tap on a marker (or on the map away from markers).
    internal void TapMarker(Marker marker) => _markerClick?.OnMarkerClick(marker);

    internal void TapMap(LatLng point) => _mapClick?.OnMapClick(point);

    public interface IOnMapLoadedCallback : Runtime.IJavaObject
    {
      void OnMapLoaded();
    }

    public interface IOnMarkerClickListener : Runtime.IJavaObject
    {
      bool OnMarkerClick(Marker marker);
    }

    public interface IOnMapClickListener : Runtime.IJavaObject
    {
      void OnMapClick(LatLng point);
    }
  }
}

namespace Android.Gms.Maps.Model
{
  public class LatLng : Java.Lang.Object
  {
    public LatLng(double latitude, double longitude)
    {
      Latitude = latitude;
      Longitude = longitude;
    }

    public double Latitude { get; }

    public double Longitude { get; }

    public override string ToString() => FormattableString.Invariant($"{Latitude:0.######},{Longitude:0.######}");
  }

  public class CameraPosition : Java.Lang.Object
  {
    public CameraPosition(LatLng target, float zoom)
    {
      Target = target;
      Zoom = zoom;
    }

    public LatLng Target { get; }

    public float Zoom { get; }
  }

  public class LatLngBounds : Java.Lang.Object
  {
    public LatLngBounds(LatLng southwest, LatLng northeast)
    {
      Southwest = southwest;
      Northeast = northeast;
    }

    public LatLng Southwest { get; }

    public LatLng Northeast { get; }

    public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2, (Southwest.Longitude + Northeast.Longitude) / 2);

    public class Builder : Java.Lang.Object
    {
      readonly List<LatLng> _points = new List<LatLng>();

      public Builder Include(LatLng point)
      {
        _points.Add(point);
        return this;
      }

      public LatLngBounds Build() => _points.Count == 0
        ? throw new InvalidOperationException("no included points")
        : new LatLngBounds(new LatLng(_points.Min(p => p.Latitude), _points.Min(p => p.Longitude)), new LatLng(_points.Max(p => p.Latitude), _points.Max(p => p.Longitude)));
    }
  }

  public class BitmapDescriptor : Java.Lang.Object
  {
    internal BitmapDescriptor(string name, Bitmap bitmap)
    {
      Name = name;
      Bitmap = bitmap;
    }

    public string Name { get; }

    public Bitmap Bitmap { get; }
  }

  public static class BitmapDescriptorFactory
  {
    public static BitmapDescriptor FromBitmap(Bitmap image) => new BitmapDescriptor(image?.Name, image);
  }

  public class MarkerOptions : Java.Lang.Object
  {
    public LatLng Position { get; private set; }

    public string Title { get; private set; }

    public string Snippet { get; private set; }

    public BitmapDescriptor Icon { get; private set; }

    public float ZIndex { get; private set; }

    public MarkerOptions SetPosition(LatLng position)
    {
      Position = position;
      return this;
    }

    public MarkerOptions SetTitle(string title)
    {
      Title = title;
      return this;
    }

    public MarkerOptions SetSnippet(string snippet)
    {
      Snippet = snippet;
      return this;
    }

    public MarkerOptions SetIcon(BitmapDescriptor icon)
    {
      Icon = icon;
      return this;
    }

    /// <summary>
    /// Ignores both arguments; the real options store the icon's anchor point.
    /// </summary>
    public MarkerOptions Anchor(float u, float v) => this;

    public MarkerOptions InvokeZIndex(float zIndex)
    {
      ZIndex = zIndex;
      return this;
    }
  }

  public class Marker : Java.Lang.Object
  {
    static int _next;
    readonly GoogleMap _map;

    /// <summary>
    /// Copies position, title, snippet and icon only, so the options' ZIndex is dropped, unlike the
    /// real marker, which keeps it.
    /// </summary>
    internal Marker(GoogleMap map, MarkerOptions options)
    {
      _map = map;
      Id = "m" + _next++;
      Position = options.Position;
      Title = options.Title;
      Snippet = options.Snippet;
      Icon = options.Icon;
    }

    public string Id { get; }

    public LatLng Position { get; set; }

    public string Title { get; set; }

    public string Snippet { get; set; }

    public BitmapDescriptor Icon { get; private set; }

    public Java.Lang.Object Tag { get; set; }

    public void SetIcon(BitmapDescriptor icon) => Icon = icon;

    public void Remove() => _map.Markers.Remove(this);
  }

  public class PolylineOptions : Java.Lang.Object
  {
    public List<LatLng> Points { get; } = new List<LatLng>();

    public int Color { get; private set; }

    public float Width { get; private set; }

    public bool IsVisible { get; private set; } = true;

    public PolylineOptions Add(LatLng point)
    {
      Points.Add(point);
      return this;
    }

    public PolylineOptions InvokeColor(int color)
    {
      Color = color;
      return this;
    }

    public PolylineOptions InvokeWidth(float width)
    {
      Width = width;
      return this;
    }

    public PolylineOptions Visible(bool visible)
    {
      IsVisible = visible;
      return this;
    }
  }

  public class Polyline : Java.Lang.Object
  {
    readonly GoogleMap _map;

    /// <summary>
    /// Width from the options is not kept, unlike the real polyline, which exposes it.
    /// </summary>
    internal Polyline(GoogleMap map, PolylineOptions options)
    {
      _map = map;
      Points = options.Points.ToList();
      Color = options.Color;
      Visible = options.IsVisible;
    }

    public IList<LatLng> Points { get; }

    public int Color { get; }

    public bool Visible { get; set; }

    public void Remove() => _map.Polylines.Remove(this);
  }
}

namespace Com.Google.Maps.Android.Clustering
{
  public interface IClusterItem : global::Android.Runtime.IJavaObject
  {
    LatLng Position { get; }

    string Title { get; }

    string Snippet { get; }
  }

  public interface ICluster
  {
    ICollection<IClusterItem> Items { get; }

    int Size { get; }

    LatLng Position { get; }
  }

  // Keeps its items; clustering renders them (each as its own marker) when asked to.
  public class ClusterManager : Java.Lang.Object
  {
    readonly List<IClusterItem> _items = new List<IClusterItem>();

    public ClusterManager(Context context, global::Android.Gms.Maps.GoogleMap map) => Map = map;

    public global::Android.Gms.Maps.GoogleMap Map { get; }

    /// <summary>
    /// Null unless set, and then Cluster renders nothing; the real ClusterManager builds a
    /// DefaultClusterRenderer itself.
    /// </summary>
    public View.DefaultClusterRenderer Renderer { get; set; }

    public IReadOnlyList<IClusterItem> Items => _items;

    public bool AddItem(Java.Lang.Object item)
    {
      _items.Add((IClusterItem)item);
      return true;
    }

    public void ClearItems() => _items.Clear();

    public void Cluster() => Renderer?.Render(_items);
  }
}

namespace Com.Google.Maps.Android.Clustering.View
{
  public class DefaultClusterRenderer : Java.Lang.Object
  {
    readonly global::Android.Gms.Maps.GoogleMap _map;
    readonly List<Marker> _markers = new List<Marker>();

    public DefaultClusterRenderer(Context context, global::Android.Gms.Maps.GoogleMap map, ClusterManager clusterManager) => _map = map;

    protected virtual void OnBeforeClusterItemRendered(Java.Lang.Object item, MarkerOptions markerOptions)
    {
    }

    /// <summary>
    /// Never called here, since items are never grouped; the real renderer draws clusters, and its
    /// base version sets their icon.
    /// </summary>
    protected virtual void OnBeforeClusterRendered(ICluster cluster, MarkerOptions markerOptions)
    {
    }

    internal void Render(IEnumerable<IClusterItem> items)
    {
      _markers.ForEach(m => m.Remove());
      _markers.Clear();
      foreach (var item in items)
      {
        var options = new MarkerOptions().SetPosition(item.Position).SetTitle(item.Title).SetSnippet(item.Snippet);
        OnBeforeClusterItemRendered((Java.Lang.Object)item, options);
        var marker = _map.AddMarker(options);
        marker.Tag = (Java.Lang.Object)item;
        _markers.Add(marker);
      }
    }
  }
}

namespace Com.Google.Maps.Android.UI
{
  // Makes a marker icon from a content view: a bitmap of the view's size.
  public class IconGenerator : Java.Lang.Object
  {
    global::Android.Views.View _content;

    public IconGenerator(Context context)
    {
    }

    public void SetContentView(global::Android.Views.View contentView) => _content = contentView;

    /// <summary>
    /// Empty here; the real generator draws the drawable behind the content.
    /// </summary>
    public void SetBackground(Drawable background)
    {
    }

    /// <summary>
    /// The text argument is ignored and the bitmap is always 48 by 48; the real generator can show
    /// the text and measures its content for the size.
    /// </summary>
    public Bitmap MakeIcon(string text) => new Bitmap(48, 48) { Name = string.Join(" ", Texts(_content).Where(t => t != "")) };

    static IEnumerable<string> Texts(global::Android.Views.View view) => view is global::Android.Widget.TextView text
      ? new[] { text.Text }
      : view is ViewGroup group ? Enumerable.Range(0, group.ChildCount).SelectMany(i => Texts(group.GetChildAt(i))) : Enumerable.Empty<string>();
  }
}
