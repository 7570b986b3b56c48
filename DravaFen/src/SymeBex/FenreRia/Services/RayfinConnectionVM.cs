/*
 * Provides the command that hands a detected camera to the RTSP input. It checks licensing and
 * reachability, asks the camera control for its stream address, copies the address, name and IP
 * into the shared input view model, and then triggers that model's auto-detect connect.
 */
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Desktop.Messaging.Interfaces;
using DravaFen.Features.Rayfin;
using DravaFen.Services;
using SymeBex.FenreRia.ViewModels;
using System;
using System.Windows;

namespace SymeBex.FenreRia.Services;

public class RayfinConnectionVM
{
    private readonly RayfinRTSPInputVM inputVm;
    private readonly RayfinRentalAssets rayfinRentalAssets;
    private readonly IDialogService dialog;
    private RelayCommand<RayfinCameraControlVM>? connectCmd;

    public RayfinConnectionVM(
        RayfinRTSPInputVM inputVm,
        RayfinRentalAssets rayfinRentalAssets,
        IDialogService dialog)
    {
        this.inputVm = inputVm;
        this.rayfinRentalAssets = rayfinRentalAssets;
        this.dialog = dialog;
    }

    /// <summary>
    /// Created on first access and reused afterwards. Each check stops the command with a dialog on
    /// failure, except a null stream address, which returns silently and leaves inputVm untouched.
    /// </summary>
    public RelayCommand<RayfinCameraControlVM> ConnectCmd => connectCmd ??= new(
        async o => {
            // In rental-only mode, a camera not marked as a rental asset is refused before its
            // reachability is even considered.
            if (SKUService.AllowOnlyRentalAssets && !o.Camera.IsRentalAsset)
            {
                dialog.Show("Connection cannot be establish as Rayfin is unlicensed. Please contact support@vendor.example", "SoldeNia", MessageBoxButton.OK);
                return;
            }
            if (!o.Camera.IsConnectable)
            {
                dialog.Show("A network connection cannot be established to this Rayfin. Please contact support@vendor.example", "SoldeNia", MessageBoxButton.OK);
                return;
            }
            var rtspAddress = await o.GetRTSPAddress();
            if (rtspAddress is null)
                return;
            inputVm.RTSPAddress = rtspAddress.AbsoluteUri;
            inputVm.CameraName = o.Camera.CameraName;
            inputVm.IPAddress = o.Camera.IPAddress;
            // Autoconnect now! All relevant stuff should be filled in.
            inputVm.AutoDetectConnectCmd.Execute(null);
        });
}
