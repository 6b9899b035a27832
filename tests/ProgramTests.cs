using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace TIAOpenness_Template_Project.Tests
{
    /// <summary>
    /// Runs Program's own Main against the TIA Portal stand-in, on a project file that each test writes.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// A PLC device whose only software element is not HmiSoftware, so on its own it makes a
        /// project with no Unified software.
        /// </summary>
        private const string Plc = "<Device Name='PLC_1'><DeviceItem Name='PLC_1'><PlcSoftware Name='PLC_1'/></DeviceItem></Device>";

        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static readonly Type ProgramType = Assembly.Load("Program").GetType("TIAOpenness_Template_Project.Program");

        /// <summary>
        /// Writes the project (none when null), runs Main and reads the file back.
        /// </summary>
        private static XDocument Run(string project)
        {
            string file = Path.Combine(Folder, "Project.xml");
            // File.Delete does nothing when the file is missing; clearing a file left by an
            // earlier test makes a null project mean that GetProcesses finds no portal.
            File.Delete(file);
            if (project != null)
            {
                File.WriteAllText(file, project);
            }
            Environment.CurrentDirectory = Folder;
            Environment.SetEnvironmentVariable("TIA_PORTAL_FILE", file);
            // Only a non-public static Main is found; a public one would leave main null.
            MethodInfo main = ProgramType.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                main.Invoke(null, new object[] { new string[0] });
            }
            catch (TargetInvocationException e)
            {
                // Rethrowing the inner exception lets Assert.Throws<Exception> see what Main threw
                // instead of the reflection wrapper, since Assert.Throws needs that exact type.
                throw e.InnerException;
            }
            return XDocument.Load(file);
        }

        private static string Hmi(string screens)
        {
            // Every third item is a circle and the rest are rectangles; for i = 10 this gives a
            // rectangle with Left 190, Top 70, Width 50 and BackColor #0A0000.
            string items = string.Concat(Enumerable.Range(1, 100).Select(i =>
                $"<{(i % 3 == 0 ? "HmiCircle" : "HmiRectangle")} Name='DynamicObject_{i}' Left='{i * 19}' Top='{i * 7}' Width='{40 + i}' BackColor='#{i:X2}0000'/>"));
            return "<TiaPortal><Project Name='Plant'>" + Plc + "<Device Name='HMI_1'><DeviceItem Name='HMI_1.IE1'/><DeviceItem Name='HMI_RT_1'><HmiSoftware Name='HMI_RT_1'>"
                + "<HmiScreen Name='Screen_100Objects' Width='1920'>"
                + "<ScriptDynamization PropertyName='BackColor' Async='false' GlobalDefinitionAreaScriptCode='' ScriptCode='return 0;'/>"
                + "<TagDynamization PropertyName='Visible' Tag='Tag_1'/>" + items + "</HmiScreen>" + screens
                + "</HmiSoftware></DeviceItem></Device></Project></TiaPortal>";
        }

        [Fact]
        public void MirrorsEveryItemOntoANewScreen()
        {
            foreach (string older in new[] { "Portal V14", "Portal V15", "Portal V16" })
            {
                Directory.CreateDirectory(Path.Combine(Folder, @"C:\Program Files\Siemens\Automation\", older));
            }
            // The spliced screen already has the mirrored name and a Stale item; the assertions
            // below require exactly two screens and no Stale item among the mirrored ones.
            XDocument result = Run(Hmi("<HmiScreen Name='Screen_100Objects_Mirrored' Width='1920'><HmiCircle Name='Stale'/></HmiScreen>"));
            FieldInfo opennessDll = ProgramType.GetField("opennessDll", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True(File.Exists((string)opennessDll.GetValue(null)));

            XElement[] screens = result.Descendants("HmiScreen").ToArray();
            Assert.Equal(new[] { "Screen_100Objects", "Screen_100Objects_Mirrored" }, screens.Select(s => (string)s.Attribute("Name")));
            string Describe(XElement item, int left) => $"{item.Name} {item.Attribute("Name")} Left={left} {item.Attribute("Top")} {item.Attribute("BackColor")}";
            // Skip(2) drops the two dynamizations; each mirrored Left must be 1920 minus the
            // original right edge (item 1: 1920 - (19 + 41) = 1860), while type, name, Top and
            // BackColor stay the same.
            Assert.Equal(screens[0].Elements().Skip(2).Select(e => Describe(e, 1920 - ((int)e.Attribute("Left") + (int)e.Attribute("Width")))),
                screens[1].Elements().Select(e => Describe(e, (int)e.Attribute("Left"))));
        }

        [Fact]
        public void RewritesOnlyScriptDynamizations()
        {
            XElement screen = Run(Hmi("")).Descendants("HmiScreen").First();

            XElement script = screen.Element("ScriptDynamization");
            Assert.Equal("true", (string)script.Attribute("Async"));
            Assert.Equal("Add(parameter1,parameter2)", (string)script.Attribute("GlobalDefinitionAreaScriptCode"));
            Assert.Contains("let tag1 = Tags('Tag_1');", (string)script.Attribute("ScriptCode"));
            // The serialized element shows that the tag dynamization keeps exactly its two
            // original attributes.
            Assert.Equal("<TagDynamization PropertyName=\"Visible\" Tag=\"Tag_1\" />", screen.Element("TagDynamization").ToString());
        }

        [Fact]
        public void StopsWithoutPortalProjectOrUnifiedSoftware()
        {
            // No file means no process, an empty root means no project, and a project holding only
            // the PLC has no HmiSoftware.
            Assert.StartsWith("No TIA Portal instance is running", Assert.Throws<Exception>(() => Run(null)).Message);
            Assert.StartsWith("No TIA Portal project is open", Assert.Throws<Exception>(() => Run("<TiaPortal/>")).Message);
            Assert.StartsWith("No WinCC Unified software found", Assert.Throws<Exception>(() => Run("<TiaPortal><Project Name='Plant'>" + Plc + "</Project></TiaPortal>")).Message);
        }
    }
}
