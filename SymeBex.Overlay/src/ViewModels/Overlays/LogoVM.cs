/*
 * Image overlay whose LogoPath setter resets the layout and loads the picture to read its pixel
 * size. Scale, a percentage, derives OverlayWidth/OverlayHeight from that native size. ToString
 * emits an img tag with those sizes and the path. Position and transparency live in child
 * components added to Components.
 */
namespace SymeBex.Overlay.ViewModels.Overlays
{
  using GalaSoft.MvvmLight.CommandWpf;
  using SymeBex.Interfaces;
  using SymeBex.Overlay.Attributes;
  using SymeBex.Settings;
  using SymeBex.Settings.Interfaces;
  using System;
  using System.Drawing;
  using System.IO;

  public class LogoVM : BaseOverlayVM
  {
    private int height;
    private string logoPath = string.Empty;
    private string logoName;
    private RelayCommand openFileCmd;
    private int overlayHeight;
    private int overlayWidth;
    private int scale = 100;
    /// <summary>
    /// Native pixel size of the last image read. The overlay sizes are this scaled by Scale.
    /// </summary>
    private int width;

    public LogoVM(string id, ISettingsService settings, IDispatcher dispatcher)
      : base(id, settings, dispatcher)
    {
      Components.Add(Position = new PositionVM(SettingsID, settings, dispatcher));
      Components.Add(Transparency = new TransparencyVM(SettingsID, settings, dispatcher));
    }

    public string LogoName
    {
      get => logoName;
      set => Set("LogoName", ref logoName, value);
    }

    [Savable]
    [OverlayPropertyType(Enums.OverlayPropertyTypes.Logo)]
    public string LogoPath
    {
      get => logoPath;
      set
      {
        // Reset puts Scale back to 100 and resets position and transparency before the new image's
        // size is read.
        Set("LogoPath", ref logoPath, value);
        Reset();
        AddLogo(value);
      }
    }

    public RelayCommand OpenFileCmd => openFileCmd ?? (openFileCmd = new RelayCommand(() =>
          {
            var d = new System.Windows.Forms.OpenFileDialog
            {
              Filter = "Image files (*.png;*.jpeg;*.jpg;*.bmp;*.gif)|*.png;*.jpeg;*.jpg;*.bmp;*.gif"
            };
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
              LogoPath = d.FileName;
          }));

    [OverlayPropertyType(Enums.OverlayPropertyTypes.Height)]
    public int OverlayHeight
    {
      get => overlayHeight;
      set => Set("OverlayHeight", ref overlayHeight, value);
    }

    [OverlayPropertyType(Enums.OverlayPropertyTypes.Width)]
    public int OverlayWidth
    {
      get => overlayWidth;
      set => Set("OverlayWidth", ref overlayWidth, value);
    }

    public PositionVM Position { get; }

    [Savable]
    public int Scale
    {
      get => scale;
      set
      {
        if (Set("Scale", ref scale, value))
        {
          // With Scale 50 and a 333-pixel-high image, 0.5 × 333 = 166.5, which Math.Round's
          // default to-even rounding makes 166.
          var normScale = Convert.ToDouble(value) / 100.0;
          OverlayWidth = (int)Math.Round(normScale * width);
          OverlayHeight = (int)Math.Round(normScale * height);
        }
      }
    }

    public TransparencyVM Transparency { get; }

    public bool AddLogo(string path)
    {
      // An empty path is rejected at once. File.Exists returns false for null or missing files, so
      // those also give false.
      if (path == string.Empty)
        return false;
      if (File.Exists(path))
      {
        // If Scale is already 100 this changes nothing. The overlay sizes are set directly from
        // the bitmap below.
        Scale = 100;
        try
        {
          using var bmp = new Bitmap(path);
          width = bmp.Width;
          OverlayWidth = width;
          height = bmp.Height;
          OverlayHeight = height;
        }
        catch { }
        LogoName = new FileInfo(path).Name;
        return true;
      }
      return false;
    }

    public override object GetPropertyObject()
    {
      return new { LogoPath, OverlayHeight, OverlayWidth };
    }

    public override void Reset()
    {
      Position.Reset();
      Transparency.Reset();
      Scale = 100;
      base.Reset();
    }

    public override string ToString()
    {
      // The width, height and path are placed into the tag. The other attributes are fixed.
      return "<img show='yes' in='2' out='20' width='" + overlayWidth.ToString() + "' height ='" + overlayHeight.ToString() + "' scale='fit-ar' path='" + LogoPath + "'/>";
    }
  }
}
