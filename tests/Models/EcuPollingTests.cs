using DealerDiagnosticSystem;
using DealerDiagnosticSystem.Models.ECU;
using Xunit;

namespace Tests.Models
{
    /// <summary>
    /// The polling loops of ECUBase, through its test-info loop (the one whose body names no App):
    /// a restart must leave a single thread polling the unit.
    /// </summary>
    public class EcuPollingTests
    {
        /// <summary>An ECU whose test-info read takes 1.1 s and notes the thread that made it.</summary>
        private sealed class SlowEcu : ECUBase
        {
            public readonly List<Thread> Readers = new List<Thread>();

            public SlowEcu()
            {
                _TestDataItems = new List<DataItemDescriptor>();
            }

            protected override void GetTestInfo()
            {
                lock (Readers)
                {
                    Readers.Add(Thread.CurrentThread);
                }
                Thread.Sleep(1100);
            }

            public override string TypeName { get; set; }
            public override Dictionary<string, string> ECUIDs => null;
            public override void InitializeECUProtocol() { }
            protected override void SetUniqueId(string id) { }
            protected override string GetUniqueIdItem() => null;
            public override string CheckForNewValidECU() => null;
            public override bool ClearTroubleCodes() => false;
            public override string LookForVIN() => null;
            public override string LookForModelNumber() => null;
            protected override void GetDataItemValues() { }
            public override List<TroubleCode> GetTroubleCodes() => null;
            public override byte[] RequestDataItem(DataItemDescriptor item) => null;
        }

        [Fact]
        public void RestartDuringALongReadEndsTheOldLoop()
        {
            var ecu = new SlowEcu();
            ecu.StartUpdatingTestInfo();
            Thread.Sleep(100);
            // The first thread is inside its read; the restart's 1 s pause ends before that read does.
            ecu.StartUpdatingTestInfo();
            // The first thread's read ends at 1.1 s and its 0.5 s wait at 1.6 s.
            Thread.Sleep(1000);
            ecu.StopUpdatingTestInfo();

            Thread first;
            int firstReads;
            lock (ecu.Readers)
            {
                first = ecu.Readers[0];
                firstReads = ecu.Readers.Count(t => t == first);
            }
            Assert.Equal(1, firstReads);
        }
    }
}
