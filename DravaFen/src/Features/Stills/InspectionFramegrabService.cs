/*
 * Exposes picture path settings and picture taking through IInspectionFramegrabService: the path
 * properties read and write PicturePathVM directly, picture calls go to PictureTakingVM, and its
 * FramegrabTaken event is re-raised with the same sender and argument.
 */
using DravaFen.API.Interfaces;
using System.IO;
using System.Threading.Tasks;
using System;

namespace DravaFen.Features.Stills;

public class InspectionFramegrabService : IInspectionFramegrabService
{
    private readonly PicturePathVM picturePath;
    private readonly PictureTakingVM pictureTakingVM;

    public InspectionFramegrabService(PicturePathVM picturePath, PictureTakingVM pictureTakingVM)
    {
        this.picturePath = picturePath;
        this.pictureTakingVM = pictureTakingVM;
        pictureTakingVM.FramegrabTaken += (s, e) => FramegrabTaken?.Invoke(s, e);
    }


    public event System.EventHandler<string> FramegrabTaken;

    public DirectoryInfo Directory { get => picturePath.BaseDirectory; set => picturePath.BaseDirectory = value; }
    public string DirectoryTemplate { get => picturePath.DirectoryTemplate; set => picturePath.DirectoryTemplate = value; }
    public string FilenameTemplate { get => picturePath.FilenameTemplate; set => picturePath.FilenameTemplate = value; }

    public string GetFileExtension()
    {
        return "jpg";
    }

    public string GetFullPathTemplate()
    {
        // Leading and trailing slashes are trimmed so a template is not taken as rooted, and null
        // parts become empty, which Path.Combine skips; for example C:\Pics, /day/ and shot give
        // C:\Pics\day\shot.
        return Path.Combine(Directory?.FullName ?? string.Empty, DirectoryTemplate?.Trim(new char[] { '/', '\\' }) ?? string.Empty, FilenameTemplate?.Trim(new char[] { '/', '\\' }) ?? string.Empty);
    }

    public async Task<bool> TakeFramegrabAsync()
    {
        // Any failure is reported as false rather than thrown; TakePicture, by contrast, lets
        // exceptions propagate.
        try
        {
            await pictureTakingVM.TakePictureAsync();
            return true;
        }
        catch(Exception ex)
        {
            return false;
        }
    }

    public async Task TakePicture(string path)
    {
        await pictureTakingVM.TakePictureAsync(path);
    }
}
