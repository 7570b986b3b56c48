/*
 * Exposes a local HTTP GET route that runs a hidden "adb disconnect" for the address given in the
 * URL.
 */
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using SymeBex.Helpers;
using System.Text.RegularExpressions;

namespace DravaFen.Features.LocalAPI
{
  internal class AdbController : WebApiController
  {
    [Route(EmbedIO.HttpVerbs.Get, "/kill/{ip}")]
    public void Kill(string ip)
    {
      // Only non-blank values made of letters, digits, dots, colons, square brackets and hyphens
      // reach adb. Any other value returns silently.
      if (string.IsNullOrWhiteSpace(ip) ||
        !Regex.IsMatch(ip, @"^[A-Za-z0-9.:\[\]\-]+$"))
      {
        return;
      }

      _ = SystemCommandHelper.RunProcessHidden("adb", $"disconnect {ip}");
    }
  }
}
