// Stand-in for the TIA Portal V17 Openness assembly Siemens.Engineering, written from the calls of
// src/Program.cs alone. The portal runs inside the calling process: the XML file named by
// TIA_PORTAL_FILE holds what it has open; Attach loads it and Dispose writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Dynamization;
using Siemens.Engineering.HmiUnified.UI.Dynamization.Script;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.Engineering.HmiUnified.UI.Shapes;

namespace Siemens.Engineering
{
    public class TiaPortal : IDisposable
    {
        internal string FileName;
        internal XDocument Document;

        public IList<Project> Projects => Document.Root.Elements("Project").Select(e => new Project { Element = e }).ToList();

        /// <summary>
        /// One process, the one this stand-in runs in, while TIA_PORTAL_FILE names an existing file.
        /// </summary>
        public static IList<TiaPortalProcess> GetProcesses()
        {
            string file = Environment.GetEnvironmentVariable("TIA_PORTAL_FILE");
            return File.Exists(file) ? new[] { new TiaPortalProcess { FileName = file } } : new TiaPortalProcess[0];
        }

        /// <summary>
        /// Dispose here writes the whole document back to the file, whereas disposing a TiaPortal
        /// in Openness only ends the connection and leaves project changes unsaved unless
        /// Project.Save was called.
        /// </summary>
        public void Dispose() => Document.Save(FileName);
    }

    public class TiaPortalProcess
    {
        internal string FileName;

        public int Id => Process.GetCurrentProcess().Id;

        public TiaPortal Attach() => new TiaPortal { FileName = FileName, Document = XDocument.Load(FileName) };
    }

    public class Project
    {
        internal XElement Element;

        public string Name => (string)Element.Attribute("Name");

        public IEnumerable<Device> Devices => Element.Elements("Device").Select(e => new Device { Element = e });
    }

    public class Device
    {
        internal XElement Element;

        public IEnumerable<DeviceItem> DeviceItems => Element.Elements("DeviceItem").Select(e => new DeviceItem { Element = e });
    }

    public class DeviceItem
    {
        internal XElement Element;

        public T GetService<T>() where T : class
        {
            XElement software = Element.Elements().FirstOrDefault();
            // Any T other than SoftwareContainer gives null here, and the container wraps whatever
            // the first child element is, whereas the real GetService looks up the requested
            // service by its type.
            return software == null ? null : new SoftwareContainer { Element = software } as T;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public class Software
    {
    }

    public class SoftwareContainer
    {
        internal XElement Element;

        public Software Software => Element.Name == "HmiSoftware" ? new HmiSoftware { Screens = new HmiScreenComposition { Element = Element } } : new Software();
    }
}

// Program.cs imports these two namespaces but uses none of their types.
namespace Siemens.Engineering.Online
{
    public class Placeholder
    {
    }
}

namespace Siemens.Engineering.HmiUnified.HmiTags
{
    public class Placeholder
    {
    }
}

namespace Siemens.Engineering.HmiUnified
{
    public class HmiSoftware : Software
    {
        public HmiScreenComposition Screens { get; internal set; }
    }

    public class HmiScreenComposition : IEnumerable<HmiScreen>
    {
        internal XElement Element;

        public HmiScreen Find(string name) => this.FirstOrDefault(screen => screen.Name == name);

        public HmiScreen Create(string name)
        {
            Element.Add(new XElement("HmiScreen", new XAttribute("Name", name)));
            return new HmiScreen { Element = (XElement)Element.LastNode };
        }

        public IEnumerator<HmiScreen> GetEnumerator() => Element.Elements("HmiScreen").Select(e => new HmiScreen { Element = e }).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Screens
{
    public class HmiScreen
    {
        internal XElement Element;

        public string Name => (string)Element.Attribute("Name");

        public uint Width => (uint)Element.Attribute("Width");

        public HmiScreenItemBaseComposition ScreenItems => new HmiScreenItemBaseComposition { Element = Element };

        public IEnumerable<DynamizationBase> Dynamizations => Element.Elements()
            .Where(e => e.Name.LocalName.EndsWith("Dynamization"))
            .Select(e => e.Name == "ScriptDynamization" ? new ScriptDynamization { Element = e } : new DynamizationBase { Element = e });

        public void Delete() => Element.Remove();
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Base
{
    public class HmiScreenItemBaseComposition
    {
        internal XElement Element;

        /// <summary>
        /// The item of that name as an instance of the class its element names, or null.
        /// </summary>
        public HmiScreenItemBase Find(string name)
        {
            XElement item = Element.Elements().FirstOrDefault(e => (string)e.Attribute("Name") == name);
            if (item == null)
            {
                return null;
            }
            var screenItem = (HmiScreenItemBase)Activator.CreateInstance(Type.GetType(typeof(HmiCircle).Namespace + "." + item.Name.LocalName, true));
            screenItem.Element = item;
            return screenItem;
        }

        public T Create<T>(string name) where T : HmiScreenItemBase, new()
        {
            Element.Add(new XElement(typeof(T).Name, new XAttribute("Name", name)));
            return new T { Element = (XElement)Element.LastNode };
        }
    }

    public abstract class HmiScreenItemBase
    {
        internal XElement Element;

        /// <summary>
        /// A whole number comes back boxed as int, any other value as its text.
        /// </summary>
        public object GetAttribute(string name)
        {
            string value = (string)Element.Attribute(name);
            return int.TryParse(value, out int number) ? number : (object)value;
        }

        /// <summary>
        /// Any name is accepted and the value is stored as its text, whereas the real SetAttribute
        /// rejects attribute names that the item does not have.
        /// </summary>
        public void SetAttribute(string name, object value) => Element.SetAttributeValue(name, value);
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Shapes
{
    public class HmiRectangle : HmiScreenItemBase
    {
    }

    public class HmiCircle : HmiScreenItemBase
    {
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization
{
    public enum DynamizationType
    {
        Script,
        Tag
    }

    public class DynamizationBase
    {
        internal XElement Element;

        public DynamizationType DynamizationType => Element.Name == "ScriptDynamization" ? DynamizationType.Script : DynamizationType.Tag;
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization.Script
{
    public class ScriptDynamization : DynamizationBase
    {
        public bool Async { set => Element.SetAttributeValue("Async", value); }

        public string GlobalDefinitionAreaScriptCode { set => Element.SetAttributeValue("GlobalDefinitionAreaScriptCode", value); }

        public string ScriptCode { set => Element.SetAttributeValue("ScriptCode", value); }
    }
}
