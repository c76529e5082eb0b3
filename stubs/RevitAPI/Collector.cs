// Plain stand-in of the host CAD program's API, only the members the parts call:
// the filtered element collector, its iterator and the element filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;

        public ElementClassFilter(Type type)
        {
            this.type = type ?? throw new Exceptions.ArgumentNullException(nameof(type));
        }

        /// <summary>
        /// Any type is accepted here and matched with IsInstanceOfType, whereas the host throws
        /// ArgumentException for element subclasses it cannot filter on directly, such as
        /// ModelLine.
        /// </summary>
        internal override bool Passes(Element element) => type.IsInstanceOfType(element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly int categoryId;

        public ElementCategoryFilter(BuiltInCategory category)
        {
            categoryId = (int)category;
        }

        internal override bool Passes(Element element) => element.Category != null && element.Category.Id.IntegerValue == categoryId;
    }

    public class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId symbolId;

        public FamilyInstanceFilter(Document document, ElementId familySymbolId)
        {
            symbolId = familySymbolId;
        }

        internal override bool Passes(Element element) => element is FamilyInstance instance && instance.SymbolId == symbolId;
    }

    /// <summary>The document's elements (in creation order) that pass every filter applied.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<ElementFilter> filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document)
        {
            this.document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            filters.Add(filter ?? throw new Exceptions.ArgumentNullException(nameof(filter)));
            return this;
        }

        public IList<Element> ToElements() => Matches().ToList();
        public ICollection<ElementId> ToElementIds() => Matches().Select(e => e.Id).ToList();
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(Matches().ToList());
        /// <summary>As in the host, iterating stops with an exception once the document changes.</summary>
        public IEnumerator<Element> GetEnumerator()
        {
            int changes = document.Changes;
            foreach (Element element in Matches())
            {
                yield return element;
                if (document.Changes != changes)
                {
                    throw new Exceptions.InvalidOperationException("The iterator cannot proceed due to changes made to the document.");
                }
            }
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// With no filter applied this yields every live element, whereas the host's collector
        /// throws InvalidOperationException when elements are extracted or iterated before any
        /// filter is applied.
        /// </summary>
        private IEnumerable<Element> Matches() => document.LiveElements().Where(e => filters.All(f => f.Passes(e)));
    }

    /// <summary>
    /// Iterates collected elements: MoveNext steps to the next one; read before any MoveNext,
    /// Current is the first element (so both MoveNext loops and IsDone loops see each once).
    /// </summary>
    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly List<Element> elements;
        private int position = -1;

        internal FilteredElementIterator(List<Element> elements)
        {
            this.elements = elements;
        }

        public Element Current
        {
            get
            {
                position = Math.Max(position, 0);
                return position < elements.Count ? elements[position] : null;
            }
        }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            position++;
            return position < elements.Count;
        }

        public bool IsDone() => Math.Max(position, 0) >= elements.Count;
        public void Reset() => position = -1;

        public void Dispose()
        {
        }
    }
}
