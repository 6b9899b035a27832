/*
 * Attaches to the first running TIA Portal instance through the Openness API, takes its first open
 * project and first WinCC Unified software, and rewrites the script dynamizations of screen
 * "Screen_100Objects". It then rebuilds "Screen_100Objects_Mirrored" as a horizontally mirrored
 * copy of that screen's items. Main locates Siemens.Engineering.dll and registers the assembly
 * resolver before calling Work, which must happen in that order. Work uses GetHmiSoftwares to find
 * the HMI software and disposes the portal connection in a finally block.
 */
using System;
using System.Linq;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.Online;
// ERGÄNZUNG BEGINN
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.UI.Screens;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Shapes;
using Siemens.Engineering.HmiUnified.UI.Dynamization.Script;
using System.Collections.Generic;
using Siemens.Engineering.HmiUnified.UI.Dynamization;
using System.Reflection;

// ERGÄNZUNG ENDE

namespace TIAOpenness_Template_Project
{
    class Program
    {
        /// <summary>
        /// Full path to Siemens.Engineering.dll, set in Main before the resolver is registered and
        /// read by DomainAssemblyResolver on each lookup.
        /// </summary>
        private static string opennessDll;

        static System.Reflection.Assembly DomainAssemblyResolver(object sender, ResolveEventArgs args)
        {
            // Matches both a full display name ("Siemens.Engineering, Version=...") and the bare
            // simple name.
            if (args.Name.IndexOf("Siemens.Engineering,") != -1 || args.Name == "Siemens.Engineering")
            {
                return Assembly.LoadFrom(opennessDll);
            }

            // Returning null for every other assembly leaves their resolution to the runtime's
            // normal behaviour.
            return null;
        }

        static void Main(string[] args)
        {
            // Set correct version of TIA Portal!
            string tiaPortalVersion = "V17";
            // Takes the "Portal V17" folder (the chosen version) under the Siemens install path and its
            // PublicAPI subfolder. This throws if no such folder exists.
            opennessDll = Directory.GetDirectories(@"C:\Program Files\Siemens\Automation\", "Portal " + tiaPortalVersion)[0] + @"\PublicAPI\" + tiaPortalVersion + "\\Siemens.Engineering.dll";

            // The Siemens types are used only in Work, so the handler is already attached when
            // Work is compiled and those types are loaded.
            AppDomain.CurrentDomain.AssemblyResolve += DomainAssemblyResolver;

            Work(args);
        }

        static void Work(string[] args)
        {
            Console.WriteLine("Starte Prozess für TIA Portal Anwendung...");

            TiaPortal tiaPortal = null;
            try
            {
                IList<TiaPortalProcess> tiaPortalProcesses = TiaPortal.GetProcesses();

                if (tiaPortalProcesses.Count == 0)
                    throw new Exception(@"No TIA Portal instance is running. Please start TIA Portal and open a project with a WinCC Unified device and run this app again!");

                // Only the first listed process is used; any further running instances are
                // ignored.
                TiaPortalProcess tiaPortalProcess = tiaPortalProcesses[0];
                tiaPortal = tiaPortalProcess.Attach();

                Console.WriteLine(@"Attached to TIA Portal process id: " + tiaPortalProcess.Id);

                if (tiaPortal.Projects.Count == 0)
                    throw new Exception(@"No TIA Portal project is open. Please open a project with a WinCC Unified device and run this app again!");

                Project tiaPortalProject = tiaPortal.Projects.First();

                Console.WriteLine(@"Attached to TIA Portal project with name: " + tiaPortalProject.Name);

                // FirstOrDefault yields null when the project has no HMI software, which the next
                // check turns into an error.
                HmiSoftware hmiSoftware = GetHmiSoftwares(ref tiaPortalProject).FirstOrDefault();

                if (hmiSoftware is null)
                    throw new Exception(@"No WinCC Unified software found. Please add a WinCC Unified device and run this app again!");

                // ######################## ERSTEN SCREEN AUSLESEN ###########################

                Console.WriteLine(@"Name of the first screen: " + hmiSoftware.Screens.FirstOrDefault().Name);

                // The source screen's width is the mirror axis for the new Left positions.
                uint maxBreite = hmiSoftware.Screens.Find("Screen_100Objects").Width;
                HmiScreen hmiScreenAlt = hmiSoftware.Screens.Find("Screen_100Objects");
                // Every script dynamization on the source screen has its Async flag and both
                // script texts replaced with fixed values.
                foreach (DynamizationBase dynamization in hmiScreenAlt.Dynamizations)
                {
                    if (dynamization.DynamizationType == DynamizationType.Script)
                    {
                        ScriptDynamization scriptDynamization = (ScriptDynamization)dynamization;

                        scriptDynamization.Async = true;
                        scriptDynamization.GlobalDefinitionAreaScriptCode = "Add(parameter1,parameter2)";
                        scriptDynamization.ScriptCode = " \r\n\r\nvar value; \r\n\r\nlet tag1 = Tags('Tag_1'); \r\n\r\nlet tagValue1 = tag1.Read(); \r\n\r\nHMIRuntime.Trace('value of MyTag1: ' + tagValue1); \r\n\r\nreturn value; ";
                    }
                }

                // ######################## ZWEITEN SCREEN AUSLESEN ###########################

                HmiScreen hmiScreen = hmiSoftware.Screens.Find("Screen_100Objects_Mirrored");

                if (hmiScreen != null)
                {
                    // Deleting and re-creating the mirrored screen makes each run start from an
                    // empty screen instead of adding to an earlier copy.
                    hmiScreen.Delete();
                }

                hmiScreen = hmiSoftware.Screens.Create("Screen_100Objects_Mirrored");

                for (int i = 1; i < 101; i++)
                {

                    // Appending ", Siemens.Engineering" to the source item's runtime type name
                    // lets Type.GetType find the type in that assembly.
                    Type t = System.Type.GetType(hmiScreenAlt.ScreenItems.Find("DynamicObject_" + i).GetType().ToString() + ", Siemens.Engineering");

                    // Create is generic over the item type, so it is closed over the source item's
                    // concrete type to build a copy of the same kind.
                    System.Reflection.MethodInfo generic = typeof(HmiScreenItemBaseComposition).GetMethod("Create").MakeGenericMethod(t);


                    HmiScreenItemBase hmiScreenItemBase = hmiScreen.ScreenItems.Find("DynamicObject_" + i);
                    if (hmiScreenItemBase == null)
                    {
                        hmiScreenItemBase = (HmiScreenItemBase)generic.Invoke(hmiScreen.ScreenItems, new object[] { "DynamicObject_" + i });
                    }

                    int left = (int)hmiScreenAlt.ScreenItems.Find("DynamicObject_" + i).GetAttribute("Left");
                    int top = ((int)hmiScreenAlt.ScreenItems.Find("DynamicObject_" + i).GetAttribute("Top"));
                    int width = System.Convert.ToInt32(hmiScreenAlt.ScreenItems.Find("DynamicObject_" + i).GetAttribute("Width"));
                    object backcolor = hmiScreenAlt.ScreenItems.Find("DynamicObject_" + i).GetAttribute("BackColor");

                    // Reflects the item across the screen width: with maxBreite 1920, left 100 and
                    // width 200, neu_left is 1920 − 300 = 1620, so the copy's right edge sits 100
                    // from the right side.
                    int neu_left = (int)(maxBreite - (left + width));

                    hmiScreenItemBase.SetAttribute("Left", neu_left);
                    hmiScreenItemBase.SetAttribute("Top", top);
                    hmiScreenItemBase.SetAttribute("BackColor", backcolor);

                    Console.WriteLine(@"Item: " + i + " DONE");
                }
                Console.WriteLine(@"Name of the first screen: " + hmiSoftware.Screens.FirstOrDefault().Name);

            }
            finally
            {
                // Releases the attachment even when an exception was thrown; the null check covers
                // failures before Attach returned.
                tiaPortal?.Dispose();
            }
        }

        /// <summary>
        /// Pairs each device with its direct DeviceItems, asks each item for a SoftwareContainer
        /// and keeps only those whose Software is HmiSoftware. The query runs lazily when the
        /// caller enumerates it.
        /// </summary>
        static private IEnumerable<HmiSoftware> GetHmiSoftwares(ref Project tiaPortalProject)
        {
            return tiaPortalProject.Devices
                 .SelectMany(device => device.DeviceItems, (device, deviceItem) => new { device, deviceItem })
                 .Select(t => new { t.deviceItem, softwareContainer = t.deviceItem.GetService<Siemens.Engineering.HW.Features.SoftwareContainer>() })
                 .Where(t => t.softwareContainer?.Software is HmiSoftware)
                 .Select(t => t.softwareContainer.Software as HmiSoftware);
        }
    }
}
