// A plain stand-in for Revit's API (Autodesk.Revit.DB): moving an element, which the live sync tests do to a model (README).
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        /// <summary>
        /// Moves an instance (a family instance or a link) by the translation; other elements
        /// carry the fixed geometry the host gave them, and stay.
        /// </summary>
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            (document.GetElement(elementToMove) as Instance)?.Move(translation);
        }
    }

    public abstract partial class Instance
    {
        internal void Move(XYZ translation)
        {
            transform = Transform.CreateTranslation(translation).Multiply(transform);
        }
    }
}
