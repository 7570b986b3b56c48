/*
 * Bundles the grid feature's path settings, two recording view models, picture saving, the global
 * state listener and the mixer service into one object; the constructor only stores them, and each
 * is exposed read-only.
 */
using DravaFen.Features.Stills;
namespace DravaFen.Features.Grid;
public class GridService
{
    /// <summary>
    /// Both recording parameters have the type GridRecordingVM, so their order alone decides which
    /// becomes GridRecordingVM and which becomes ClipRecordingVM.
    /// </summary>
    public GridService(GridPathSourceVM gridPathSourceVM, GridRecordingVM gridRecordingVM, GridRecordingVM clipRecordingVM,
                        PictureSavingService pictureSavingService, GlobalStateListener globalStateListener,
                        GridMixerService gridMixerService)
    {
        PathSourceVM = gridPathSourceVM;
        GridRecordingVM = gridRecordingVM;
        ClipRecordingVM = clipRecordingVM;
        PictureSavingService = pictureSavingService;
        GlobalStateListener = globalStateListener;
        GridMixerService = gridMixerService;

    }
    public GlobalStateListener GlobalStateListener { get; }
    public GridMixerService GridMixerService { get; }
    public GridRecordingVM GridRecordingVM { get; }
    public GridRecordingVM ClipRecordingVM { get; }
    public GridPathSourceVM PathSourceVM { get; }
    public PictureSavingService PictureSavingService { get; }
}
