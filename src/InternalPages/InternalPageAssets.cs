using System.Reflection;

namespace eldeDor.InternalPages;

/// <summary>
/// Reads an embedded resource as text.
/// </summary>
static class InternalPageAssets
{
    /// <summary>
    /// Read an embedded HTML resource as text. <paramref name="fileName"/>
    /// is the file name inside the InternalPages folder;
    /// the resource name is derived from this assembly's name.
    /// </summary>
    /// <exception cref="InvalidOperationException">The resource is not embedded.</exception>
    internal static string ReadHtml(string fileName)
    {
        var asm = Assembly.GetExecutingAssembly();
        // For an assembly named A and file "x.html", the resource looked up is
        // "A.InternalPages.x.html".
        string name = $"{asm.GetName().Name}.InternalPages.{fileName}";
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Missing embedded resource: {name}");
        // StreamReader defaults to UTF-8 when the file carries no byte order mark.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
