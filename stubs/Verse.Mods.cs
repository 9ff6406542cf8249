/*
 * Stand-in for the game's mod loading and settings: loads a mod folder as the game does (About,
 * Assemblies, Defs, Keyed strings, then each Mod subclass), keeps settings files in a config
 * folder that the host names, saves and loads through Scribe to XML, and draws the settings page
 * as printed rows whose slider values and button clicks the host hands in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse;

public class ModContentPack
{
    public string PackageId;
}

public static class LoadedModManager
{
    public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "Config");
    public static readonly List<Mod> ModHandles = new List<Mod>();

    public static void LoadMod(string rootDir)
    {
        // The game's own defs are in the database before any mod's.
        DefDatabase<ThingDef>.Add(ThingDefOf.Wastepack);

        var about = new XmlDocument();
        about.Load(Path.Combine(rootDir, "About", "About.xml"));
        var pack = new ModContentPack { PackageId = about.DocumentElement["packageId"].InnerText };
        var assemblies = new List<Assembly>();

        string assemblyFolder = Path.Combine(rootDir, "Assemblies");
        foreach (string file in Directory.Exists(assemblyFolder) ? Directory.GetFiles(assemblyFolder, "*.dll") : new string[0])
        {
            // An assembly of that name that is loaded already is used again, not loaded twice.
            string name = AssemblyName.GetAssemblyName(file).Name;
            assemblies.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file));
        }

        DirectXmlLoader.LoadDefs(Path.Combine(rootDir, "Defs"));
        Translator.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));
        foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
        {
            ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
        }
    }
}

public abstract class Mod
{
    private ModSettings modSettings;

    public ModContentPack Content { get; }

    public string SettingsFile => Path.Combine(LoadedModManager.ConfigFolder, $"Mod_{Content.PackageId}_{GetType().Name}.xml");

    protected Mod(ModContentPack content)
    {
        Content = content;
    }

    public T GetSettings<T>() where T : ModSettings, new()
    {
        if (modSettings == null)
        {
            modSettings = new T { Mod = this };
            Scribe.LoadFile(SettingsFile, modSettings);
        }

        return (T)modSettings;
    }

    public virtual string SettingsCategory() => "";

    public virtual void DoSettingsWindowContents(Rect inRect)
    {
    }
}

public interface IExposable
{
    void ExposeData();
}

public abstract class ModSettings : IExposable
{
    public Mod Mod;

    public virtual void ExposeData()
    {
    }

    public void Write() => Scribe.SaveFile(Mod.SettingsFile, this);
}

public enum LoadSaveMode
{
    Inactive,
    Saving,
    LoadingVars
}

public static class Scribe
{
    public static LoadSaveMode mode;
    public static XmlElement curNode;

    public static void SaveFile(string path, IExposable obj)
    {
        var doc = new XmlDocument();
        mode = LoadSaveMode.Saving;
        Deep((XmlElement)doc.AppendChild(doc.CreateElement("savedata")), obj);
        mode = LoadSaveMode.Inactive;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        doc.Save(path);
    }

    // Loads into obj, or into a new object of the class the file names when obj is null.
    public static IExposable LoadFile(string path, IExposable obj = null)
    {
        if (!File.Exists(path))
        {
            return obj;
        }

        var doc = new XmlDocument();
        doc.Load(path);
        mode = LoadSaveMode.LoadingVars;
        obj = Deep(doc.DocumentElement, obj);
        mode = LoadSaveMode.Inactive;
        return obj;
    }

    public static bool EnterNode(string label)
    {
        XmlElement node = mode == LoadSaveMode.Saving
            ? (XmlElement)curNode.AppendChild(curNode.OwnerDocument.CreateElement(label))
            : curNode[label];
        if (node == null)
        {
            return false;
        }

        curNode = node;
        return true;
    }

    public static void ExitNode() => curNode = (XmlElement)curNode.ParentNode;

    // Saves or loads each item of the list in an "li" child of a node named label.
    public static void LookDeepList<T>(List<T> list, string label) where T : IExposable
    {
        if (!EnterNode(label))
        {
            return;
        }

        if (mode == LoadSaveMode.Saving)
        {
            list.ForEach(item => Deep((XmlElement)curNode.AppendChild(curNode.OwnerDocument.CreateElement("li")), item));
        }
        else
        {
            list.AddRange(curNode.ChildNodes.OfType<XmlElement>().Select(li => (T)Deep(li, null)));
        }

        ExitNode();
    }

    // Exposes obj within node, recording its class so that loading can make it again.
    private static IExposable Deep(XmlElement node, IExposable obj)
    {
        if (mode == LoadSaveMode.Saving)
        {
            node.SetAttribute("Class", obj.GetType().FullName);
        }

        obj = obj ?? (IExposable)Activator.CreateInstance(GenTypes.GetTypeInAnyAssembly(node.GetAttribute("Class")), true);
        XmlElement parent = curNode;
        curNode = node;
        obj.ExposeData();
        curNode = parent;
        return obj;
    }
}

public static class Scribe_Values
{
    public static void Look<T>(ref T value, string label, T defaultValue = default)
    {
        if (Scribe.mode == LoadSaveMode.Inactive)
        {
            return;
        }

        // Only loading can miss a node; a missing key gives the default.
        if (!Scribe.EnterNode(label))
        {
            value = defaultValue;
            return;
        }

        if (Scribe.mode == LoadSaveMode.Saving)
        {
            Scribe.curNode.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        else
        {
            value = (T)DirectXmlLoader.ParseValue(Scribe.curNode, typeof(T));
        }

        Scribe.ExitNode();
    }
}

public static class Translator
{
    private static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

    public static void LoadKeyed(string folder)
    {
        foreach (XmlElement node in DirectXmlLoader.ElementsIn(folder))
        {
            keyed[node.Name] = node.InnerText;
        }
    }

    // An unknown key translates to itself, as in the game.
    public static string Translate(this string key, params object[] args) =>
        string.Format(keyed.TryGetValue(key, out string text) ? text : key, args);

    public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);
}

public class Listing_Standard
{
    // What the user does on the page, handed in by the host: slider values in the order the
    // sliders are drawn (null leaves one as it is), and the draw-order numbers of buttons to click.
    public static readonly Queue<float?> SliderInput = new Queue<float?>();
    public static readonly HashSet<int> ButtonClicks = new HashSet<int>();
    private int buttonsDrawn;

    public void Begin(Rect rect)
    {
    }

    public void End()
    {
    }

    public void Gap(float height = 12f)
    {
    }

    public void Label(string label) => Console.WriteLine($"  | {label}");

    public float Slider(float value, float min, float max)
    {
        if (SliderInput.Count > 0)
        {
            value = Mathf.Clamp(SliderInput.Dequeue() ?? value, min, max);
        }

        Console.WriteLine($"  | [slider {min}..{max}] {value}");
        return value;
    }

    public bool ButtonText(string label)
    {
        bool clicked = ButtonClicks.Remove(buttonsDrawn++);
        Console.WriteLine($"  | [button] {label}{(clicked ? " (clicked)" : "")}");
        return clicked;
    }
}

public static class Log
{
    public static void Message(string text) => Console.WriteLine(text);
}
