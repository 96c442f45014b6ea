using System;

namespace DealerDiagnosticSystem.Models.Application
{
    /// <summary>
    /// One trip in the device's data log: the first log page of the trip and its number of pages.
    /// </summary>
    public class TripInfo
    {
        public Int32 StartPage { get; private set; }
        public Int32 Length { get; private set; }

        public TripInfo(Int32 startPage, Int32 length)
        {
            StartPage = startPage;
            Length = length;
        }
    }
}
