using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace PriveVia.Tests;

/// <summary>
/// Runs a test body whose code needs WPF's Point/Rect: .NET's WindowsBase on Linux is a facade without them,
/// so this context answers WindowsBase with Mono's and loads PriveVia and the tests again from the output
/// folder; everything else (xunit's Assert among it) comes from the default context.
/// </summary>
internal sealed class WindowsBaseContext : AssemblyLoadContext
{
    private const string MonoWindowsBase = "/usr/lib/mono/4.5/WindowsBase.dll";
    /// <summary>
    /// A single shared context, so PriveVia and the tests load into it once for every Run.
    /// </summary>
    private static readonly WindowsBaseContext Shared = new();

    private WindowsBaseContext() : base("mono-windowsbase") { }

    /// <summary>Invokes the static method <paramref name="body"/> of <typeparamref name="TTest"/> in this context.</summary>
    public static void Run<TTest>(string body)
    {
        // Loads the test assembly again inside this context and finds the same type there; its
        // statics are separate from the default-context copy.
        Type type = Shared.LoadFromAssemblyName(typeof(TTest).Assembly.GetName()).GetType(typeof(TTest).FullName!, true)!;
        try
        {
            // The body may be private. It is static and takes no arguments, so it is invoked with
            // no instance and none passed.
            type.GetMethod(body, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, null);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the inner exception with its stack, so xunit reports the assertion rather
            // than the reflection wrapper.
            ExceptionDispatchInfo.Throw(ex.InnerException);
        }
    }

    /// <summary>
    /// Returning null defers to the default context, which keeps Assert and its exceptions shared
    /// with the runner.
    /// </summary>
    protected override Assembly? Load(AssemblyName name) => name.Name switch
    {
        "WindowsBase" => LoadFromAssemblyPath(MonoWindowsBase),
        "PriveVia" or "PriveVia.Tests" => LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")),
        _ => null
    };
}
