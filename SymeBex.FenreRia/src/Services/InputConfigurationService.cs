/*
 * Probes the video capture devices reported by FenreRiaSource on a pool thread. For each accepted
 * device it records the inputs and their supported format strings as a CaptureCardDescription
 * entry. StartAsync fills the list and then closes the source object. Configurations exposes the
 * accumulated list, which is appended to on each call and never cleared.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SoldeNia.Core.Models;
using SymeBex.FenreRia.Extensions;
using SymeBex.FenreRia.Models;


namespace SymeBex.FenreRia.Services
{
    public class InputConfigurationService
    {
        private readonly List<CaptureCardDescription> configurations = new List<CaptureCardDescription>();
        private readonly FenreRiaSource livesource = new FenreRiaSource();

        public IEnumerable<CaptureCardDescription> Configurations => this.configurations;

        public async Task StartAsync()
        {
            await Task.Run(() =>
            {
                this.FillInputDevices();
                this.livesource.ObjectClose();
            });
        }

        private void FillInputDevices()
        {
            this.livesource.DeviceGetCount(0, "video", out var VideoCount);
           
            for (int i = 0; i < VideoCount; i++)
            {
                var devName = "";
                string desc = "";

                this.livesource.DeviceGetByIndex(0, "video", i, ref devName, ref desc);

                // A device is kept when its name contains, ignoring case, any entry from
                // ValidInputService's list and does not contain the one excluded name. A device
                // whose selection throws is skipped.
                if (ValidInputService.Instance.ValidCaptureDevices.Any(v => devName.Contains(v, System.StringComparison.OrdinalIgnoreCase)) && !devName.ToLower().Contains("magewell"))
                {
                    try
                    {
                        this.livesource.DeviceSet("video", devName, string.Empty);
                    }
                    catch
                    {
                        continue;
                    }

                    this.livesource.PropsSet("object::on_frame.data", "true");

                    var mInputs = this.livesource.GetVideoInputs();

                    var mFormats = new Dictionary<string, IEnumerable<string>>();

                    foreach (var input in mInputs)
                    {
                        this.livesource.InputSet(input);

                        var inputFormats = this.livesource.GetVideoFormats();

                        var availableFormatStrings = new List<string>();

                        var regEx = @"\d+x\d+@\d+\.\d+\w .+";

                        foreach (var format in inputFormats)
                        {
                            var match = Regex.Match(format, regEx);

                            if (match.Success && !availableFormatStrings.Any(f => f.Contains(match.Value)))
                            {
                                availableFormatStrings.Add(format);
                            }
                        }

                        // At most 100 formats per input are kept, in the order the source reported
                        // them.
                        mFormats.Add(input, availableFormatStrings.Take(100));
                    }

                    configurations.Add(new CaptureCardDescription(devName, mFormats));
                }
            }
        }
    }
}
