/*
 * Subscribes to Revit application and document events and writes one trace-level log entry per
 * event, colored with ANSI escape sequences when the console supports them. StartLogging attaches
 * lambdas that combine getEventPrefix with event-specific details and pass the text to Log. All
 * coloring goes through Color and ColorReset, which check hasConsoleColors, fixed at construction.
 * Nothing is logged before StartLogging is called.
 */
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Text;
namespace ElraLor.LiveSync.Revit
{
    /// <summary>
    /// Handles the Revit event logging.
    /// </summary>
    public class EventLogger
    {
        /// <summary>
        /// Creates a new instance of the EventLogger class.
        /// </summary>
        public EventLogger(UIControlledApplication application, ILogger<EventLogger> logger)
        {
            m_application = application;
            m_logger = logger;
            // Read once here; when false, Color and ColorReset return empty strings, so messages
            // carry no escape sequences.
            hasConsoleColors = PluginBase.Logging.ConsoleWindow.HasColorsEnabled();
        }
        /// <summary>
        /// Start logging Revit events.
        /// </summary>
        public void StartLogging()
        {
            // Each call adds a fresh set of anonymous handlers that cannot be detached
            // individually, so calling this twice logs every event twice.
            m_application.ApplicationClosing += (sender, args) => Log($"{getEventPrefix(args)}");
            // The null-conditional Name leaves a side blank when there is no view on it.
            // Activating logs current -> new and Activated logs previous -> current, so both
            // entries show the switch in the same direction.
            m_application.ViewActivating += (sender, args) => Log($"{getEventPrefix(args)}: {args.CurrentActiveView?.Name} -> {args.NewActiveView?.Name}");
            m_application.ViewActivated += (sender, args) => Log($"{getEventPrefix(args)}: {args.PreviousActiveView?.Name} -> {args.CurrentActiveView?.Name}");
            m_application.ControlledApplication.ApplicationInitialized += (sender, args) => Log($"{getEventPrefix(args)}");
            m_application.ControlledApplication.DocumentCreating += (sender, args) => Log($"{getEventPrefix(args)}: {args.DocumentType} {args.Template}");
            m_application.ControlledApplication.DocumentCreated += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentOpening += (sender, args) => Log($"{getEventPrefix(args)}: {args.DocumentType} {args.PathName}");
            m_application.ControlledApplication.DocumentOpened += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentSaving += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentSaved += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentSavingAs += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title} -> {args.PathName}");
            // Shows the title, the path before the save, and the document's path after it.
            m_application.ControlledApplication.DocumentSavedAs += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title} {args.OriginalPath} -> {args.Document.PathName}");
            m_application.ControlledApplication.DocumentClosing += (sender, args) => Log($"{getEventPrefix(args)}: {args.DocumentId}, {args.Document.Title}");
            m_application.ControlledApplication.DocumentClosed += (sender, args) => Log($"{getEventPrefix(args)}: {args.DocumentId}");
            m_application.ControlledApplication.DocumentSynchronizingWithCentral += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentSynchronizedWithCentral += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentReloadingLatest += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            m_application.ControlledApplication.DocumentReloadedLatest += (sender, args) => Log($"{getEventPrefix(args)}: {args.Document.Title}");
            // Builds one multi-line entry per change: a header with the operation and the title,
            // the transaction names indented, then added (+, green), modified (*, yellow) and
            // deleted (-, red) element ids.
            m_application.ControlledApplication.DocumentChanged += (sender, args) =>
            {
                var activeDocument = args.GetDocument();
                var sb = new StringBuilder();

                sb.AppendLine($"{getEventPrefix(args)}: {args.Operation} {activeDocument.Title}");
                foreach (var name in args.GetTransactionNames())
                    sb.AppendLine($"  {name}");

                foreach (var id in args.GetAddedElementIds())
                {
                    var el = activeDocument.GetElement(id);
                    // Ids are printed in hexadecimal, so an id whose value is 255 appears as 0xFF;
                    // only the marker and the id are colored.
                    sb.AppendLine($"{Color(ConsoleColor.Green)}  + 0x{id.Value():X}{ColorReset}:{getElementInfo(el)}");
                }
                foreach (var id in args.GetModifiedElementIds())
                {
                    var el = activeDocument.GetElement(id);
                    sb.AppendLine($"{Color(ConsoleColor.Yellow)}  * 0x{id.Value():X}{ColorReset}:{getElementInfo(el)}");

                }
                foreach (var id in args.GetDeletedElementIds())
                {
                    // Deleted elements are no longer in the document, so no details are looked up
                    // and '<null>' is printed instead.
                    sb.AppendLine($"{Color(ConsoleColor.Red)}  - 0x{id.Value():X}{ColorReset}:<null>");
                }
                // Drops the final newline. The header line always adds one, so there is always a
                // newline to drop and the entry never ends in a blank line.
                sb.Length -= Environment.NewLine.Length;
                Log(sb.ToString());
            };
        }
        private void Log(string str)
        {
            m_logger.LogTrace(str);
        }
        string ColorReset => hasConsoleColors ? "\u001b[0m" : "";

        string Color(ConsoleColor color, bool changeBackgroundColor = false)
        {
            if (!hasConsoleColors) return "";
            // Lifted int? arithmetic: Green gives 92, or 102 as a background color; an unmapped
            // color stays null, and the ?? below turns it into 0, the reset code.
            int? colorCode = ColorCode(color) + (changeBackgroundColor ? 10 : 0);
            return $"\u001b[{colorCode ?? 0}m";
        }
        static int? ColorCode(ConsoleColor color)
        {
            switch (color)
            {
                // Standard ANSI foreground codes: dark colors use 30–37 and bright ones use 90–97,
                // with Gray at 37 and DarkGray at 90. All 16 named ConsoleColor values are mapped,
                // so only an out-of-range value reaches default.
                case ConsoleColor.Black:        return 30;
                case ConsoleColor.DarkRed:      return 31;
                case ConsoleColor.DarkGreen:    return 32;
                case ConsoleColor.DarkYellow:   return 33;
                case ConsoleColor.DarkBlue:     return 34;
                case ConsoleColor.DarkMagenta:  return 35;
                case ConsoleColor.DarkCyan:     return 36;
                case ConsoleColor.DarkGray:     return 90;
                case ConsoleColor.Gray:         return 37;
                case ConsoleColor.Red:          return 91;
                case ConsoleColor.Green:        return 92;
                case ConsoleColor.Yellow:       return 93;
                case ConsoleColor.Blue:         return 94;
                case ConsoleColor.Magenta:      return 95;
                case ConsoleColor.Cyan:         return 96;
                case ConsoleColor.White:        return 97;
                default: return null;
            }
        }
        /// <summary>
        /// Formats the name, runtime type, type id and category; a null Category prints -1 and
        /// 'void' instead of throwing.
        /// </summary>
        static internal string getElementInfo(Element el)
        {
            return $$"""
                '{{el.Name}}' {{el.GetType()}} / typeId({{el.GetTypeId()}}), cat({{el.Category?.Id.Value() ?? -1}} / {{el.Category?.Name ?? "void"}})
                """;
        }
        string getStatusType(RevitAPIPostEventArgs args)
        {
            // Only post-events carry a Status. Failed or cancelled ones get a red suffix, and any
            // other status adds nothing.
            switch (args.Status)
            {
                case RevitAPIEventStatus.Failed:    return $" {Color(ConsoleColor.Red)}(failed){ColorReset}";
                case RevitAPIEventStatus.Cancelled: return $" {Color(ConsoleColor.Red)}(cancelled){ColorReset}";
                default:                            return "";
                    
            }
        }
        string getEventPrefix(EventArgs args)
        {
            // The args type name minus 'EventArgs' names the event, e.g. DocumentSavedEventArgs
            // becomes 'DocumentSaved'.
            var eventShortName = args.GetType().Name.Replace("EventArgs", "");
            // Post-event names are white and may carry a status suffix; pre-events and any other
            // args are dark gray.
            return args switch
            {
                RevitAPIPostEventArgs revitPostArgs => Color(ConsoleColor.White) + eventShortName + ColorReset + getStatusType(revitPostArgs),
                _ => Color(ConsoleColor.DarkGray) + eventShortName + ColorReset
            };
        }

        private UIControlledApplication m_application;
        private ILogger<EventLogger> m_logger;
        private readonly bool hasConsoleColors;
    }
}
