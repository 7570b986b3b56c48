/*
 * Keeps 36 lines of overlay text, numbered 0 to 35, in a character-generator object, with one
 * named text item per line. Callers set a single line with OverlayText or blank every line with
 * ClearOverlays. Both calls then push all 36 lines to the generator again. A line's existing item
 * is updated in place, and if that fails a new white text item is added at that line's vertical
 * offset.
 */
using MLCHARGENLib;
using DravaFen.API.Interfaces;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Drawing;

namespace DravaFen.Features.IntegrityElements
{
  public class IntegrityElementsOverlayer : IIntegrityElementsOverlayer
  {
    private const int MaxLine = 35;

    private const int LineHeight = 30;
    
    private readonly PreviewVM preview;

    private readonly CoMLCharGenClass overlay;

    public string[] OverlaysText { get; set; } = new string[MaxLine + 1];

    public IntegrityElementsOverlayer(
      PreviewVM preview,
      CoMLCharGenClass overlay)
    {
      this.preview = preview;
      this.overlay = overlay;
    }

    public void ClearOverlays()
    {
      for (int index = 0; index <= MaxLine; index++)
      {
        OverlaysText[index] = string.Empty;
      }

      UpdateOverlays();
    }

    public void OverlayText(int line, string text)
    {
      if (line < 0 || line > MaxLine)
      {
        throw new ArgumentOutOfRangeException();
      }

      OverlaysText[line] = text;

      UpdateOverlays();
    }

    private void UpdateOverlays()
    {
      // Every line is rewritten even when only one changed, so each call touches all 36 items.
      for (int index = 0; index <= MaxLine; index++)
      {
        string key = $"IEOverlays{index}";

        // Any exception while reading or writing the item under this key falls through to adding a
        // new item under the same key.
        try
        {
          overlay.TextGetProps(key, out CG_TEXT_PROPS props);

          props.bsTextString = OverlaysText[index];

          overlay.TextSetProps(key, ref props, 1, 0);
        }
        catch
        {
          int color = ColorTranslator.FromHtml("#FFFFFF").ToArgb();
          
          CG_TEXT_PROPS properties =
            new()
            {
              bsTextString = OverlaysText[index],
              nTextColor = color,
              nFontHeight = 14,
              nOutlineColor = 0,
              dblOutlineWidth = 2
            };
          
          overlay.AddNewTextItem(
            ref properties,
            0,
            index * LineHeight,
            0,
            1,
            ref key);
        }
      }
    }
  }
}
