/*
 * Shows the directory and/or file name of the last file written by the file writer. The text is
 * redrawn whenever the writer reports a new file or ShowFile/ShowPath changes. The constructor
 * calls the handler once so the current state shows at once.
 */
namespace SymeBex.Overlay.ViewModels.Overlays
{
  using SymeBex.Interfaces;
  using SymeBex.Overlay.Attributes;
  using SymeBex.Settings;
  using SymeBex.Settings.Interfaces;
  using SymeBex.ViewModels;
  using System;
  using System.IO;

  public class FileNameVM : TextVM
  {
    private const string fileNotSetString = "File Not Set";
    private const string errorString = "Error: Invalid File Path";
    private readonly IFileWriter fileWriter;
    private bool showFile = true;
    private bool showPath;

    public FileNameVM(string id, ISettingsService settings, IFileWriter fileWriter, IDispatcher dispatcher)
      : base(id, settings, dispatcher)
    {
      this.fileWriter = fileWriter;
      fileWriter.LastWrittenFileChanged += FileWriter_LastWrittenFileChanged;
      // Draws the initial text from whatever file the writer already holds.
      FileWriter_LastWrittenFileChanged(this, fileWriter?.LastWrittenFile);
    }

    [Savable]
    public bool ShowFile
    {
      get => showFile;
      set
      {
        if (Set("ShowFile", ref showFile, value))
          FileWriter_LastWrittenFileChanged(fileWriter, fileWriter.LastWrittenFile);
      }
    }

    [Savable]
    public bool ShowPath
    {
      get => showPath;
      set
      {
        if (Set("ShowPath", ref showPath, value))
          FileWriter_LastWrittenFileChanged(fileWriter, fileWriter.LastWrittenFile);
      }
    }

    [OverlayPropertyType(Enums.OverlayPropertyTypes.Text)]
    public string TextOverlay
    {
      get => textOverlay;
      set => Set("TextOverlay", ref textOverlay, value);
    }

    private void FileWriter_LastWrittenFileChanged(object sender, string e)
    {
      // A null or blank path shows "File Not Set" and stops there.
      if (string.IsNullOrWhiteSpace(e))
      {
        TextOverlay = fileNotSetString;
        return;
      }
      else if (!Uri.IsWellFormedUriString(e, UriKind.RelativeOrAbsolute))
        TextOverlay = errorString;
      var str = string.Empty;
      // For "C:\out\a.txt", ShowPath alone gives "C:\out\" and both flags give "C:\out\a.txt".
      // With neither flag set, the text is empty.
      if (ShowPath)
      {
        str += Path.GetDirectoryName(e);
        str += "\\";
      }
      if (ShowFile)
        str += Path.GetFileName(e);
      TextOverlay = str;
    }
  }
}
