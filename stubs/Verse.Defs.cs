/*
 * Stand-in for the game's defs: the def classes and fields the mod and the host use, the def
 * database, and the XML loader that reads every XML file under a mod's Defs/ into it by reflection as the game
 * does (fields by name, "li" lists, Class= attributes, type names); elements with no field are
 * skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using RimWorld;

namespace Verse;

public class Def
{
    public string defName;
    public string label;
}

public enum TickerType
{
    Never,
    Normal
}

public class ThingDef : Def
{
    public Type thingClass = typeof(Thing);
    public TickerType tickerType;
    public int stackLimit = 1;
    public List<CompProperties> comps = new List<CompProperties>();
    public List<Type> placeWorkers = new List<Type>();
    public List<StatModifier> statBases = new List<StatModifier>();
    public RaceProperties race;

    public T GetCompProperties<T>() where T : CompProperties => comps.OfType<T>().FirstOrDefault();
}

public class CompProperties
{
    public Type compClass = typeof(ThingComp);
}

public class RaceProperties
{
    public bool IsMechanoid;
}

public class JobDef : Def
{
    public Type driverClass;
}

public static class DefDatabase<T> where T : Def
{
    private static readonly Dictionary<string, T> defs = new Dictionary<string, T>();

    public static IEnumerable<T> AllDefs => defs.Values;

    // A def loaded again under its name replaces the earlier one.
    public static T Add(T def) => defs[def.defName] = def;

    public static T GetNamed(string defName) => defs.TryGetValue(defName, out T def) ? def : null;
}

public static class GenTypes
{
    // Short names are also looked up in the game's own namespaces, as the game's XML allows.
    public static Type GetTypeInAnyAssembly(string name)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            foreach (string ns in new[] { "", "Verse.", "RimWorld." })
            {
                Type type = assembly.GetType(ns + name);
                if (type != null)
                {
                    return type;
                }
            }
        }

        return null;
    }
}

public static class DirectXmlLoader
{
    public static void LoadDefs(string folder)
    {
        foreach (XmlElement node in ElementsIn(folder))
        {
            Type type = GenTypes.GetTypeInAnyAssembly(node.Name);
            typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { ParseValue(node, type) });
        }
    }

    // The top-level elements of every XML file under folder, if there is one.
    public static IEnumerable<XmlElement> ElementsIn(string folder) =>
        (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories) : new string[0])
        .SelectMany(file =>
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement.ChildNodes.OfType<XmlElement>();
        });

    public static object ParseValue(XmlNode node, Type type)
    {
        string className = (node as XmlElement)?.GetAttribute("Class");
        if (!string.IsNullOrEmpty(className))
        {
            type = GenTypes.GetTypeInAnyAssembly(className);
        }

        if (type == typeof(string))
        {
            return node.InnerText;
        }

        if (type == typeof(Type))
        {
            return GenTypes.GetTypeInAnyAssembly(node.InnerText.Trim());
        }

        if (type.IsEnum)
        {
            return Enum.Parse(type, node.InnerText.Trim());
        }

        if (type.IsPrimitive)
        {
            return Convert.ChangeType(node.InnerText.Trim(), type, CultureInfo.InvariantCulture);
        }

        object obj = Activator.CreateInstance(type);
        var children = node.ChildNodes.OfType<XmlElement>();
        if (obj is IList list)
        {
            foreach (XmlElement li in children)
            {
                list.Add(ParseValue(li, type.GetGenericArguments()[0]));
            }
        }
        else
        {
            foreach (XmlElement child in children)
            {
                var field = type.GetField(child.Name);
                field?.SetValue(obj, ParseValue(child, field.FieldType));
            }
        }

        return obj;
    }
}
