/*
 * Builds a small in-memory Revit model, selects two of its sheets and a floor plan, runs
 * DeleteSheetsCommand through Execute with an empty ElementSet, and prints the result, the message
 * and the element count before and after. The model covers the cases the command's preview sorts
 * out: a plan, a legend and a template on the first sheet, a drafting view and a door schedule on
 * the second, and a titleblock revision schedule.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SheetCleaner.Example
{
    /// <summary>
    /// Does Revit's part: builds a document, selects two sheets and one plan, and runs the
    /// command as Revit would.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var doc = new Document();
            ViewSheet first = doc.Add(new ViewSheet { SheetNumber = "A-101", Name = "Планы" });
            ViewSheet second = doc.Add(new ViewSheet { SheetNumber = "A-102", Name = "Детали" });
            ViewSheet other = doc.Add(new ViewSheet { SheetNumber = "A-103", Name = "Прочее" });
            View plan = doc.Add(new View { Name = "План 1 этажа", ViewType = ViewType.FloorPlan });
            View legend = doc.Add(new View { Name = "Условные обозначения", ViewType = ViewType.Legend });
            View drafting = doc.Add(new View { Name = "Узел 1", ViewType = ViewType.DraftingView });
            View template = doc.Add(new View { Name = "Шаблон", IsTemplate = true });
            ViewSchedule schedule = doc.Add(new ViewSchedule { Name = "Спецификация дверей" });
            ViewSchedule revisions = doc.Add(new ViewSchedule { Name = "Изменения" });
            first.Place(plan);
            first.Place(legend);
            first.Place(template);
            second.Place(drafting);
            // Also placing the legend on A-103, which is not selected, gives it a placement
            // outside the sheets being deleted.
            other.Place(legend);
            doc.Add(new ScheduleSheetInstance { OwnerViewId = second.Id, ScheduleId = schedule.Id });
            doc.Add(new ScheduleSheetInstance { OwnerViewId = first.Id, ScheduleId = revisions.Id, IsTitleblockRevisionSchedule = true });

            var uidoc = new UIDocument(doc);
            uidoc.Selection.SetElementIds(new[] { first.Id, second.Id, plan.Id });
            var commandData = new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = uidoc } };
            // The count is taken before Execute, so the last line shows how many elements the
            // command removed, schedule instances included.
            int before = new FilteredElementCollector(doc).Count();

            string message = string.Empty;
            Result result = new DeleteSheetsCommand().Execute(commandData, ref message, new ElementSet());

            Console.WriteLine($"Result: {result}");
            Console.WriteLine($"Message: {message}");
            Console.WriteLine($"Elements: {before} before, {new FilteredElementCollector(doc).Count()} after");
        }
    }
}
