using Studio.Core.Model;
using Studio.Scripting;
using Studio.Natives;

namespace Studio.Natives.Scripts;

/// <summary>Entry points for Studio.Natives.</summary>
public static class NativeScripts
{
    /// <summary>Registers this library's scripts.</summary>
    public static void Register() => ScriptLibrary.AddBuiltIn(typeof(NativeScripts).Assembly);
}
