namespace PRIVIVAN.DNL2.Core
{
	using System.Text;

	public static class Utility
	{
		/// <summary>
		/// Bytes as upper-case hex pairs separated by spaces, e.g. "F0 05 00 11".
		/// </summary>
		public static string ToHexString(byte[] data)
		{
			if (data == null)
				return "";
			StringBuilder builder = new StringBuilder();
			foreach (byte b in data)
				builder.Append(b.ToString("X2") + " ");
			return builder.ToString().TrimEnd();
		}
	}
}
