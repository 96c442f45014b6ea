namespace PRIVIVAN.DNL2.Core
{
	/// <summary>
	/// Startup parameters handed to a protocol engine's Initialize; each engine nests its own EngineStartup.
	/// </summary>
	public interface IEngineStartup
	{
	}
}
