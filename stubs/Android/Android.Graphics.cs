// Stand-in for Mono.Android's Android.Graphics: colours, bitmaps holding their pixels (PNG
// written by compressing, sizes read from PNG/JPEG headers when decoding), drawables loaded
// from Resources/drawable by their kind, shapes and layers keeping their settings. Nothing is
// rendered: drawing onto a canvas leaves the bitmap's pixels as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Android.StandIn;

namespace Android.Graphics
{
  /// <summary>
  /// Bitmap keeps either its pixels or the bytes of the file it was decoded from. Reading Pixels
  /// drops those bytes for good, so Compress then writes a new PNG. Crops, rotations and scalings
  /// copy the pixels when the bitmap has them; a bitmap that holds only a file keeps that file only
  /// when it is left unturned (or unscaled), and otherwise it becomes blank. Drawable.Load chooses
  /// a drawable's kind from its file or colour value.
  /// </summary>
  public struct Color
  {
    readonly int _argb;

    public Color(int argb) => _argb = argb;

    public Color(int r, int g, int b) : this(unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b)
    {
    }

    public byte A => (byte)(_argb >> 24);
    public byte R => (byte)(_argb >> 16);
    public byte G => (byte)(_argb >> 8);
    public byte B => (byte)_argb;

    public int ToArgb() => _argb;

    public static Color Rgb(int r, int g, int b) => new Color(r, g, b);

    /// <summary>
    /// Any hex string of up to 6 digits, with or without '#', becomes opaque, so "#FFF" gives
    /// 0xFF000FFF, and names such as "red" fail in Convert. Android accepts only "#RRGGBB",
    /// "#AARRGGBB" or a colour name, and throws IllegalArgumentException for anything else.
    /// </summary>
    public static Color ParseColor(string colorString)
    {
      var hex = colorString.TrimStart('#');
      var value = Convert.ToUInt32(hex, 16);
      return new Color(unchecked((int)(hex.Length <= 6 ? value | 0xFF000000 : value)));
    }

    public static Color Transparent => new Color(0);
    public static Color Black => new Color(0, 0, 0);
    public static Color White => new Color(255, 255, 255);
    public static Color Red => new Color(255, 0, 0);
    public static Color Gray => new Color(136, 136, 136);
    public static Color Orange => new Color(255, 165, 0);

    public static implicit operator int(Color color) => color._argb;

    public override string ToString() => "#" + ((uint)_argb).ToString("X8");
  }

  [Flags]
  public enum PaintFlags
  {
    UnderlineText = 8
  }

  public enum TypefaceStyle
  {
    Normal = 0,
    Bold = 1
  }

  public class Typeface : Java.Lang.Object
  {
    public static Typeface Default { get; } = new Typeface();
  }

  public class Paint : Java.Lang.Object
  {
    public Color Color { get; set; }
  }

  public class Rect : Java.Lang.Object
  {
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }

    public void Set(int left, int top, int right, int bottom)
    {
      Left = left;
      Top = top;
      Right = right;
      Bottom = bottom;
    }
  }

  public class Matrix : Java.Lang.Object
  {
    public float Rotation { get; private set; }

    /// <summary>
    /// Only an accumulated angle is kept, unlike Android's 3x3 matrix, which also composes scales,
    /// skews and translations.
    /// </summary>
    public bool PreRotate(float degrees)
    {
      Rotation = (Rotation + degrees) % 360;
      return true;
    }
  }

  public class Canvas : Java.Lang.Object
  {
    public Canvas(Bitmap bitmap) => Bitmap = bitmap;

    public Bitmap Bitmap { get; }
  }

  public class Bitmap : Java.Lang.Object
  {
    byte[] _encoded;
    int[] _pixels;

    internal Bitmap(int width, int height, int[] pixels = null, byte[] encoded = null)
    {
      if (width <= 0 || height <= 0)
        throw new ArgumentException("width and height must be > 0");
      Width = width;
      Height = height;
      _pixels = pixels;
      _encoded = encoded;
    }

    public int Width { get; }

    public int Height { get; }

    public bool IsRecycled { get; private set; }

    // What the picture shows, for the device's screen: the text of a generated icon.
    internal string Name { get; set; }

    // ARGB pixels, row by row; a picture decoded from a file keeps its file instead.
    internal int[] Pixels
    {
      get
      {
        _encoded = null;
        return _pixels ??= new int[Width * Height];
      }
    }

    public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height);

    /// <summary>
    /// Only the matrix's rotation is used, rounded to quarter turns, and filter is ignored. For
    /// example, 100 degrees rounds to one turn, so a 4x2 crop comes out 2x4. Android applies the
    /// whole matrix at any angle.
    /// </summary>
    public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
    {
      var turns = (int)Math.Round((m?.Rotation ?? 0) / 90) & 3;
      if (source._pixels == null)
        return turns % 2 == 0 ? new Bitmap(width, height, null, turns == 0 ? source._encoded : null) : new Bitmap(height, width);
      var w = turns % 2 == 0 ? width : height;
      var h = turns % 2 == 0 ? height : width;
      var pixels = new int[w * h];
      for (var row = 0; row < height; row++)
        for (var col = 0; col < width; col++)
        {
          var (tx, ty) = turns switch { 1 => (height - 1 - row, col), 2 => (width - 1 - col, height - 1 - row), 3 => (row, width - 1 - col), _ => (col, row) };
          pixels[ty * w + tx] = source._pixels[(y + row) * source.Width + x + col];
        }
      return new Bitmap(w, h, pixels);
    }

    /// <summary>
    /// This scales by nearest neighbour whatever filter says, and a bitmap holding only its file
    /// comes out blank, unlike Android, which resamples the real image (bilinearly when filter is
    /// set).
    /// </summary>
    public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
    {
      if (dstWidth == src.Width && dstHeight == src.Height)
        return new Bitmap(dstWidth, dstHeight, src._pixels, src._encoded);
      if (src._pixels == null)
        return new Bitmap(dstWidth, dstHeight);
      var pixels = new int[dstWidth * dstHeight];
      for (var row = 0; row < dstHeight; row++)
        for (var col = 0; col < dstWidth; col++)
          pixels[row * dstWidth + col] = src._pixels[row * src.Height / dstHeight * src.Width + col * src.Width / dstWidth];
      return new Bitmap(dstWidth, dstHeight, pixels);
    }

    /// <summary>
    /// This only sets the flag: the bitmap stays usable, where Android throws IllegalStateException
    /// when a recycled bitmap is compressed or read.
    /// </summary>
    public void Recycle() => IsRecycled = true;

    // Writes a PNG of the pixels (or the picture's own file when it was decoded and left as it was).
    public bool Compress(CompressFormat format, int quality, Stream stream)
    {
      if (_encoded != null)
      {
        stream.Write(_encoded);
        return true;
      }
      var raw = new MemoryStream();
      using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
      {
        var line = new byte[1 + Width * 4];
        for (var row = 0; row < Height; row++)
        {
          for (var col = 0; col < Width; col++)
          {
            var p = _pixels?[row * Width + col] ?? 0;
            (line[1 + col * 4], line[2 + col * 4], line[3 + col * 4], line[4 + col * 4]) = ((byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24));
          }
          zlib.Write(line);
        }
      }
      stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
      var header = new byte[13];
      WriteInt(header, 0, Width);
      WriteInt(header, 4, Height);
      header[8] = 8;
      header[9] = 6;
      Chunk(stream, "IHDR", header);
      Chunk(stream, "IDAT", raw.ToArray());
      Chunk(stream, "IEND", Array.Empty<byte>());
      return true;
    }

    static void WriteInt(byte[] buffer, int offset, int value)
    {
      buffer[offset] = (byte)(value >> 24);
      buffer[offset + 1] = (byte)(value >> 16);
      buffer[offset + 2] = (byte)(value >> 8);
      buffer[offset + 3] = (byte)value;
    }

    static void Chunk(Stream stream, string type, byte[] data)
    {
      var bytes = new byte[data.Length + 12];
      WriteInt(bytes, 0, data.Length);
      System.Text.Encoding.ASCII.GetBytes(type, 0, 4, bytes, 4);
      data.CopyTo(bytes, 8);
      uint crc = 0xFFFFFFFF;
      for (var i = 4; i < data.Length + 8; i++)
      {
        crc ^= bytes[i];
        for (var k = 0; k < 8; k++)
          crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
      }
      WriteInt(bytes, data.Length + 8, (int)~crc);
      stream.Write(bytes);
    }

    public enum CompressFormat
    {
      Jpeg,
      Png
    }

    public enum Config
    {
      Argb8888
    }
  }

  public static class BitmapFactory
  {
    public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? Decode(File.ReadAllBytes(pathName)) : null;

    public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => Decode(data.Skip(offset).Take(length).ToArray());

    // The picture's size from its PNG or JPEG header; null for anything else, as the framework answers.
    internal static Bitmap Decode(byte[] data)
    {
      var size = ImageSize(data);
      return size.Width > 0 && size.Height > 0 ? new Bitmap(size.Width, size.Height, null, data) : null;
    }

    internal static (int Width, int Height) ImageSize(byte[] data)
    {
      int Int(int at, int bytes) => Enumerable.Range(at, bytes).Aggregate(0, (v, i) => (v << 8) | data[i]);
      if (data.Length > 24 && data[0] == 137 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
        return (Int(16, 4), Int(20, 4));
      if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        return (0, 0);
      for (var at = 2; at + 9 < data.Length;)
      {
        if (data[at] != 0xFF)
          return (0, 0);
        var marker = data[at + 1];
        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
          return (Int(at + 7, 2), Int(at + 5, 2));
        at += 2 + Int(at + 2, 2);
      }
      return (0, 0);
    }
  }
}

namespace Android.Graphics.Drawables
{
  public class Drawable : Java.Lang.Object
  {
    // The resource this drawable was loaded from, e.g. "drawable/ic_arrow_back".
    public string Name { get; internal set; }

    public virtual int IntrinsicWidth { get; internal set; } = -1;

    public virtual int IntrinsicHeight { get; internal set; } = -1;

    public Rect Bounds { get; } = new Rect();

    public int Level { get; private set; }

    public int? Tint { get; internal set; }

    public void SetBounds(int left, int top, int right, int bottom) => Bounds.Set(left, top, right, bottom);

    public bool SetLevel(int level)
    {
      Level = level;
      return true;
    }

    public virtual void Draw(Canvas canvas)
    {
    }

    public Drawable Mutate() => this;

    internal Drawable Copy() => (Drawable)MemberwiseClone();

    public ConstantState GetConstantState() => new ConstantState(this);

    public void SetIntrinsicWidth(int width) => IntrinsicWidth = width;

    public void SetIntrinsicHeight(int height) => IntrinsicHeight = height;

    // A drawable resource by its file under Resources/drawable*: the XML's root names its kind.
    internal static Drawable Load(int resId)
    {
      var name = Phone.ResourceName(resId) ?? throw new Content.Res.Resources.NotFoundException($"Resource ID #0x{resId:x}");
      var file = Directory.GetDirectories(Phone.ResourcesFolder, "drawable*").Concat(Directory.GetDirectories(Phone.ResourcesFolder, "mipmap*"))
        .SelectMany(d => Directory.GetFiles(d, name.Split('/')[1] + ".*")).FirstOrDefault();
      Drawable drawable;
      if (file == null)
      {
        var value = Phone.StringValue("@" + name);
        drawable = value.StartsWith("#") ? new ColorDrawable(Color.ParseColor(value)) : throw new Content.Res.Resources.NotFoundException(name);
      }
      else if (file.EndsWith(".xml"))
      {
        var root = XElement.Load(file);
        int Dp(XElement e, string attr) => int.TryParse(new string(((string)e?.Attribute("{http://schemas.android.com/apk/res/android}" + attr) ?? "").TakeWhile(char.IsDigit).ToArray()), out var v) ? v : -1;
        drawable = root.Name.LocalName switch
        {
          "animation-list" => new AnimationDrawable(),
          "layer-list" => new LayerDrawable(Array.Empty<Drawable>()),
          "shape" => new GradientDrawable(),
          _ => new Drawable()
        };
        var size = root.Name.LocalName == "shape" ? root.Elements().FirstOrDefault(e => e.Name.LocalName == "size") : root;
        drawable.IntrinsicWidth = Dp(size, "width");
        drawable.IntrinsicHeight = Dp(size, "height");
      }
      else
      {
        var (width, height) = BitmapFactory.ImageSize(File.ReadAllBytes(file));
        drawable = new BitmapDrawable { IntrinsicWidth = width, IntrinsicHeight = height };
      }
      drawable.Name = name;
      return drawable;
    }
  }

  public class ConstantState : Java.Lang.Object
  {
    readonly Drawable _drawable;

    internal ConstantState(Drawable drawable) => _drawable = drawable;

    public Drawable NewDrawable() => _drawable.Copy();
  }

  public class BitmapDrawable : Drawable
  {
  }

  public class GradientDrawable : Drawable
  {
  }

  public class ColorDrawable : Drawable
  {
    public ColorDrawable(Color color) => Color = color;

    public Color Color { get; }
  }

  public class AnimationDrawable : Drawable
  {
    public bool IsRunning { get; private set; }

    public void Start() => IsRunning = true;

    public void Stop() => IsRunning = false;
  }

  public class RotateDrawable : Drawable
  {
    public Drawable Drawable { get; set; }

    // As Android's drawable wrappers: the size of the drawable it rotates.
    public override int IntrinsicWidth => Drawable?.IntrinsicWidth ?? -1;

    public override int IntrinsicHeight => Drawable?.IntrinsicHeight ?? -1;
  }

  public class ShapeDrawable : Drawable
  {
    public ShapeDrawable(Shapes.Shape shape) => Shape = shape;

    public Shapes.Shape Shape { get; }

    public Paint Paint { get; } = new Paint();
  }

  public class LayerDrawable : Drawable
  {
    readonly List<(Drawable Drawable, int Width, int Height, int Left, int Top, int Right, int Bottom)> _layers;

    public LayerDrawable(Drawable[] layers) => _layers = layers.Select(d => (d, -1, -1, 0, 0, 0, 0)).ToList();

    public int NumberOfLayers => _layers.Count;

    public override int IntrinsicWidth => _layers.Select(l => (l.Width < 0 ? l.Drawable.IntrinsicWidth : l.Width) + l.Left + l.Right).DefaultIfEmpty(-1).Max();

    public override int IntrinsicHeight => _layers.Select(l => (l.Height < 0 ? l.Drawable.IntrinsicHeight : l.Height) + l.Top + l.Bottom).DefaultIfEmpty(-1).Max();

    public int AddLayer(Drawable drawable)
    {
      _layers.Add((drawable, -1, -1, 0, 0, 0, 0));
      return _layers.Count - 1;
    }

    public void SetLayerSize(int index, int w, int h) => _layers[index] = (_layers[index].Drawable, w, h, _layers[index].Left, _layers[index].Top, _layers[index].Right, _layers[index].Bottom);

    public void SetLayerInset(int index, int l, int t, int r, int b) => _layers[index] = (_layers[index].Drawable, _layers[index].Width, _layers[index].Height, l, t, r, b);
  }
}

namespace Android.Graphics.Drawables.Shapes
{
  public class Shape : Java.Lang.Object
  {
  }

  public class RectShape : Shape
  {
  }

  public class OvalShape : Shape
  {
  }

  public class ArcShape : Shape
  {
    public ArcShape(float startAngle, float sweepAngle)
    {
      StartAngle = startAngle;
      SweepAngle = sweepAngle;
    }

    public float StartAngle { get; }

    public float SweepAngle { get; }
  }
}
