/*
 * Tests DeleteSheetsCommand against the in-memory model. Its private static helpers and its nested
 * DeleteOptions type are reached by reflection, and the preview's properties are read by name, so
 * renaming any of them breaks these tests at run time, not at compile time. xUnit creates a new
 * class instance for each test, so every test builds its elements in a fresh _doc. Execute itself
 * is exercised only up to the access check, which KPToolsRuntime here always refuses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace SheetCleaner.Tests
{
    public class DeleteSheetsCommandTests
    {
        private readonly Document _doc = new Document();

        [Fact]
        public void Execute_StopsAtTheAccessCheckAndLeavesTheDocument()
        {
            ViewSheet sheet = Sheet("A-1");
            sheet.Place(_doc.Add(new View { Name = "План" }));
            var uidoc = new UIDocument(_doc);
            uidoc.Selection.SetElementIds(new[] { sheet.Id });
            var data = new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = uidoc } };
            // The refusal message embeds the pluginId argument. Contains "sheet-cleaner" therefore
            // shows that the command passes that id and copies the message out through the ref
            // parameter.
            string message = null;

            Result result = new DeleteSheetsCommand().Execute(data, ref message, new ElementSet());

            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("sheet-cleaner", message);
            // The sheet and its plan must both remain, so nothing was deleted before the check.
            Assert.Equal(2, new FilteredElementCollector(_doc).Count());
        }

        [Fact]
        public void GetSelectedSheets_KeepsSheetsOnceInNumberThenNameOrder()
        {
            ViewSheet b = Sheet("b-2", "Б");
            ViewSheet a2 = Sheet("A-1", "в");
            ViewSheet a1 = Sheet("a-1", "Г");
            View plan = _doc.Add(new View { Name = "План" });
            var uidoc = new UIDocument(_doc);
            // The selection mixes in a plain view and repeats b's id. The plan must be dropped and
            // b kept once.
            uidoc.Selection.SetElementIds(new[] { b.Id, plan.Id, a1.Id, a2.Id, b.Id });

            var sheets = (List<ViewSheet>)Call("GetSelectedSheets", uidoc);

            // Expected order A-1, a-1, b-2. This holds whether numbers compare ordinally or
            // ignoring case; in the latter case the names в before Г break the tie.
            Assert.Equal(new[] { a2, a1, b }, sheets);
        }

        [Fact]
        public void BuildDeletePreview_FindsPlacedItemsOnceWithKindAndOutsidePlacements()
        {
            ViewSheet first = Sheet("A-1");
            ViewSheet second = Sheet("A-2");
            ViewSheet other = Sheet("A-3");
            View plan = _doc.Add(new View { Name = "План", ViewType = ViewType.FloorPlan });
            View legend = _doc.Add(new View { Name = "Легенда", ViewType = ViewType.Legend });
            View drafting = _doc.Add(new View { Name = "Узел", ViewType = ViewType.DraftingView });
            View template = _doc.Add(new View { Name = "Шаблон", IsTemplate = true });
            ViewSchedule schedule = _doc.Add(new ViewSchedule { Name = "Двери" });
            ViewSchedule revisions = _doc.Add(new ViewSchedule { Name = "Изменения" });
            first.Place(plan);
            first.Place(legend);
            first.Place(template);
            // A sheet placed on a sheet. No expected item has A-3's name "Лист", so placed sheets
            // are not listed.
            first.Place(other);
            second.Place(plan);
            second.Place(drafting);
            other.Place(legend);
            _doc.Add(new ScheduleSheetInstance { OwnerViewId = second.Id, ScheduleId = schedule.Id });
            _doc.Add(new ScheduleSheetInstance { OwnerViewId = first.Id, ScheduleId = revisions.Id, IsTitleblockRevisionSchedule = true });

            object preview = Preview(first, second);

            // The plan sits on both selected sheets but appears once. The template and the
            // titleblock revision schedule are left out. OtherSheetCount counts only unselected
            // sheets: the legend is also on A-3, giving 1, while the plan's second sheet is
            // selected, giving 0.
            Assert.Equal(
                new[] { "Двери:Schedule:0", "Легенда:Legend:1", "План:View:0", "Узел:DraftingView:0" },
                Items(preview).Select(item => $"{Get(item, "Name")}:{Get(item, "Kind")}:{Get(item, "OtherSheetCount")}").OrderBy(text => text));
            // Only the legend is placed outside the selection, so exactly one item counts.
            Assert.Equal(1, Get(preview, "ItemsWithExternalPlacements"));
            // Per-sheet rows keep items shared between sheets. A-1 lists plan and legend (2); A-2
            // lists plan, drafting view and door schedule (3).
            Assert.Equal(new[] { 2, 3 }, ((IEnumerable)Get(preview, "Sheets")).Cast<object>().Select(row => ((ICollection)Get(row, "Items")).Count));
        }

        [Fact]
        public void DeleteOptions_DecideIdsCountAndCountText()
        {
            ViewSheet first = Sheet("A-1");
            ViewSheet second = Sheet("A-2");
            View plan = _doc.Add(new View { Name = "План" });
            View legend = _doc.Add(new View { Name = "Легенда", ViewType = ViewType.Legend });
            View drafting = _doc.Add(new View { Name = "Узел", ViewType = ViewType.DraftingView });
            first.Place(plan);
            first.Place(legend);
            second.Place(plan);
            second.Place(drafting);
            object preview = Preview(first, second);
            object noLegends = Options(true, true, false, true);
            object nothing = Options(false, false, false, false);

            // With legends off, the delete list holds both sheets plus the plan and the drafting
            // view, and the legend stays. Values are sorted because this order is not asserted.
            Assert.Equal(
                new[] { first.Id, second.Id, plan.Id, drafting.Id }.Select(id => id.Value).OrderBy(value => value),
                ((List<ElementId>)Call("BuildDeleteIds", preview, noLegends)).Select(id => id.Value).OrderBy(value => value));
            Assert.Equal(2, Call("CountSelectedItems", preview, noLegends));
            // Only kinds that have items appear: schedules are enabled but none exist, so the text
            // names one plan and one drafting view.
            Assert.Equal("1 видов, 1 чертежных видов", Call("FormatItemCounts", Items(preview), noLegends));
            // With every kind off only the sheets are deleted, in selection order, and the count
            // text falls back to a zero total.
            Assert.Equal(new[] { first.Id, second.Id }, (List<ElementId>)Call("BuildDeleteIds", preview, nothing));
            Assert.Equal(0, Call("CountSelectedItems", preview, nothing));
            Assert.Equal("0 элементов", Call("FormatItemCounts", Items(preview), nothing));
        }

        [Fact]
        public void BuildDeletePreview_SheetWhosePlacedViewsThrowDoesNotSpoilTheOthers()
        {
            ViewSheet broken = _doc.Add(new BrokenSheet { SheetNumber = "A-1" });
            ViewSheet sheet = Sheet("A-2");
            sheet.Place(_doc.Add(new View { Name = "План" }));

            // BrokenSheet throws while its views are read. The preview must still keep a row for
            // each sheet and collect the other sheet's plan.
            object preview = Preview(broken, sheet);

            Assert.Equal(2, ((ICollection)Get(preview, "Sheets")).Count);
            Assert.Equal("План", Get(Items(preview).Single(), "Name"));
        }

        [Fact]
        public void BuildDeletePreview_SkipsScheduleInstancesNotOwnedBySheets()
        {
            ViewSheet sheet = Sheet("A-1");
            View plan = _doc.Add(new View { Name = "План" });
            ViewSchedule schedule = _doc.Add(new ViewSchedule { Name = "Двери" });
            _doc.Add(new ScheduleSheetInstance { OwnerViewId = plan.Id, ScheduleId = schedule.Id });
            _doc.Add(new ScheduleSheetInstance { OwnerViewId = ElementId.InvalidElementId, ScheduleId = schedule.Id });

            // One instance is owned by a plain view and one by InvalidElementId. Neither owner is
            // the selected sheet, so no schedule item appears.
            Assert.Empty(Items(Preview(sheet)));
        }

        private ViewSheet Sheet(string number, string name = "Лист")
        {
            return _doc.Add(new ViewSheet { SheetNumber = number, Name = name });
        }

        private object Preview(params ViewSheet[] sheets)
        {
            return Call("BuildDeletePreview", _doc, sheets.ToList());
        }

        private static IEnumerable<object> Items(object preview)
        {
            return ((IEnumerable)Get(preview, "UniqueItems")).Cast<object>();
        }

        private static object Options(bool views, bool schedules, bool legends, bool draftingViews)
        {
            // DeleteOptions is a private nested type. It is found by name and built through a
            // constructor that takes the four flags in this order.
            Type type = typeof(DeleteSheetsCommand).GetNestedType("DeleteOptions", BindingFlags.NonPublic);
            return Activator.CreateInstance(type, views, schedules, legends, draftingViews);
        }

        private static object Call(string method, params object[] args)
        {
            // GetMethod looks up by name only: an overload would make it throw
            // AmbiguousMatchException, and a rename gives null. Exceptions from the method arrive
            // wrapped in TargetInvocationException.
            return typeof(DeleteSheetsCommand)
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, args);
        }

        private static object Get(object target, string property)
        {
            // A missing property makes GetProperty return null, which then fails with
            // NullReferenceException.
            return target.GetType().GetProperty(property).GetValue(target);
        }

        /// <summary>
        /// Overrides the virtual GetAllPlacedViews so that reading the sheet's placed views throws.
        /// </summary>
        private sealed class BrokenSheet : ViewSheet
        {
            public override ISet<ElementId> GetAllPlacedViews()
            {
                throw new InvalidOperationException("Лист повреждён.");
            }
        }
    }
}
