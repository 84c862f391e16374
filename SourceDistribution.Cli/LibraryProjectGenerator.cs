/*
 * Builds the text of an SDK-style library project file. It starts with a fixed property group,
 * then adds the caller's custom properties, an import of LibraryProject.props, and one item group
 * for each reference list that has entries. The XML tree is serialized to a string, and the
 * declaration line is cut off. Program writes the result as the .csproj, next to the
 * LibraryProject.props file that it imports.
 */
using System.Xml.Linq;

namespace SourceDistribution.Cli;

internal static class LibraryProjectGenerator
{
    /// <summary>
    /// Each list is emitted in the order given, and duplicates are kept, so a name passed twice
    /// yields two elements.
    /// </summary>
    public static string Generate(
        IReadOnlyList<string> package_references,
        IReadOnlyList<string> framework_references,
        IReadOnlyList<string> project_references,
        IReadOnlyDictionary<string, string> custom_properties)
    {
        // An empty namespace writes the elements with no xmlns attribute, which is the usual form
        // for SDK-style project files.
        const string ns = ""; // no namespace for project element

        var project = new XElement(
            XName.Get("Project", ns),
            new XAttribute("Sdk", "Microsoft.NET.Sdk"));

        // PropertyGroup
        var prop_group = new XElement(XName.Get("PropertyGroup", ns),
            new XElement(XName.Get("TargetFramework", ns), "net10.0"),
            new XElement(XName.Get("LangVersion", ns), "preview"),
            new XElement(XName.Get("PublishSelfContained", ns), "false"),
            new XElement(XName.Get("Nullable", ns), "enable"),
            new XElement(XName.Get("ImplicitUsings", ns), "enable"),
            new XElement(XName.Get("EmbedUntrackedSources", ns), "true"),
            new XElement(XName.Get("IsPackable", ns), "true"),
            new XElement(XName.Get("PackageVersion", ns), "1.0.0"),
            new XElement(XName.Get("Authors", ns), "Jane Example"),
            new XElement(XName.Get("Description", ns), "x"),
            new XElement(XName.Get("PackageOutputPath", ns), "./artifacts")
        );

        // Custom properties follow the fixed ones in the same group, so a key that repeats a fixed
        // name, such as PackageVersion, adds a second element, and MSBuild keeps the later value.
        // A key that is not a valid XML name makes XName.Get throw.
        foreach (var kv in custom_properties)
        {
            prop_group.Add(new XElement(XName.Get(kv.Key, ns), kv.Value));
        }

        project.Add(prop_group);

        // Import
        project.Add(new XComment(" Import LibraryProject.props for NuGet packaging "));
        // The import comes after the property group, so the props file is evaluated after those
        // properties are set and can read or override them.
        project.Add(new XElement(XName.Get("Import", ns),
            new XAttribute("Project", "LibraryProject.props")));

        // PackageReference
        if (package_references.Count > 0)
        {
            // An item group is only created when its list has entries, so empty lists leave no
            // empty element.
            var item_group = new XElement(XName.Get("ItemGroup", ns));
            foreach (var pkg in package_references)
            {
                item_group.Add(new XElement(XName.Get("PackageReference", ns),
                    new XAttribute("Include", pkg)));
            }
            project.Add(item_group);
        }

        // FrameworkReference
        if (framework_references.Count > 0)
        {
            var item_group = new XElement(XName.Get("ItemGroup", ns));
            foreach (var fw in framework_references)
            {
                item_group.Add(new XElement(XName.Get("FrameworkReference", ns),
                    new XAttribute("Include", fw)));
            }
            project.Add(item_group);
        }

        // ProjectReference
        if (project_references.Count > 0)
        {
            var item_group = new XElement(XName.Get("ItemGroup", ns));
            foreach (var proj in project_references)
            {
                // The path assumes each referenced library sits in a sibling folder named after
                // itself, e.g.
                // "..\daldelio.Shared.Collections\daldelio.Shared.Collections.csproj".
                item_group.Add(new XElement(XName.Get("ProjectReference", ns),
                    new XAttribute("Include", $"..\\{proj}\\{proj}.csproj"),
                    new XAttribute("PrivateAssets", "analyzers;build")));
            }
            project.Add(item_group);
        }

        // Saving to a StringWriter still writes a declaration, and it names UTF-16 as the encoding
        // because that is the writer's encoding; the steps below remove it.
        var doc = new XDocument(
            new XDeclaration(null, null, null),
            project);

        using var sw = new StringWriter();
        doc.Save(sw);
        var xml = sw.ToString();

        // Remove XML declaration line if present
        var first_newline = xml.IndexOf('\n');
        // Only the text before the first '\n' is tested. For "<?xml …?>\r\n<Project …", the '\r'
        // falls inside that prefix and is dropped along with the declaration. Output with no
        // newline at all is returned unchanged.
        if (first_newline >= 0 && xml[..first_newline].Contains("<?xml"))
        {
            xml = xml[(first_newline + 1)..];
        }

        return xml;
    }
}
