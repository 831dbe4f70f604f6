// Stand-in for the dashboard host's SDK (Dashik.Sdk), which no registry serves: only the members
// that the Renvetor widgets use.
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Dashik.Sdk.Utils;

public static class UiContextUtils
{
  /// <summary>
  /// Awaited, the code after it runs on Avalonia's UI thread.
  /// </summary>
  public static UiThreadAwaitable SwitchToUi() => default;

  public readonly struct UiThreadAwaitable : INotifyCompletion
  {
    public UiThreadAwaitable GetAwaiter() => this;

    public bool IsCompleted => Dispatcher.UIThread.CheckAccess();

    public void OnCompleted(Action continuation) => Dispatcher.UIThread.Post(continuation);

    public void GetResult()
    {
    }
  }
}

public static class EmbeddedResourceUtils
{
  /// <summary>
  /// A bitmap from the assembly's manifest resource of that name.
  /// </summary>
  public static Bitmap GetAsBitmap(string name, Assembly assembly)
  {
    using var stream = assembly.GetManifestResourceStream(name)
      ?? throw new FileNotFoundException($"No embedded resource {name} in {assembly.GetName().Name}.");
    return new Bitmap(stream);
  }
}
