/*
 * Declares a service class whose only member is an empty parameterless constructor.
 */
using GalaSoft.MvvmLight.Command;
using System.Windows;
using ToastNotifications.Messages;

namespace DravaFen.Features.MediaCaptureWizard
{
  public class MediaReviewService
  {
    public MediaReviewService()
    {

    }
  }
}
