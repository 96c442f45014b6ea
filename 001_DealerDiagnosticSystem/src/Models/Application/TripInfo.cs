namespace DealerDiagnosticSystem.Models.Application
{
    /// <summary>
    /// One trip in the device's data log: its first log page and how many pages it spans.
    /// </summary>
    public class TripInfo
    {
        public int StartPage { get; private set; }

        public int Length { get; private set; }

        public TripInfo(int startPage, int length)
        {
            StartPage = startPage;
            Length = length;
        }
    }
}
