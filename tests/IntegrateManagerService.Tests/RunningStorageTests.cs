/*
 * Checks the integration and install lists of RunningStorage with no file, socket or process
 * involved. Adding refuses port 0 and a port already taken, updating replaces only an entry with
 * the same port, and saving a cloud install merges entries by process name.
 */
using Xunit;

namespace IntegrateManagerService.Tests
{
    public class RunningStorageTests
    {
        [Fact]
        public void AddRefusesPortZeroAndAPortInUse()
        {
            var store = new RunningStorage(TestHelpers.Log);
            // Port 0 is refused even though the name is free.
            Assert.False(store.AddIntegration(new IntegrationStorage { ProcessName = "IntegrateService", Port = 0 }));
            Assert.True(store.AddIntegration(new IntegrationStorage { ProcessName = "IntegrateService", Port = 8790 }));
            // A different name on port 8790 is still refused: ports must be unique, not only
            // names.
            Assert.False(store.AddIntegration(new IntegrationStorage { ProcessName = "IntegrateEmisWebService", Port = 8790 }));
            store.GetAllIntegrations(out var all);
            // Only the first accepted entry is stored.
            Assert.Equal("IntegrateService", Assert.Single(all).ProcessName);
        }

        [Fact]
        public void UpdateReplacesTheEntryWithThatPort()
        {
            var store = new RunningStorage(TestHelpers.Log);
            store.AddIntegration(new IntegrationStorage { ProcessName = "IntegrateService", Port = 8790 });
            store.AddIntegration(new IntegrationStorage { ProcessName = "IntegrateEmisWebService", Port = 8791 });
            // Same port 8790 with Status true replaces the stored entry.
            store.UpdateIntegration(new IntegrationStorage { ProcessName = "IntegrateService", Port = 8790, Status = true });
            // No entry has port 8799, so nothing is added and the count stays 2.
            store.UpdateIntegration(new IntegrationStorage { ProcessName = "IntegrateCallingService", Port = 8799 });
            store.GetAllIntegrations(out var all);
            Assert.Equal(2, all.Count);
            Assert.True(store.GetIntegration("IntegrateService").Status);
            // The untouched entry keeps Status false.
            Assert.False(store.GetIntegration("IntegrateEmisWebService").Status);
        }

        [Fact]
        public void SavingACloudInstallAddsItOnceAndUpdatesItsCloudVersion()
        {
            var store = new RunningStorage(TestHelpers.Log);
            store.SaveUpdateCloudIntegration(new InstallationStorage { ProcessName = "ApplicationManager", CloudVersion = "1.0" });
            // Same process name, so the existing entry's cloud version becomes 1.1 rather than a
            // second entry being added.
            store.SaveUpdateCloudIntegration(new InstallationStorage { ProcessName = "ApplicationManager", CloudVersion = "1.1" });
            store.SaveUpdateCloudIntegration(new InstallationStorage { ProcessName = "ManagerUpdater", CloudVersion = "2.0" });
            // Two distinct process names give a count of 2.
            Assert.Equal(2, store.GetInstCount());
            Assert.Equal("1.1", store.GetInstall("ApplicationManager").CloudVersion);
        }
    }
}
