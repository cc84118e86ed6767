/*
 * Exercises the crew-run ledger file and the reset policy that reads it. A ledger that does not
 * exist yet reads as not found, and the current run is adopted. Once run 3 is written, a later run
 * 4 is wiped and run 3 itself is adopted. Only a hosted, managed save-slot name gives a reset key.
 */
using System.IO;
using Xunit;

namespace MelvoDex.Tests
{
    public class FiredCrewResetPolicyTests
    {
        private const string HostKey = "HOST#0123456789abcdef0123456789abcdef";

        [Fact]
        public void LedgerRemembersTheLastRunSoAForwardHostRunWipes()
        {
            // A new GUID folder for each test run means no earlier ledger can make found true on
            // the first read.
            string path = Path.Combine(Host.ConfigDir, "ledger-" + System.Guid.NewGuid().ToString("N"), FiredCrewResetPolicy.LedgerFileName);
            Assert.True(CrewRunLedger.TryRead(path, HostKey, out bool found, out _));
            Assert.False(found);
            Assert.Equal(CrewRunDecision.Adopt, FiredCrewResetPolicy.Decide(true, HostKey, HostKey.Substring(5), 3, found, 0));

            Assert.True(CrewRunLedger.TryWriteRun(path, HostKey, 3));
            // The write leaves no leftover .tmp file beside the ledger.
            Assert.False(File.Exists(path + ".tmp"));
            Assert.True(CrewRunLedger.TryRead(path, HostKey, out found, out int run));
            Assert.Equal(CrewRunDecision.Wipe, FiredCrewResetPolicy.Decide(true, HostKey, HostKey.Substring(5), 4, found, run));
            Assert.Equal(CrewRunDecision.Adopt, FiredCrewResetPolicy.Decide(true, HostKey, HostKey.Substring(5), 3, found, run));
        }

        [Fact]
        public void OnlyAHostedManagedSlotGivesAResetKey()
        {
            Assert.True(FiredCrewResetPolicy.TryGetHostResetKey(true, true, "LCSaveFile2", out string key));
            Assert.Equal("LCSaveFile2", key);
            // A full host key is not a slot name, so it yields no reset key.
            Assert.False(FiredCrewResetPolicy.TryGetHostResetKey(true, true, HostKey, out _));
            Assert.False(FiredCrewResetPolicy.TryGetHostResetKey(false, true, "LCSaveFile2", out _));
        }
    }
}
