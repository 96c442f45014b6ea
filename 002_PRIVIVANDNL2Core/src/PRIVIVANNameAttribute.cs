namespace PRIVIVAN.DNL2.Core
{
	using System;

	/// <summary>
	/// Names a member by the key its value is read under (e.g. an end point configuration parameter).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class PRIVIVANNameAttribute : Attribute
	{
		public string Name { get; private set; }

		public PRIVIVANNameAttribute(string name)
		{
			Name = name;
		}
	}
}
