/*
 * Maps keyboard events to camera actions. Pressing an arrow key starts pan or tilt movement
 * through the pan/tilt view model, and releasing any arrow sends a stop. Lens zoom and focus
 * requests and picture taking fire on key release, so each tap sends one request. Both commands
 * mark every key event as handled, including keys with no mapping.
 */
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using DravaFen.Features.Stills;
using System;
using System.Windows.Input;

namespace DravaFen.Features.Rayfin;

public class HotKeyService
{
    public HotKeyService(RestHelper restHelper, PanAndTiltVM panTilt, DravaFen.Features.Stills.PictureTakingVM pictureTakingVM)
    {
        this.restHelper = restHelper;
        this.panTilt = panTilt;
        this.pictureTakingVM = pictureTakingVM;
    }

    [JsonIgnore]
    public RelayCommand<KeyEventArgs> HotKeyDownCmd => hotKeyDownCmd ?? (hotKeyDownCmd = new RelayCommand<KeyEventArgs>((k) =>
    {
        // Setting Handled stops the key event from routing on to other handlers, such as those of
        // focused controls.
        k.Handled = true;
        var key = k.Key;
        KeyDownToCommand(key);
    }));

    [JsonIgnore]
    public RelayCommand<KeyEventArgs> HotKeyUpCmd => hotKeyUpCmd ?? (hotKeyUpCmd = new RelayCommand<KeyEventArgs>((k) =>
    {
        k.Handled = true;
        var key = k.Key;
        KeyUpToCommand(key);
    }));

    readonly RestHelper restHelper;
    private readonly PanAndTiltVM panTilt;
    private readonly PictureTakingVM pictureTakingVM;
    RelayCommand<KeyEventArgs> hotKeyDownCmd;
    RelayCommand<KeyEventArgs> hotKeyUpCmd;

    /// <summary>
    /// WPF repeats KeyDown while a key is held, so the move call is made again on each repeat until
    /// the KeyUp stop request.
    /// </summary>
    async void KeyDownToCommand(Key key)
    {
        switch (key)
        {
            case Key.Left:
                panTilt.MoveLeft(); break;
            case Key.Right:
                panTilt.MoveRight(); break;
            case Key.Up:
                panTilt.MoveUp(); break;
            case Key.Down:
                panTilt.MoveDown(); break;
        }
    }

    async void KeyUpToCommand(Key key)
    {
        switch (key)
        {
            case Key.A:
                await restHelper.RestGetAsync<float>("lens/zoom/in"); break;
            case Key.Z:
                await restHelper.RestGetAsync<float>("lens/zoom/out"); break;
            case Key.S:
                await restHelper.RestGetAsync<float>("lens/focus/near"); break;
            case Key.X:
                await restHelper.RestGetAsync<float>("lens/focus/far"); break;
            case Key.Q:
                await restHelper.RestGetAsync<float>("lens/focus/toggle"); break;
            case Key.Left:
            case Key.Up:
            case Key.Right:
            case Key.Down:
                // All four arrows send the same stop request on release, whichever direction was
                // started.
                await restHelper.RestGetAsync("pantilt/stop"); break;
            case Key.Space:
                await pictureTakingVM.TakePictureAsync();
                break;
        }
    }
}
