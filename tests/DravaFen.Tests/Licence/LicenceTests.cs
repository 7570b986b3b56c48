/*
 * Builds licence services from hand-made licence entries and checks what the SKU view model
 * derives from the selected one: channel count, layout, title and manual name. The later tests aim
 * activation, validation and sign-in at a loopback port with nothing listening. They expect the
 * failure to surface as PlatformNotSupportedException, because it is recorded in a system event
 * log this host lacks. ClosedPort supplies that address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SoldeNia.Core.Desktop.Services;
using SoldeNia.Core.Features.MAPI;
using SoldeNia.Standard.Models;
using DravaFen.Models;
using DravaFen.Services;
using DravaFen.ViewModels;
using SymeBex.FenreRia.Services;

namespace DravaFen.Tests.Licence
{
    public class LicenceTests
    {
        /// <summary>
        /// One fixed maintenance date for every licence here, so only channels, the flag and expiry
        /// vary between tests.
        /// </summary>
        private static readonly DateTime Maintenance = new DateTime(2030, 1, 1);

        [Fact]
        public void WithoutALicenceTheProgramGetsNoChannelsAndNoLaunch()
        {
            var licenses = new LicenseService();
            var sku = new SKUVM(licenses);

            Assert.True(SKUService.UseCodeMeter);
            Assert.Empty(licenses.ValidLicenses);
            Assert.Null(licenses.SelectedLicense);
            // With nothing selected the view model reports zero channels and refuses launch and
            // edge streaming.
            Assert.Equal(0, sku.NumberOfChannels);
            Assert.False(sku.IsValidLaunchCode);
            Assert.False(sku.AllowEdgeStreaming);
        }

        [Fact]
        public void TheLicenceWithMostChannelsSetsChannelsLayoutAndTitle()
        {
            // Both entries use the first product code and differ only in the third argument, which
            // becomes NumberOfChannels.
            var two = new LicenseInfo(SKUService.CodemeterProductCode[0], Maintenance, 2, true);
            var six = new LicenseInfo(SKUService.CodemeterProductCode[0], Maintenance, 6, true);
            var licenses = new LicenseService(new[] { two, six });

            var sku = new SKUVM(licenses);

            Assert.Same(six, licenses.SelectedLicense);
            Assert.Equal(6, sku.NumberOfChannels);
            // Six channels give the Priority layout, and the title carries no SCI suffix.
            Assert.Equal("Priority", sku.Layout);
            Assert.StartsWith(SKUService.ApplicationTitle, sku.ApplicationTitle);
            Assert.DoesNotContain(" SCI", sku.ApplicationTitle);
            Assert.Equal(SKUService.ManualFilename, sku.ManualFilename);
            // This product does not stream to the edge, whatever the licence allows.
            Assert.False(sku.AllowEdgeStreaming);
        }

        [Fact]
        public void AOneChannelLicenceGivesTheSingleChannelLayout()
        {
            var one = new LicenseInfo(SKUService.CodemeterProductCode[0], Maintenance, 1, false);

            var sku = new SKUVM(new LicenseService(new[] { one }));

            Assert.Equal(1, sku.NumberOfChannels);
            // A single channel switches layout, title suffix and manual file to the SCI variants.
            Assert.Equal("SCI", sku.Layout);
            Assert.StartsWith(SKUService.ApplicationTitle + " SCI", sku.ApplicationTitle);
            Assert.Equal("SCI Manual.pdf", sku.ManualFilename);
        }

        [Fact]
        public void AnExpiredLicenceIsNotValidAndGivesNoChannels()
        {
            // The last argument is an expiry one day in the past, so the licence is filtered out
            // of ValidLicenses without error.
            var expired = new LicenseInfo(SKUService.CodemeterProductCode[0], Maintenance, 4, false, DateTime.Now.AddDays(-1));
            var licenses = new LicenseService(new[] { expired });

            Assert.Empty(licenses.ValidLicenses);
            Assert.Equal(0, new SKUVM(licenses).NumberOfChannels);
            // ToString includes an --EX: part for the expiry.
            Assert.Contains("--EX:", expired.ToString());
        }

        [Fact]
        public void ARunningLicenceIsCheckedAgainstTheSystemLogWhichThisMachineHasNot()
        {
            // Unlike the expired case, a licence still running reaches the event-log check, which
            // throws on this host as soon as ValidLicenses is enumerated.
            var running = new LicenseInfo(SKUService.CodemeterProductCode[0], Maintenance, 4, false, DateTime.Now.AddDays(30));
            var licenses = new LicenseService(new[] { running });

            // The clock-manipulation check reads the system event log; where there is none the
            // licence cannot be taken as valid.
            Assert.Throws<PlatformNotSupportedException>(() => licenses.ValidLicenses.ToList());
        }

        [Fact]
        public async Task ActivationIsRefusedWhenTheServerCannotBeReached()
        {
            var activation = new ActivationService(ClosedPort(), null, 1);
            var activated = new List<ActivationResult>();
            activation.Activated += (_, e) => activated.Add(e);

            // The refusal is written to the system event log, which this machine has not.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => activation.ActivateAsync(new ActivationRequest { Code = "ABCDEF" }));

            // Activated is not raised when activation throws.
            Assert.Empty(activated);
            Assert.NotEqual(true, activation.IsActivated);
        }

        [Fact]
        public async Task SignInOfThisMachineIsRefusedAndNothingLogsIn()
        {
            // One closed-port address serves validation, activation and the API service alike, so
            // every call to the server fails.
            var server = ClosedPort();
            var validation = new ValidationService(server);
            var activation = new ActivationService(server, null, 1);
            var clients = new List<StreamClientInfo>();
            // clients is the list a sign-in would fill; it must stay empty.
            var login = new StreamLogInService(validation, activation, new SoldeNia.Core.Desktop.IOC.SimpleIoc(), new MAPIService(server), clients, 1);
            // The timed settings use a JSON file with a unique temp name that does not exist yet.
            var transitioner = new StreamTransitionerService(validation, activation, new TimedSettingsService(TimeSpan.FromHours(1), new SymeBex.Settings.JSONFileCRUD(new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".json")))));
            string loggedIn = null;
            login.LoggedIn += (_, group) => loggedIn = group;

            // LogIn lets the platform exception through rather than returning a failed state.
            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => login.LogIn());

            Assert.False(login.IsValidated);
            Assert.Null(loggedIn);
            Assert.Empty(clients);
            Assert.NotEqual(true, validation.IsValid);
            // The transitioner, built on the same validation and activation, stays on its first
            // slide.
            Assert.Equal(0, transitioner.ActiveSlideIndex);
        }

        /// <summary>
        /// Binds loopback port 0 so the system picks a free port, notes it and stops listening,
        /// giving an address where connections are refused.
        /// </summary>
        private static Uri ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri($"http://127.0.0.1:{port}/");
        }
    }
}
