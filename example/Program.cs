// Plays the host's part for the add-in, with the stand-in host of stubs/: sets up an Application,
// opens the document named on the command line, loads the add-in that SharedViews.addin names,
// clicks its panel button and its Share View button, and prints the controls the host then holds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Inventor;
using Microsoft.Win32;

namespace SharedViews.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var application = new Inventor.Application();
            var ribbon = application.UserInterfaceManager.Ribbons.Add(new Ribbon { InternalName = "Part" });
            ribbon.RibbonTabs.Add(new RibbonTab { InternalName = "id_OnlineTab" }).RibbonPanels.Add(new RibbonPanel { InternalName = "id_Panel_OnlineDocument" });
            ribbon.RibbonTabs.Add(new RibbonTab { InternalName = "id_TabAdskMBD" }).RibbonPanels.Add(new RibbonPanel { InternalName = "id_PanelAdskMBDExport" });
            // CreateSubKey opens the key when it exists and creates it otherwise, so a rerun
            // overwrites this value under the current user.
            using (var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Autodesk\\Inventor\\Current Version"))
            {
                key.SetValue("RegistryVersion", "31.0");
            }
            // args[0] must be given. Open raises OnActivateDocument before and after making the
            // document active, and this happens before the add-in is loaded, so the add-in is not
            // yet listening.
            application.Documents.Open(args[0]);

            var directory = AppDomain.CurrentDomain.BaseDirectory;
            // The manifest is read from the program's own folder. ClassId holds the GUID of the
            // add-in class and Assembly the file name of its assembly beside it.
            var manifest = XDocument.Load(Path.Combine(directory, "SharedViews.addin")).Root;
            var classId = new Guid(manifest.Element("ClassId").Value);
            // First throws InvalidOperationException when no type in the assembly carries that
            // GUID.
            var addInType = Assembly.LoadFrom(Path.Combine(directory, manifest.Element("Assembly").Value)).GetTypes().First(type => type.GUID == classId);
            var addIn = (ApplicationAddInServer)Activator.CreateInstance(addInType);
            // The add-in receives this Application, with its ribbon and active document already
            // set up, and is told this is its first activation.
            addIn.Activate(new ApplicationAddInSite { Application = application }, true);

            ((ButtonDefinition)ribbon.RibbonTabs["id_OnlineTab"].RibbonPanels["id_Panel_OnlineDocument"].CommandControls[1].ControlDefinition).Execute();
            ((ButtonDefinition)application.UserInterfaceManager.FileBrowserControls[1].ChildControls[1].ControlDefinition).Execute();
            PrintControls(application.UserInterfaceManager);

            // The second print, after Deactivate, shows which controls and panels the host still
            // holds.
            addIn.Deactivate();
            Console.WriteLine("Deactivated.");
            PrintControls(application.UserInterfaceManager);
        }

        private static void PrintControls(UserInterfaceManager userInterface)
        {
            foreach (Ribbon ribbon in userInterface.Ribbons)
            {
                foreach (RibbonTab tab in ribbon.RibbonTabs)
                {
                    foreach (RibbonPanel panel in tab.RibbonPanels)
                    {
                        foreach (CommandControl control in panel.CommandControls)
                        {
                            Console.WriteLine($"{ribbon.InternalName} > {tab.InternalName} > {panel.InternalName}: {control.InternalName}, key tip {control.KeyTip}");
                        }
                    }
                }
            }
            foreach (CommandControl control in userInterface.FileBrowserControls)
            {
                Console.WriteLine($"File menu: {control.InternalName}, key tip {control.KeyTip}");
                foreach (CommandControl child in control.ChildControls)
                {
                    // Only child controls report whether their definition is enabled.
                    Console.WriteLine($"File menu > {control.InternalName}: {child.InternalName}, key tip {child.KeyTip}, enabled {child.ControlDefinition.Enabled}");
                }
            }
            foreach (DockableWindow window in userInterface.DockableWindows)
            {
                Console.WriteLine($"Panel: {window.Title}, visible {window.Visible}");
            }
        }
    }
}
