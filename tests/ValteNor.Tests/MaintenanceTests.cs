/*
 * Unit tests for the decision rules of Maintenance.Run, driven through a scripted IRuntimeHost.
 * Each test builds a FakeHost, queues the exit codes that successive Execute calls will return,
 * and sets when ReadState should report ready. It then checks Run's result, the recorded Execute
 * calls with their repair flags, and how many state reads followed an installer run.
 */
using System;
using System.Collections.Generic;
using ValteNor;
using Xunit;

namespace ValteNor.Tests {
    public class MaintenanceTests {
        // A fake host for the rules only: the jobs themselves run through the real program in ProgramTests.
        sealed class FakeHost : IRuntimeHost {
            /// <summary>
            /// The registered version reported by every ReadState call; it stays null unless a test
            /// sets it.
            /// </summary>
            public Version Registered;
            /// <summary>
            /// Defaults to Maintenance.RequiredVersion so the download passes the version check;
            /// each FakeHost owns its own instance, so a test may change its Version.
            /// </summary>
            public RuntimePackage Downloaded = new RuntimePackage { Path = "download", Version = Maintenance.RequiredVersion };
            public List<RuntimePackage> Cached = new List<RuntimePackage>();
            /// <summary>
            /// Each Execute dequeues one code, and a call beyond what the test enqueued throws
            /// InvalidOperationException, so the queue length caps how many installer runs a test
            /// allows.
            /// </summary>
            public Queue<int> Codes = new Queue<int>();
            /// <summary>
            /// Receives the number of Execute calls made so far; the default keeps the runtime
            /// never ready.
            /// </summary>
            public Func<int, bool> ReadyAfter = executed => false;
            public List<Tuple<RuntimePackage, bool>> Executed = new List<Tuple<RuntimePackage, bool>>();
            public int ReadsAfterExecute;
            public RuntimeState ReadState() {
                if (Executed.Count > 0) ReadsAfterExecute++;
                // Ready stays false before any Execute, whatever ReadyAfter says, so every test
                // starts from a runtime that reports not ready.
                return new RuntimeState { Ready = Executed.Count > 0 && ReadyAfter(Executed.Count), RegisteredVersion = Registered };
            }
            public RuntimePackage DownloadedPackage() { return Downloaded; }
            public IList<RuntimePackage> CachedPackages() { return Cached; }
            /// <summary>
            /// Any non-null package counts as verified, which leaves the version rules to
            /// Maintenance.
            /// </summary>
            public bool VerifyPackage(RuntimePackage package) { return package != null; }
            /// <summary>
            /// Records the package and repair flag in call order before returning the scripted
            /// code.
            /// </summary>
            public int Execute(RuntimePackage package, bool repair) { Executed.Add(Tuple.Create(package, repair)); return Codes.Dequeue(); }
            public void Log(string message) { }
        }

        /// <summary>
        /// Run must return 3010 and 1641 unchanged and turn 0x80070642 into 1602, after exactly one
        /// Execute and with no ReadState call once it has run.
        /// </summary>
        [Theory]
        [InlineData(3010, 3010)]
        [InlineData(1641, 1641)]
        [InlineData(unchecked((int)0x80070642), 1602)]
        public void RebootAndCancelArePassedOnWithoutRecheckOrRetry(int code, int expected) {
            var host = new FakeHost(); host.Codes.Enqueue(code);
            Assert.Equal(expected, new Maintenance(host).Run());
            Assert.Single(host.Executed);
            Assert.Equal(0, host.ReadsAfterExecute);
        }

        [Fact]
        public void AnotherVersionResultIsAcceptedOnlyWhenTheRecheckIsReady() {
            // With ReadyAfter always true, the 0x80070666 result counts as success once the state
            // read after it reports ready.
            var ready = new FakeHost { ReadyAfter = executed => true }; ready.Codes.Enqueue(unchecked((int)0x80070666));
            Assert.Equal(0, new Maintenance(ready).Run());
            // The runtime is never ready; two 1638 results are queued so a second installer run is
            // allowed, and Run ends with 1603.
            var never = new FakeHost(); never.Codes.Enqueue(1638); never.Codes.Enqueue(1638);
            Assert.Equal(1603, new Maintenance(never).Run());
        }

        [Theory]
        [InlineData("14.44.35111.0")]
        [InlineData("15.0.0.0")]
        public void TooOldOrForeignDownloadIsRefusedWithoutExecuting(string version) {
            // Both versions are refused with 1603 and no Execute is recorded.
            var host = new FakeHost(); host.Downloaded.Version = new Version(version);
            Assert.Equal(1603, new Maintenance(host).Run());
            Assert.Empty(host.Executed);
        }

        [Theory]
        [InlineData(0, true, 0)]
        [InlineData(0, false, 1603)]
        [InlineData(5, false, 5)]
        public void InstallThatLeavesRuntimeNotReadyGetsExactlyOneRepair(int repairCode, bool readyAfterRepair, int expected) {
            // Ready only after the second Execute, and only when readyAfterRepair is set: install
            // 0 then repair 0 and ready gives 0, repair 0 and still not ready gives 1603, repair 5
            // is returned as 5.
            var host = new FakeHost { ReadyAfter = executed => executed == 2 && readyAfterRepair };
            host.Codes.Enqueue(0); host.Codes.Enqueue(repairCode);
            Assert.Equal(expected, new Maintenance(host).Run());
            Assert.Equal(2, host.Executed.Count);
            Assert.False(host.Executed[0].Item2);
            Assert.True(host.Executed[1].Item2);
        }

        [Fact]
        public void NewerRegisteredVersionIsRepairedFromItsMatchingCachedBundle() {
            var bundle = new RuntimePackage { Path = "cache", Version = new Version(14, 50, 0, 0), Cached = true };
            var host = new FakeHost { Registered = new Version(14, 50, 0, 0), ReadyAfter = executed => true };
            host.Cached.Add(new RuntimePackage { Path = "older", Version = new Version(14, 44, 35112, 0), Cached = true });
            host.Cached.Add(bundle); host.Codes.Enqueue(0);
            Assert.Equal(0, new Maintenance(host).Run());
            Assert.Same(bundle, host.Executed[0].Item1);
            Assert.True(host.Executed[0].Item2);
        }
    }
}
