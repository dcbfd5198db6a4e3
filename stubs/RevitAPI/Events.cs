// A plain stand-in for Revit's API (Autodesk.Revit.DB.Events, Autodesk.Revit.UI.Events): event arguments, made by the host part (README).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted,
        TransactionUndone,
        TransactionRedone,
        TransactionGroupRolledBack,
        TransactionGroupCommitted,
    }

    public partial class RevitAPIEventArgs : EventArgs { }

    public partial class RevitAPIPreEventArgs : RevitAPIEventArgs { }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        readonly Document document;
        readonly ICollection<ElementId> added, deleted, modified;

        /// <summary>
        /// Host part: what a transaction changed (see Application.RaiseDocumentChanged).
        /// </summary>
        public DocumentChangedEventArgs(Document document, ICollection<ElementId> addedElementIds, ICollection<ElementId> deletedElementIds, ICollection<ElementId> modifiedElementIds, UndoOperation operation = UndoOperation.TransactionCommitted)
        {
            this.document = document;
            added = addedElementIds ?? new List<ElementId>();
            deleted = deletedElementIds ?? new List<ElementId>();
            modified = modifiedElementIds ?? new List<ElementId>();
            Operation = operation;
        }

        public UndoOperation Operation { get; }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => modified.ToList();
    }

    public partial class DocumentClosingEventArgs : RevitAPIPreEventArgs
    {
        /// <summary>
        /// RevitAPIPreEventArgs is empty in this stub, so the closing cannot be canceled; in Revit,
        /// pre-event arguments offer Cancel for events that allow it.
        /// </summary>
        internal DocumentClosingEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        /// <summary>
        /// Revit's IdlingEventArgs also has SetRaiseWithoutDelay, which asks for the next Idling
        /// event at once; this stub's version has no members.
        /// </summary>
        internal IdlingEventArgs() { }
    }

    public partial class ViewActivatedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        internal ViewActivatedEventArgs(View previousActiveView, View currentActiveView)
        {
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document => CurrentActiveView.Document;
    }
}
