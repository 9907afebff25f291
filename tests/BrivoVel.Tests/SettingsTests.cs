/*
 * Checks that Settings reads the participant and the web service address from the configuration
 * file of the assembly that holds Settings. It also checks that writing CompetitionInProgress is
 * stored in that file.
 */
using System.Configuration;
using BrivoVel.Core;
using Xunit;

namespace BrivoVel.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ParticipantAndServerAddressComeFromTheSettingsFile()
        {
            Assert.Equal("admin01", Settings.User.Identifier);
            Assert.True(Settings.User.IsAdmin);
            Assert.NotNull(Settings.User.MAC);
            Assert.False(Settings.ExternalServerAddress);
            Assert.Equal("http://localhost:8090/ping", Settings.GetWebServiceAddress("ping"));
        }

        [Fact]
        public void CompetitionInProgressIsKeptInTheSettingsFile()
        {
            try
            {
                Settings.CompetitionInProgress = false;
                // The file is opened again from disk, so the assertion sees what was saved rather
                // than a value Settings keeps in memory.
                var saved = ConfigurationManager.OpenExeConfiguration(typeof(Settings).Assembly.Location);
                Assert.Equal("false", saved.AppSettings.Settings["CompetitionInProgress"].Value);
                Assert.False(Settings.CompetitionInProgress);
            }
            finally
            {
                // The finally block puts true back even when an assertion fails, so later tests
                // read the file as before.
                Settings.CompetitionInProgress = true;
            }
        }
    }
}
