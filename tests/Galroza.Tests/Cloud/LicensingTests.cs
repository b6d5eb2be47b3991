/*
 * Runs the licensing start-up path against a StandInServer that serves as both the cloud and the
 * licence server. The constructor registers a stored licence code and machine options in a Unity
 * container, then lets LicensingModule initialize against that container. Each test may first
 * register the machine at a location, then validates the licence. It then checks LicenseStatus,
 * the server's refusal count, the collected exception subjects and the flash bar text. Dispose
 * stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.HomeScreen;
using Galroza.Services.DataSync;
using Galroza.Services.Licensing;
using Galroza.Services.Licensing.Prism;
using Newtonsoft.Json;
using Prism.Events;
using Unity;
using Xunit;

namespace Galroza.Tests.Cloud
{
    public class LicensingTests : IDisposable
    {
        private readonly StandInServer.StandInServer _server = StandInServer.StandInServer.Start();
        private readonly UnityContainer _container = new UnityContainer();
        /// <summary>
        /// The stored code; one test asserts it is unchanged after the server refuses a new one.
        /// </summary>
        private readonly LicenseCodeStatus _code = new LicenseCodeStatus { LicenseCode = "stored-licence-code" };
        private readonly MachineOptions _options = new MachineOptions { MachineType = Model.MachineType.Omni, UpdateChannel = "stable" };
        /// <summary>
        /// Collects the Subject of every OnException event raised during validation.
        /// </summary>
        private readonly List<string> _exceptions = new List<string>();

        public LicensingTests()
        {
            _container.RegisterInstance<ILicenseCodeStatus>(_code);
            _container.RegisterInstance(_options);
            // The module initializes only after both instances are in the container it is given.
            new LicensingModule(_container).Initialize();
        }

        public void Dispose() => _server.Dispose();

        private async Task RegisterMachineAtALocation()
        {
            var folder = Path.Combine(Path.GetTempPath(), "galroza-licence-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "arxcredentials.json"),
                JsonConvert.SerializeObject(new { installed = new { auth_uri = _server.Cloud.AuthUri } }));
            await new MachineRegistrationService(_options, new Version(3, 1), folder, folder).EnsureMachineIsRegistered();
            var location = _server.Cloud.AddLocation("Iron Works", "Springfield", "IL", "(555) 010-2000");
            // _options.MachineGuid is never set in the field initializer, so this lookup depends
            // on registration having filled it in.
            _server.Cloud.FindMachine(_options.MachineGuid).LocationId = location.Id;
            // Keeps the local LocationId in step with the server record, so the machine counts as
            // set up for the cloud.
            _options.LocationId = location.Id;
        }

        // As the state machine does: InitializeLicensing attaches the listener, ValidateLicense resolves it again.
        private async Task<LicenseStatusFlashBar> ValidateAtStart(string licenseServerUrl)
        {
            var listened = _container.Resolve<LicenseService>();
            // The server URL is set on the instance that gets the listener, before validation
            // runs.
            listened.LicenseServerUrl = licenseServerUrl;
            listened.OnException += (s, e) => _exceptions.Add(e.Subject);
            await _container.Resolve<LicenseService>().ValidateLicense();
            // The flash bar reads the container's LicenseStatus after validation; a fresh
            // EventAggregator is enough for these checks.
            return new LicenseStatusFlashBar(_container.Resolve<LicenseStatus>(), new EventAggregator());
        }

        [Fact]
        public async Task AStoredCodeIsInvalidAndTheLicenceServerRefusesANewOne()
        {
            await RegisterMachineAtALocation();

            // The machine is registered, so validation reaches the licence server, which refuses
            // the request once.
            var flashBar = await ValidateAtStart(_server.LicenseServerUrl);

            var status = _container.Resolve<LicenseStatus>();
            Assert.Equal(LicenseValidity.Invalid, status.Validity);
            Assert.Equal(LicenseFailReason.LicenseServerLeaseNotValid, status.FailureReason);
            Assert.Equal(1, _server.Licensing.RequestsRefused);
            Assert.Equal("stored-licence-code", _code.LicenseCode);
            Assert.Equal(new[] { "License is not valid" }, _exceptions);
            Assert.True(flashBar.Visible);
            Assert.Equal("Your software license check failed. Please contact helpdesk@fitness-vendor.example to help resolve this.", flashBar.StatusText);
        }

        [Fact]
        public async Task AMachineNotSetUpForTheCloudAsksNoServerAndIsToldToGetOnline()
        {
            // No registration happens here, so LocationId stays unset: the reason is
            // NotSetupForCloudYet and the refusal count stays at zero.
            var flashBar = await ValidateAtStart(_server.LicenseServerUrl);

            Assert.Equal(LicenseFailReason.NotSetupForCloudYet, _container.Resolve<LicenseStatus>().FailureReason);
            Assert.Equal(0, _server.Licensing.RequestsRefused);
            Assert.Equal("Your software license check failed. Please connect to the internet and press 'Update License'.", flashBar.StatusText);
        }

        [Fact]
        public async Task AnUnreachableLicenceServerIsReportedAsTheInternetBeingDown()
        {
            await RegisterMachineAtALocation();

            // Validation uses an endpoint where no server is expected to listen; the connection
            // failure maps to InternetMayBeDown and the licence is still Invalid.
            await ValidateAtStart("http://127.0.0.1:1");

            Assert.Equal(LicenseFailReason.InternetMayBeDown, _container.Resolve<LicenseStatus>().FailureReason);
            Assert.Equal(LicenseValidity.Invalid, _container.Resolve<LicenseStatus>().Validity);
        }
    }
}
