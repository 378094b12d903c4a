/*
 * Supplies WPF images from the application's pack resources, loading each one on first access and
 * sharing it afterwards. A resource that fails to load yields null, and both tray icons fall back
 * to the app icon when their own file cannot be loaded.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObmeZa.App.Services;

public static class BrandingAssets
{
   private const string Prefix = "pack://application:,,,/";

   /// <summary>
   /// Lazy's default thread-safe mode runs each load once. A null result is cached too, so a failed
   /// asset is not retried.
   /// </summary>
   private static readonly Lazy<ImageSource?> LazyLogo = new(() => TryLoad("Assets/logo.png"));
   private static readonly Lazy<ImageSource?> LazyShield = new(() => TryLoad("Assets/shield.png"));
   private static readonly Lazy<ImageSource?> LazyAppIcon = new(() => TryLoad("Assets/app.ico"));
   private static readonly Lazy<ImageSource?> LazyTrayConnected = new(() => TryLoad("Assets/tray-connected.ico"));
   private static readonly Lazy<ImageSource?> LazyTrayDisconnected = new(() => TryLoad("Assets/tray-disconnected.ico"));

   public static ImageSource? Logo => LazyLogo.Value;

   public static ImageSource? Shield => LazyShield.Value;

   public static ImageSource? AppIcon => LazyAppIcon.Value;

   public static ImageSource? TrayConnected => LazyTrayConnected.Value ?? LazyAppIcon.Value;

   public static ImageSource? TrayDisconnected => LazyTrayDisconnected.Value ?? LazyAppIcon.Value;

   private static ImageSource? TryLoad(string relativePath)
   {
      try
      {
         var image = new BitmapImage();
         image.BeginInit();
         image.UriSource = new Uri(Prefix + relativePath, UriKind.Absolute);
         // OnLoad decodes the whole image during EndInit, so nothing keeps the resource stream
         // open afterwards.
         image.CacheOption = BitmapCacheOption.OnLoad;
         image.EndInit();
         // A frozen image is immutable and can be shared across threads.
         image.Freeze();
         return image;
      }
      catch (Exception)
      {
         return null;
      }
   }
}
