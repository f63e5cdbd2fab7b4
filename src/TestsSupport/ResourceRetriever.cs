/*
 * Reads an embedded manifest resource as text. It looks in the given assembly, or in the assembly
 * that called GetText when none is passed, and throws when the named resource is absent.
 */
using System.IO;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.TestsSupport;

public class ResourceRetriever
{
    public static string GetText(string resourceName, Assembly assembly = null)
    {
        var resourceAssembly = assembly ?? Assembly.GetCallingAssembly();
        using (Stream stream = resourceAssembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null)
                throw new System.Exception("Ресурс " + resourceName + " не найден.");
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
