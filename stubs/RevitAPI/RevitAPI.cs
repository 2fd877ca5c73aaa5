/*
 * Stand-in for the Revit API (RevitAPI.dll and RevitAPIUI.dll). Revit is a CAD host and is not
 * rebuilt here: this holds only the members SheetCleaner calls, over an in-memory document, plus
 * Document.Add and Selection.SetElementIds for building a model. TaskDialog writes to the console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(ElementId left, ElementId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ElementId left, ElementId right) => !(left == right);
    }

    /// <summary>
    /// ElementSet has no members in this stub, unlike Revit's, which is a collection of elements.
    /// </summary>
    public class ElementSet
    {
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public string Name { get; set; }
    }

    public enum ViewType
    {
        FloorPlan,
        Legend,
        DraftingView
    }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
        /// <summary>
        /// Here ViewType is a settable property that defaults to FloorPlan for every view, sheets
        /// and schedules included. In Revit it is read-only, a sheet reports DrawingSheet and a
        /// schedule reports Schedule.
        /// </summary>
        public ViewType ViewType { get; set; }
    }

    public class ViewSchedule : View
    {
    }

    public class ViewSheet : View
    {
        private readonly List<ElementId> _placedViewIds = new List<ElementId>();

        public string SheetNumber { get; set; }

        /// <summary>Places a view on this sheet, as a viewport would.</summary>
        public void Place(View view) => _placedViewIds.Add(view.Id);

        /// <summary>A deleted view leaves the sheet with its viewport.</summary>
        public virtual ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(_placedViewIds.Where(id => Document.GetElement(id) != null));
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId OwnerViewId { get; set; }
        public ElementId ScheduleId { get; set; }
        public bool IsTitleblockRevisionSchedule { get; set; }
    }

    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private long _nextId = 1;

        internal Transaction ActiveTransaction { get; set; }

        internal IEnumerable<Element> Elements => _elements.Values;

        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements.Add(element.Id, element);
            return element;
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out Element element) ? element : null;

        /// <summary>
        /// Removes the elements and their dependents (schedule instances of a deleted sheet or
        /// schedule) and returns every removed id.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (ActiveTransaction == null)
            {
                throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
            }

            ElementId missing = elementIds.FirstOrDefault(id => GetElement(id) == null);
            if (missing != null)
            {
                throw new ArgumentException($"Element {missing.Value} is not in the document.");
            }

            var deleted = new HashSet<ElementId>(elementIds);
            deleted.UnionWith(_elements.Values.OfType<ScheduleSheetInstance>()
                .Where(instance => deleted.Contains(instance.OwnerViewId) || deleted.Contains(instance.ScheduleId))
                .Select(instance => instance.Id));

            foreach (ElementId id in deleted)
            {
                ActiveTransaction.Deleted.Add(_elements[id]);
                _elements.Remove(id);
            }

            return deleted.ToList();
        }

        internal void Restore(Element element) => _elements.Add(element.Id, element);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private Type _type = typeof(Element);

        public FilteredElementCollector(Document document)
        {
            _document = document;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _type = type;
            return this;
        }

        /// <summary>
        /// This stub enumerates every element even when no filter has been applied. Revit throws
        /// when a collector with no filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _document.Elements.Where(_type.IsInstanceOfType).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed,
        RolledBack
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        /// <summary>
        /// The name is ignored in this stub. Revit shows it in the undo list.
        /// </summary>
        public Transaction(Document document, string name)
        {
            _document = document;
        }

        internal List<Element> Deleted { get; } = new List<Element>();

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized || _document.ActiveTransaction != null)
            {
                throw new InvalidOperationException("The transaction cannot be started.");
            }

            _document.ActiveTransaction = this;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// This stub always ends Committed. Revit's Commit runs failure handling first and can
        /// return RolledBack instead.
        /// </summary>
        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        /// <summary>Puts back every element deleted in this transaction.</summary>
        public TransactionStatus RollBack()
        {
            // Only deletions are undone in this stub. A Revit rollback reverts every change made
            // in the transaction.
            TransactionStatus status = End(TransactionStatus.RolledBack);
            Deleted.ForEach(_document.Restore);
            return status;
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public TransactionStatus GetStatus() => _status;

        /// <summary>Rolls back a transaction that is still started, as Revit does.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("The transaction has not been started.");
            }

            _document.ActiveTransaction = null;
            return _status = status;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        /// <summary>Null when no document is open.</summary>
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine($"[{title}]");
            Console.WriteLine(mainInstruction);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _elementIds = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_elementIds);

        public void SetElementIds(ICollection<ElementId> elementIds) => _elementIds = new List<ElementId>(elementIds);
    }
}
