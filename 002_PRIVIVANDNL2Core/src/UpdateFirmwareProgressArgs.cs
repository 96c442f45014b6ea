namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Progress of a device firmware update.
	/// </summary>
	public class UpdateFirmwareProgressArgs : EventArgs
	{
		public enum UpdateStatus
		{
			InProgress = 0,
			FailedWrite,
			FailedComplete,
			Successful,
			FailedInit
		}

		public UpdateStatus Status { get; private set; }
		public int PercentComplete { get; private set; }

		public UpdateFirmwareProgressArgs(UpdateStatus status, int percentComplete)
		{
			Status = status;
			PercentComplete = percentComplete;
		}
	}
}
