namespace Dravario.One.Remote;


/// <summary>A service the remote serves. Services are registered as this
/// type, in any order; the host maps each on its start.</summary>
/// <param name="Map">Maps the service's operations onto the host's
/// dispatcher.</param>
public sealed record RemoteService(Action<IServiceProvider, Dispatcher> Map);
