// Stand-in for the CAD host's API (namespace Inventor). It is not the host: plain classes with
// settable state, so that a caller can set a host up, holding only what the add-in calls.
// Collections are 1-based, as the host's are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Autodesk.Inventor.Cgt;

namespace Inventor
{
    public enum DocumentTypeEnum { kUnknownDocumentObject, kPartDocumentObject, kAssemblyDocumentObject, kDrawingDocumentObject }
    public enum EventTimingEnum { kBefore, kAfter }
    public enum HandlingCodeEnum { kEventNotHandled, kEventHandled }
    public enum IOMechanismEnum { kFileBrowseIOMechanism }
    public enum LicenseRoleEnum { kRestrictedProductOperateRole }
    public enum ApplicationFrameColorTypeEnum { kLightFrameColor, kDarkFrameColor }
    public enum CommandTypesEnum { kNonShapeEditCmdType, kQueryOnlyCmdType }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);
    public delegate void UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(NameValueMap Context);
    public delegate void ApplicationEventsSink_OnDocumentEventHandler(Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void ApplicationEventsSink_OnApplicationOptionChangeEventHandler(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    /// <summary>What the host calls on an add-in's class.</summary>
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
        void Deactivate();
        void ExecuteCommand(int CommandID);
        object Automation { get; }
    }

    /// <summary>Hands the host's Application to an add-in.</summary>
    public class ApplicationAddInSite
    {
        public Application Application { get; set; }
    }

    public class Application
    {
        public Application()
        {
            this.Documents = new Documents(this);
        }

        public Document ActiveDocument { get; set; }
        public Documents Documents { get; }
        public CommandManager CommandManager { get; } = new CommandManager();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public ThemeManager ThemeManager { get; } = new ThemeManager();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public ApplicationAddIns ApplicationAddIns { get; } = new ApplicationAddIns();
        public GeneralOptions GeneralOptions { get; } = new GeneralOptions();
        public View ActiveView { get; } = new View();
        public SoftwareVersion SoftwareVersion { get; } = new SoftwareVersion();
        public HelpManager HelpManager { get; } = new HelpManager();
        public ApplicationEvents ApplicationEvents { get; } = new ApplicationEvents();
        public bool SilentOperation { get; set; }
        public int MainFrameHWND { get; set; }

        /// <summary>The stand-in has no subscription: not authorised unless a test's own call sets it.</summary>
        public StatusEnum SubscriptionStatus { get; set; } = StatusEnum.kLicenseNotAuthorizedStatus;

        /// <summary>The stand-in has no licence server: every plug-in licence is refused.</summary>
        public PluginLicenseManager GetPluginLicenseManager2(string ProductId, NameValueMap Options)
        {
            return new PluginLicenseManager();
        }
    }

    public class PluginLicenseManager
    {
        public bool IsAuthorized => false;
    }

    /// <summary>Named objects of the host, each of which a caller can delete from its collection.</summary>
    public abstract class HostObject
    {
        internal Action Remove;
        public string InternalName { get; set; }

        public void Delete()
        {
            this.Remove?.Invoke();
        }
    }

    /// <summary>A 1-based collection; a name it doesn't hold throws ArgumentException.</summary>
    public class HostObjects<T> : IEnumerable where T : HostObject
    {
        private readonly List<T> _items = new List<T>();

        public int Count => _items.Count;
        public T this[int Index] => _items[Index - 1];
        public T this[string InternalName] => _items.Find(item => item.InternalName == InternalName)
            ?? throw new ArgumentException("No item named " + InternalName, nameof(InternalName));

        public T Add(T item)
        {
            _items.Add(item);
            item.Remove = () => _items.Remove(item);
            return item;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Documents
    {
        private readonly Application _application;

        internal Documents(Application application)
        {
            _application = application;
        }

        /// <summary>Opens a document, typed by its extension, and makes it the active one.</summary>
        public Document Open(string FullFileName)
        {
            var extension = Path.GetExtension(FullFileName).ToLowerInvariant();
            // Unlike the host, which loads the file and fails when it can't, this stub reads
            // nothing and doesn't check that the file exists. The extension alone sets the type,
            // and any other extension gives kUnknownDocumentObject.
            var document = extension == ".idw" || extension == ".dwg" ? new DrawingDocument() : new Document
            {
                DocumentType = extension == ".ipt" ? DocumentTypeEnum.kPartDocumentObject
                    : extension == ".iam" ? DocumentTypeEnum.kAssemblyDocumentObject : DocumentTypeEnum.kUnknownDocumentObject
            };
            document.FullFileName = FullFileName;
            _application.ApplicationEvents.RaiseActivateDocument(document, () => _application.ActiveDocument = document);
            return document;
        }
    }

    public class Document
    {
        public DocumentTypeEnum DocumentType { get; set; }
        public string FullFileName { get; set; }
    }

    public class DrawingDocument : Document
    {
        public DrawingDocument()
        {
            this.DocumentType = DocumentTypeEnum.kDrawingDocumentObject;
        }

        public HostObjects<Sheet> Sheets { get; } = new HostObjects<Sheet>();

        /// <summary>The stand-in writes the drawing's own file; what follows '?' is an option, not the path.</summary>
        public void SaveAsInventorDWG(string FileName, bool Migrate)
        {
            File.Copy(this.FullFileName, FileName.Split('?')[0], true);
        }
    }

    public class Sheet : HostObject
    {
        public bool IsModelSpaceSheet { get; set; }
        public HostObjects<AutoCADBlock> AutoCADBlocks { get; } = new HostObjects<AutoCADBlock>();
    }

    public class AutoCADBlock : HostObject
    {
    }

    public class ApplicationEvents
    {
        public event ApplicationEventsSink_OnDocumentEventHandler OnActivateDocument;
        public event ApplicationEventsSink_OnDocumentEventHandler OnDeactivateDocument;
        public event ApplicationEventsSink_OnApplicationOptionChangeEventHandler OnApplicationOptionChange;

        internal void RaiseActivateDocument(Document document, Action activate)
        {
            this.OnActivateDocument?.Invoke(document, EventTimingEnum.kBefore, new NameValueMap(), out _);
            activate();
            this.OnActivateDocument?.Invoke(document, EventTimingEnum.kAfter, new NameValueMap(), out _);
        }
    }

    public class CommandManager
    {
        public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions();

        /// <summary>The stand-in host runs no command of its own, so there is none to stop.</summary>
        public void StopActiveCommand()
        {
        }
    }

    public class ControlDefinitions : HostObjects<ControlDefinition>
    {
        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, string ClientId,
            string DescriptionText, string ToolTipText, object StandardIcon, object LargeIcon)
        {
            // The classification, description and tooltip are dropped, and a repeated internal
            // name is simply added again. The host keeps these values and rejects a definition
            // whose internal name already exists.
            return (ButtonDefinition)this.Add(new ButtonDefinition
            {
                DisplayName = DisplayName,
                InternalName = InternalName,
                ClientId = ClientId,
                StandardIcon = StandardIcon,
                LargeIcon = LargeIcon
            });
        }
    }

    public class ControlDefinition : HostObject
    {
        public string DisplayName { get; set; }
        public string ClientId { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class ButtonDefinition : ControlDefinition
    {
        public object StandardIcon { get; set; }
        public object LargeIcon { get; set; }
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;

        public void Execute()
        {
            this.OnExecute?.Invoke(new NameValueMap());
        }
    }

    public class CommandControl : HostObject
    {
        public ControlDefinition ControlDefinition { get; set; }
        public string KeyTip { get; set; }
        public CommandControls ChildControls { get; } = new CommandControls();
    }

    public class CommandControls : HostObjects<CommandControl>
    {
        public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true,
            string TargetControlInternalName = "", bool InsertBeforeTargetControl = false)
        {
            // Only the definition is used: the icon size, text and target arguments are ignored,
            // so the control always goes last. The host honours them and places the control before
            // or after the named target.
            return this.Add(new CommandControl { InternalName = ButtonDefinition.InternalName, ControlDefinition = ButtonDefinition });
        }
    }

    public class UserInterfaceManager
    {
        public HostObjects<Ribbon> Ribbons { get; } = new HostObjects<Ribbon>();
        /// <summary>The controls of the host's File menu.</summary>
        public CommandControls FileBrowserControls { get; } = new CommandControls();
        public DockableWindows DockableWindows { get; } = new DockableWindows();
        public UserInterfaceEvents UserInterfaceEvents { get; } = new UserInterfaceEvents();
    }

    public class UserInterfaceEvents
    {
        /// <summary>
        /// This stub never raises the event, whereas the host raises it when the ribbon is reset.
        /// </summary>
        public event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;
    }

    public class Ribbon : HostObject
    {
        public HostObjects<RibbonTab> RibbonTabs { get; } = new HostObjects<RibbonTab>();
    }

    public class RibbonTab : HostObject
    {
        public HostObjects<RibbonPanel> RibbonPanels { get; } = new HostObjects<RibbonPanel>();
    }

    public class RibbonPanel : HostObject
    {
        public CommandControls CommandControls { get; } = new CommandControls();
    }

    public class DockableWindows : HostObjects<DockableWindow>
    {
        public DockableWindow Add(string ClientId, string InternalName, string Title)
        {
            return this.Add(new DockableWindow { ClientId = ClientId, InternalName = InternalName, Title = Title });
        }
    }

    public class DockableWindow : HostObject
    {
        public string ClientId { get; set; }
        public string Title { get; set; }
        public bool Visible { get; set; }
        public List<IntPtr> ChildWindows { get; } = new List<IntPtr>();

        public void AddChild(IntPtr HWND)
        {
            // This only records the handle. The host makes that window a child of the dockable
            // window, so it shows inside it.
            this.ChildWindows.Add(HWND);
        }
    }

    public class ThemeManager
    {
        /// <summary>
        /// This stub gives a fixed theme, whereas the host reports the theme that is active.
        /// </summary>
        public Theme ActiveTheme { get; } = new Theme { Name = "LightTheme" };
    }

    public class Theme
    {
        public string Name { get; set; }
    }

    public class GeneralOptions
    {
        public bool Show3DIndicator { get; set; } = true;
        public ApplicationFrameColorTypeEnum FrameColor { get; set; }
    }

    public class SoftwareVersion
    {
        public string DisplayVersion { get; set; } = "2026.1";
    }

    public class HelpManager
    {
        /// <summary>The stand-in host has no help viewer.</summary>
        public void DisplayHelpContext(string HelpFileName, int ContextId)
        {
        }
    }

    public class View
    {
        /// <summary>The stand-in host renders nothing: the snapshot is a blank image of the size asked for.</summary>
        public void SaveAsBitmapWithOptions(string FullFileName, int Width, int Height, NameValueMap Options)
        {
            using (var bitmap = new Bitmap(Width, Height))
            {
                bitmap.Save(FullFileName, ImageFormat.Png);
            }
        }
    }

    public class TransientObjects
    {
        public NameValueMap CreateNameValueMap() => new NameValueMap();
        public TranslationContext CreateTranslationContext() => new TranslationContext();
        public DataMedium CreateDataMedium() => new DataMedium();
    }

    public class NameValueMap
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public int Count => _values.Count;
        /// <summary>Value[name], as the host's indexed property is written.</summary>
        public NameValueMap Value => this;
        public object this[string Name]
        {
            get { return _values[Name]; }
            set { _values[Name] = value; }
        }

        public void Add(string Name, object Value)
        {
            _values.Add(Name, Value);
        }
    }

    public class TranslationContext
    {
        public IOMechanismEnum Type { get; set; }
    }

    public class DataMedium
    {
        public string FileName { get; set; }
    }

    /// <summary>Add-ins by class id: ItemById[id].</summary>
    public class ApplicationAddIns : HostObjects<ApplicationAddIn>
    {
        public ApplicationAddIns ItemById => this;
    }

    public class ApplicationAddIn : HostObject
    {
    }

    /// <summary>The stand-in translator writes the document's own file where it is asked to.</summary>
    public class TranslatorAddIn : ApplicationAddIn
    {
        public bool get_HasSaveCopyAsOptions(Document SourceObject, TranslationContext Context, NameValueMap Options) => true;

        public void SaveCopyAs(Document SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
        {
            File.Copy(SourceObject.FullFileName, TargetData.FileName, true);
        }
    }
}
