// Stand-in for the dashboard host's SDK (Dashik.Sdk), which no registry serves: only the members
// that the Renvetor widgets use.
namespace Dashik.Sdk.Mvvm;

/// <summary>
/// The host's MVVM services, handed to each widget; the widgets call none of its members.
/// </summary>
public interface IMvvmService
{
}
