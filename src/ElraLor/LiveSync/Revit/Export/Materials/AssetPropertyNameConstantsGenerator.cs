using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ElraLor.Abstractions.Files;
using Autodesk.Revit.DB.Visual;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElraLor.LiveSync.Revit.Export.Materials;

/// <summary>
/// Creates source code for the mock class <c>Autodesk.Revit.DB.Visual.AssetPropertyNameConstants</c>.
/// </summary>
public class AssetPropertyNameConstantsGenerator
{
    private readonly ILogger<AssetPropertyNameConstantsGenerator> m_logger;
    private readonly IFileProvider m_fileProvider;
    
    public AssetPropertyNameConstantsGenerator
    (
        ILogger<AssetPropertyNameConstantsGenerator> logger,
        IFileProvider fileProvider
    )
    {
        m_logger = logger;
        m_fileProvider = fileProvider;
    }

    /// <summary>
    /// Generates a new version of the file if:
    /// - a target file could be determined
    /// - and source code is different from the existing one.
    /// </summary>
    public void Update()
    {
        // Determine target file
        var targetFile = GetTargetFile();

        if (targetFile == null)
        {
            return;
        }

        var targetFileInfo = m_fileProvider.GetFileInfo(targetFile);
        
        // Generate source code
        
        var types = GetRelevantTypes();
        var sourceCode = GenerateSourceCode(types);

        if (targetFileInfo.Exists)
        {
            if (targetFileInfo.ReadAllText() == sourceCode)
            {
                m_logger.LogInformation("No changes to AssetPropertyNameConstants.cs needed");
                return;
            }
        }
        m_logger.LogInformation("Writing new AssetPropertyNameConstants.cs source file ...");

        targetFileInfo.WriteAllText(sourceCode);
    }

    private string? GetTargetFile()
    {
        // Determine target file
        string? sourceFile = null;

        for (var path = Path.GetDirectoryName(GetType().Assembly.Location); path != null; path = Path.GetDirectoryName(path))
        {
            var candidate = Path.Combine(path, "src", "plugins", "Revit", "RevitApiMock", "RevitAPI", "DB", "Visual", "AssetPropertyNameConstants.cs");

            if (m_fileProvider.GetFileInfo(candidate).Exists)
            {
                sourceFile = candidate;
                break;
            }
        }

        if (sourceFile != null)
        {
            return sourceFile;
        }

        // target file was not found ==> query the user

        var dialog = new SaveFileDialog
        {
            FileName = "AssetPropertyNameConstants.cs",
            CheckFileExists = false,
            OverwritePrompt = true,
            Title = "Select source file AssetPropertyNameConstants.cs",
        };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        var targetFile = dialog.FileName;

        if (string.IsNullOrEmpty(targetFile))
        {
            return null;
        }

        return targetFile;
    }
    
    private static Type[] GetRelevantTypes()
    {
        // Get relevant enum and constants types

        var typesToGenerate = new List<Type>();

        var type = typeof(Asset);
        var @namespace = type.Namespace;

        var prefixes = new HashSet<string> { "Surface" };

        foreach (var exportedType in type.Assembly.ExportedTypes)
        {
            if (exportedType.Namespace != @namespace)
            {
                continue;
            }

            if (IsStringConstantType(exportedType))
            {
                typesToGenerate.Add(exportedType);
                prefixes.Add(GetPrefix(exportedType.Name));
            }
        }

        // enumerations

        foreach (var exportedType in type.Assembly.ExportedTypes)
        {
            if (!exportedType.IsEnum || exportedType.Namespace != @namespace)
            {
                continue;
            }

            if (prefixes.Any(exportedType.Name.StartsWith))
            {
                typesToGenerate.Add(exportedType);
            }
        }

        return typesToGenerate
            .OrderBy(x => x.Name)
            .ToArray();

    }
    
    private static bool IsStringConstantType(Type type)
    {
        if (!type.IsClass || !type.IsAbstract || !type.IsSealed)
        {
            return false;
        }

        var propertyInfos = type.GetProperties(BindingFlags.Static | BindingFlags.Public);

        if (propertyInfos.Length == 0)
        {
            return false;
        }

        foreach (var propertyInfo in propertyInfos)
        {
            if (propertyInfo.PropertyType != typeof(string))
            {
                return false;
            }
        }

        return true;
    }

    private static string GetPrefix(string name)
    {
        if (name.StartsWith("Advanced"))
        {
            return name["Advanced".Length..];
        }

        if (name == "MasonryCMU")
        {
            return name;
        }

        return $"{name[0]}{name[1..].ToLowerInvariant()}";
    }

    private static string GenerateSourceCode(Type[] types)
    {
        using var writer = new StringWriter();

        // main namespace
        writer.WriteLine("// <auto-generated/>");
        writer.WriteLine("#pragma warning disable");
        writer.WriteLine();
        writer.Write($"namespace {typeof(Asset).Namespace};");

        // types
        foreach (var type in types)
        {
            writer.WriteLine();

            if (type.IsEnum)
            {
                writer.WriteLine($"public enum {type.Name} : global::{type.GetEnumUnderlyingType().FullName}");
                writer.WriteLine("{");

                var fieldInfos = type.GetFields(BindingFlags.Static | BindingFlags.Public);

                foreach (var fieldInfo in fieldInfos)
                {
                    var value = fieldInfo.GetRawConstantValue();
                    writer.WriteLine($"    {fieldInfo.Name} = {value},");
                }

                writer.WriteLine("}");
            }
            else
            {
                writer.WriteLine($"public static class {type.Name}");
                writer.WriteLine("{");

                var propertyInfos = type.GetProperties(BindingFlags.Static | BindingFlags.Public);

                foreach (var propertyInfo in propertyInfos.Where(x => x.PropertyType == typeof(string)))
                {
                    var value = (string?)propertyInfo.GetValue(null, null);
                    
                    if (value != null)
                    {
                        writer.WriteLine($"    public static string {propertyInfo.Name} => \"{value}\";");
                    }

                }

                writer.WriteLine("}");
            }
        }

        return writer.ToString();
    }
}
