using System.Reflection;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Registers the scripts built into this assembly and the sample page renderer.
/// </summary>
public static class ImagingScripts
{
    public static void Register()
    {
        // Adds every script in this assembly to the built-in list, then sets the sample page
        // renderer.
        ScriptLibrary.AddBuiltIn(typeof(ImagingScripts).Assembly);
        SamplePageRenderer.Use();
    }
}
