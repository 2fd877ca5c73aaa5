/*
 * Deletes the sheets currently selected in Revit, together with the non-template views and
 * schedules placed on them. Execute checks access and gathers the selected sheets. It then builds
 * one DeletePreview by scanning every sheet's placed views and every schedule instance in the
 * document, and shows a WPF dialog whose checkboxes choose which item kinds to include. Placements
 * are tracked per item across all sheets, so each item knows how many unselected sheets also show
 * it; that count drives the warning. The confirmed options turn the preview into one de-duplicated
 * id list, which is deleted in a single transaction that is rolled back on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using KPTools.Abstractions;
using KPTools.RevitCommon;
using TextBox = System.Windows.Controls.TextBox;

namespace SheetCleaner
{
    /// <summary>
    /// Manual mode is needed because Execute opens, commits or rolls back its own Transaction
    /// around doc.Delete.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DeleteSheetsCommand : IExternalCommand
    {
        /// <summary>
        /// Caps the sheet lines written into the dialog's text box. For example, with 50 selected
        /// sheets, 45 lines are listed and one closing line reports the remaining 5.
        /// </summary>
        private const int MaxPreviewSheetLines = 45;

        /// <summary>
        /// Returns Cancelled when access is denied, when there is no active document, when no sheet
        /// is selected, or when the dialog is dismissed; returns Failed only when the deletion
        /// itself throws.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string title = PluginVersionInfo.FormatWindowTitle("Удалить листы с видами", typeof(DeleteSheetsCommand).Assembly);
            string accessMessage;
            // The access check runs before the document is touched. On failure its message is both
            // shown and written to the ref message that Revit receives.
            if (!KPToolsRuntime.TryRequirePluginAccess(typeof(DeleteSheetsCommand).Assembly, "sheet-cleaner", out _, out accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show(title, accessMessage);
                return Result.Cancelled;
            }

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                message = "Активный документ Revit не найден.";
                TaskDialog.Show(title, message);
                return Result.Cancelled;
            }

            // Only ViewSheet elements in the selection count; any other selected elements are
            // ignored without notice.
            List<ViewSheet> selectedSheets = GetSelectedSheets(uidoc);
            if (selectedSheets.Count == 0)
            {
                TaskDialog.Show(title, "Перед запуском выберите один или несколько листов в диспетчере проекта.");
                return Result.Cancelled;
            }

            // The document is scanned once, here. The dialog only re-filters this preview by kind
            // and never queries the model again.
            DeletePreview preview = BuildDeletePreview(doc, selectedSheets);
            DeleteOptions options = ShowConfirmationWindow(title, preview);
            if (options == null)
            {
                return Result.Cancelled;
            }

            // The id list and the reported count both come from the same preview and options, so
            // the final report matches what the dialog showed.
            List<ElementId> idsToDelete = BuildDeleteIds(preview, options);
            int selectedItemCount = CountSelectedItems(preview, options);
            Transaction transaction = new Transaction(doc, "KPTools: удалить листы с видами");

            try
            {
                transaction.Start();
                // The returned collection also includes elements Revit removed as dependents, so
                // its count is usually larger than the number of sheets plus selected items; the
                // report shows it as a separate total.
                ICollection<ElementId> deletedIds = doc.Delete(idsToDelete);
                transaction.Commit();

                TaskDialog.Show(
                    title,
                    "Удаление завершено.\n\n" +
                    $"Листов удалено: {preview.Sheets.Count}\n" +
                    $"Выбранных размещённых элементов удалено: {selectedItemCount}\n" +
                    $"Всего элементов удалено с зависимостями: {deletedIds.Count}");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the transaction is still in the Started state;
                // an exception raised after it has left that state leaves the transaction
                // untouched.
                if (transaction.HasStarted() && transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }

                // Revit gets the full exception text, including the stack trace, while the user
                // dialog shows only the exception message.
                message = ex.ToString();
                TaskDialog.Show(title, "Не удалось удалить выбранные листы и виды.\n\n" + ex.Message);
                return Result.Failed;
            }
            finally
            {
                transaction.Dispose();
            }
        }

        /// <summary>
        /// Sheets are keyed by numeric id, so one sheet is never listed twice. They are sorted by
        /// number and then name, ignoring case under the current culture, and this order becomes
        /// the order of the dialog rows.
        /// </summary>
        private static List<ViewSheet> GetSelectedSheets(UIDocument uidoc)
        {
            Document doc = uidoc.Document;
            var result = new Dictionary<long, ViewSheet>();

            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                if (doc.GetElement(id) is ViewSheet sheet)
                {
                    result[IdKey(sheet.Id)] = sheet;
                }
            }

            return result.Values
                .OrderBy(sheet => sheet.SheetNumber, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(sheet => sheet.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Records placements on every sheet in the document, not only the selected ones, so each
        /// item can later tell whether it also sits on unselected sheets. Viewports come from each
        /// sheet's placed views; schedules come from a second pass over ScheduleSheetInstance
        /// elements, whose owner view is the sheet.
        /// </summary>
        private static DeletePreview BuildDeletePreview(Document doc, IReadOnlyList<ViewSheet> selectedSheets)
        {
            var selectedSheetKeys = new HashSet<long>(selectedSheets.Select(sheet => IdKey(sheet.Id)));
            // This set is filled during the first pass and read during the second to accept
            // schedule instances owned by a sheet, so the view pass must run before the schedule
            // pass.
            var existingSheetKeys = new HashSet<long>();
            var placementsByItem = new Dictionary<long, PlacementInfo>();
            // One empty map per selected sheet, keyed by item id, so an item placed twice on the
            // same sheet appears only once in that sheet's row.
            var selectedItemIdsBySheet = selectedSheets.ToDictionary(
                sheet => IdKey(sheet.Id),
                _ => new Dictionary<long, ElementId>());

            FilteredElementCollector sheetCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet));

            // The collector is materialized into a list before the loop iterates over it.
            foreach (ViewSheet sheet in sheetCollector.Cast<ViewSheet>().ToList())
            {
                long sheetKey = IdKey(sheet.Id);
                existingSheetKeys.Add(sheetKey);

                foreach (ElementId placedViewId in GetPlacedViewIds(sheet))
                {
                    AddPlacement(
                        doc,
                        placementsByItem,
                        selectedItemIdsBySheet,
                        selectedSheetKeys,
                        sheet.Id,
                        placedViewId);
                }
            }

            FilteredElementCollector scheduleCollector = new FilteredElementCollector(doc)
                .OfClass(typeof(ScheduleSheetInstance));

            foreach (ScheduleSheetInstance scheduleInstance in scheduleCollector.Cast<ScheduleSheetInstance>())
            {
                // Revision schedules belonging to title blocks are skipped, so they are neither
                // counted nor deleted.
                if (IsTitleblockRevisionSchedule(scheduleInstance))
                {
                    continue;
                }

                ElementId ownerViewId = scheduleInstance.OwnerViewId;
                // Skips instances whose owner is missing or is not one of the sheets collected
                // above.
                if (IsInvalidElementId(ownerViewId) || !existingSheetKeys.Contains(IdKey(ownerViewId)))
                {
                    continue;
                }

                AddPlacement(
                    doc,
                    placementsByItem,
                    selectedItemIdsBySheet,
                    selectedSheetKeys,
                    ownerViewId,
                    scheduleInstance.ScheduleId);
            }

            var sheetRows = new List<SheetPreviewRow>();
            var itemsById = new Dictionary<long, DeleteItemInfo>();

            foreach (ViewSheet sheet in selectedSheets)
            {
                long sheetKey = IdKey(sheet.Id);
                // Ids that no longer resolve to a candidate view become null and are dropped. The
                // remaining items are ordered by the enum order (View, Schedule, Legend,
                // DraftingView) and then by name.
                List<DeleteItemInfo> rowItems = selectedItemIdsBySheet[sheetKey]
                    .Values
                    .Select(id => CreateDeleteItemInfo(doc, id, placementsByItem, selectedSheetKeys))
                    .Where(info => info != null)
                    .OrderBy(info => info.Kind)
                    .ThenBy(info => info.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                foreach (DeleteItemInfo item in rowItems)
                {
                    // Merging by id means an item placed on two selected sheets appears in both
                    // rows but only once in UniqueItems, which is what gets deleted and counted.
                    itemsById[item.IdKey] = item;
                }

                sheetRows.Add(new SheetPreviewRow(sheet.Id, FormatSheetTitle(sheet), rowItems));
            }

            // This count ignores the kind checkboxes; the dialog computes its own warning count
            // filtered by the current options.
            int itemsWithExternalPlacements = itemsById.Values.Count(item => item.OtherSheetCount > 0);
            return new DeletePreview(
                sheetRows,
                itemsById.Values.ToList(),
                selectedSheets.Select(sheet => sheet.Id).ToList(),
                itemsWithExternalPlacements);
        }

        /// <summary>
        /// Records that an item is placed on a sheet. If that sheet is selected, it also adds the
        /// item to the sheet's row. Invalid ids, non-view elements, view templates and sheets are
        /// ignored here.
        /// </summary>
        private static void AddPlacement(
            Document doc,
            IDictionary<long, PlacementInfo> placementsByItem,
            IDictionary<long, Dictionary<long, ElementId>> selectedItemIdsBySheet,
            ISet<long> selectedSheetKeys,
            ElementId sheetId,
            ElementId itemId)
        {
            if (IsInvalidElementId(sheetId) || IsInvalidElementId(itemId))
            {
                return;
            }

            if (doc.GetElement(itemId) is not View item || !IsDeleteCandidate(item))
            {
                return;
            }

            long itemKey = IdKey(itemId);
            long sheetKey = IdKey(sheetId);

            // The placement entry is created on the first sighting of an item. SheetKeys is a set,
            // so repeated placements on one sheet count once.
            if (!placementsByItem.TryGetValue(itemKey, out PlacementInfo placement))
            {
                placement = new PlacementInfo(itemId);
                placementsByItem[itemKey] = placement;
            }

            placement.SheetKeys.Add(sheetKey);

            // selectedItemIdsBySheet holds exactly the selected sheet keys, so the TryGetValue
            // succeeds whenever the Contains test does.
            if (selectedSheetKeys.Contains(sheetKey) && selectedItemIdsBySheet.TryGetValue(sheetKey, out Dictionary<long, ElementId> selectedItems))
            {
                selectedItems[itemKey] = itemId;
            }
        }

        /// <summary>
        /// Rechecks that the id is still a candidate view and builds its row data. The other-sheet
        /// count is the number of placement sheets outside the selection. For example, a legend on
        /// sheets A, B and C with A and B selected gets 1.
        /// </summary>
        private static DeleteItemInfo CreateDeleteItemInfo(
            Document doc,
            ElementId id,
            IReadOnlyDictionary<long, PlacementInfo> placementsByItem,
            ISet<long> selectedSheetKeys)
        {
            if (doc.GetElement(id) is not View view || !IsDeleteCandidate(view))
            {
                return null;
            }

            long idKey = IdKey(id);
            placementsByItem.TryGetValue(idKey, out PlacementInfo placement);
            // An item with no recorded placement gets 0, so no warning is raised for it.
            int otherSheetCount = placement?.SheetKeys.Count(sheetKey => !selectedSheetKeys.Contains(sheetKey)) ?? 0;

            return new DeleteItemInfo(id, idKey, GetDeleteItemKind(view), GetSafeViewName(view), otherSheetCount);
        }

        /// <summary>
        /// Returns null for Cancel or for closing the window; Options is assigned only by the OK
        /// handler, just before the dialog result is set to true.
        /// </summary>
        private static DeleteOptions ShowConfirmationWindow(string title, DeletePreview preview)
        {
            var window = new DeleteConfirmationWindow(title, preview);
            bool? dialogResult = window.ShowDialog();

            return dialogResult == true
                ? window.Options
                : null;
        }

        /// <summary>
        /// Selected sheets are always included, whatever the checkboxes say; items are added only
        /// for included kinds. Keying by id removes duplicates, so with every box unchecked only
        /// the sheets are deleted.
        /// </summary>
        private static List<ElementId> BuildDeleteIds(DeletePreview preview, DeleteOptions options)
        {
            var ids = new Dictionary<long, ElementId>();

            foreach (ElementId id in preview.SheetIds)
            {
                ids[IdKey(id)] = id;
            }

            foreach (DeleteItemInfo item in preview.UniqueItems.Where(item => options.Includes(item.Kind)))
            {
                ids[item.IdKey] = item.Id;
            }

            return ids.Values.ToList();
        }

        private static int CountSelectedItems(DeletePreview preview, DeleteOptions options)
        {
            return preview.UniqueItems.Count(item => options.Includes(item.Kind));
        }

        /// <summary>
        /// A null result or any exception from GetAllPlacedViews is treated as a sheet with no
        /// placed views, so one problem sheet does not abort the whole preview.
        /// </summary>
        private static IEnumerable<ElementId> GetPlacedViewIds(ViewSheet sheet)
        {
            try
            {
                return sheet.GetAllPlacedViews() ?? Enumerable.Empty<ElementId>();
            }
            catch
            {
                return Enumerable.Empty<ElementId>();
            }
        }

        /// <summary>
        /// Templates are excluded, and so are sheets placed as views; sheets are deleted only
        /// through the preview's SheetIds.
        /// </summary>
        private static bool IsDeleteCandidate(View view)
        {
            return view != null
                && !view.IsTemplate
                && view is not ViewSheet;
        }

        /// <summary>
        /// The property is looked up by reflection at runtime. If it is absent, is not a bool, or
        /// throws when read, the instance is treated as an ordinary schedule and kept.
        /// </summary>
        private static bool IsTitleblockRevisionSchedule(ScheduleSheetInstance scheduleInstance)
        {
            try
            {
                PropertyInfo property = typeof(ScheduleSheetInstance).GetProperty(
                    "IsTitleblockRevisionSchedule",
                    BindingFlags.Instance | BindingFlags.Public);

                if (property != null && property.PropertyType == typeof(bool))
                {
                    return (bool)property.GetValue(scheduleInstance, null);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A null id and the invalid id are handled alike, as "no element".
        /// </summary>
        private static bool IsInvalidElementId(ElementId id)
        {
            return id == null || id == ElementId.InvalidElementId;
        }

        /// <summary>
        /// Every dictionary and set in this class keys on this long value rather than on ElementId
        /// objects.
        /// </summary>
        private static long IdKey(ElementId id)
        {
            return id.ValueToLong();
        }

        /// <summary>
        /// Blank numbers or names are replaced with placeholders, so every row still has a readable
        /// title.
        /// </summary>
        private static string FormatSheetTitle(ViewSheet sheet)
        {
            string number = string.IsNullOrWhiteSpace(sheet.SheetNumber) ? "<без номера>" : sheet.SheetNumber;
            string name = string.IsNullOrWhiteSpace(sheet.Name) ? "<без имени>" : sheet.Name;
            return $"{number} - {name}";
        }

        /// <summary>
        /// ViewSchedule is checked before ViewType. Legends and drafting views are recognized by
        /// ViewType, and every other view falls into the general View kind.
        /// </summary>
        private static DeleteItemKind GetDeleteItemKind(View view)
        {
            if (view is ViewSchedule)
            {
                return DeleteItemKind.Schedule;
            }

            switch (view.ViewType)
            {
                case ViewType.Legend:
                    return DeleteItemKind.Legend;
                case ViewType.DraftingView:
                    return DeleteItemKind.DraftingView;
                default:
                    return DeleteItemKind.View;
            }
        }

        /// <summary>
        /// Reading Name is guarded; an exception or a blank name yields the placeholder instead of
        /// failing the preview.
        /// </summary>
        private static string GetSafeViewName(View view)
        {
            try
            {
                return string.IsNullOrWhiteSpace(view.Name) ? "<без имени>" : view.Name;
            }
            catch
            {
                return "<без имени>";
            }
        }

        /// <summary>
        /// Lists only included kinds with a nonzero count, in a fixed order, and falls back to a
        /// zero text when nothing remains. For example, a row with 2 views and 1 legend, with
        /// legends unchecked, gives just the views part.
        /// </summary>
        private static string FormatItemCounts(IEnumerable<DeleteItemInfo> items, DeleteOptions options)
        {
            var parts = new List<string>();
            AddCountPart(parts, items, options, DeleteItemKind.View, "видов");
            AddCountPart(parts, items, options, DeleteItemKind.Schedule, "спецификаций");
            AddCountPart(parts, items, options, DeleteItemKind.Legend, "легенд");
            AddCountPart(parts, items, options, DeleteItemKind.DraftingView, "чертежных видов");

            return parts.Count == 0 ? "0 элементов" : string.Join(", ", parts);
        }

        private static void AddCountPart(
            ICollection<string> parts,
            IEnumerable<DeleteItemInfo> items,
            DeleteOptions options,
            DeleteItemKind kind,
            string label)
        {
            if (!options.Includes(kind))
            {
                return;
            }

            int count = items.Count(item => item.Kind == kind);
            if (count > 0)
            {
                parts.Add($"{count} {label}");
            }
        }

        /// <summary>
        /// Declaration order sets the sort order of items within each sheet row.
        /// </summary>
        private enum DeleteItemKind
        {
            View,
            Schedule,
            Legend,
            DraftingView
        }

        /// <summary>
        /// An immutable snapshot of the four checkbox states, taken when the dialog is confirmed or
        /// refreshed.
        /// </summary>
        private sealed class DeleteOptions
        {
            public DeleteOptions(bool deleteViews, bool deleteSchedules, bool deleteLegends, bool deleteDraftingViews)
            {
                DeleteViews = deleteViews;
                DeleteSchedules = deleteSchedules;
                DeleteLegends = deleteLegends;
                DeleteDraftingViews = deleteDraftingViews;
            }

            public bool DeleteViews { get; }
            public bool DeleteSchedules { get; }
            public bool DeleteLegends { get; }
            public bool DeleteDraftingViews { get; }

            /// <summary>
            /// The default branch covers View, so any kind without its own case follows the Views
            /// checkbox.
            /// </summary>
            public bool Includes(DeleteItemKind kind)
            {
                switch (kind)
                {
                    case DeleteItemKind.Schedule:
                        return DeleteSchedules;
                    case DeleteItemKind.Legend:
                        return DeleteLegends;
                    case DeleteItemKind.DraftingView:
                        return DeleteDraftingViews;
                    default:
                        return DeleteViews;
                }
            }
        }

        /// <summary>
        /// Holds the scan result: one row per selected sheet in sheet order, the de-duplicated
        /// items across all rows, and the sheet ids that are always deleted.
        /// </summary>
        private sealed class DeletePreview
        {
            public DeletePreview(
                IReadOnlyList<SheetPreviewRow> sheets,
                IReadOnlyList<DeleteItemInfo> uniqueItems,
                IReadOnlyList<ElementId> sheetIds,
                int itemsWithExternalPlacements)
            {
                Sheets = sheets;
                UniqueItems = uniqueItems;
                SheetIds = sheetIds;
                ItemsWithExternalPlacements = itemsWithExternalPlacements;
            }

            public IReadOnlyList<SheetPreviewRow> Sheets { get; }
            public IReadOnlyList<DeleteItemInfo> UniqueItems { get; }
            public IReadOnlyList<ElementId> SheetIds { get; }
            public int ItemsWithExternalPlacements { get; }
            public int UniqueItemCount => UniqueItems.Count;
        }

        private sealed class SheetPreviewRow
        {
            public SheetPreviewRow(ElementId sheetId, string sheetTitle, IReadOnlyList<DeleteItemInfo> items)
            {
                SheetId = sheetId;
                SheetTitle = sheetTitle;
                Items = items;
            }

            public ElementId SheetId { get; }
            public string SheetTitle { get; }
            public IReadOnlyList<DeleteItemInfo> Items { get; }
        }

        /// <summary>
        /// OtherSheetCount counts only sheets outside the current selection; placements on other
        /// selected sheets do not raise it.
        /// </summary>
        private sealed class DeleteItemInfo
        {
            public DeleteItemInfo(ElementId id, long idKey, DeleteItemKind kind, string name, int otherSheetCount)
            {
                Id = id;
                IdKey = idKey;
                Kind = kind;
                Name = name;
                OtherSheetCount = otherSheetCount;
            }

            public ElementId Id { get; }
            public long IdKey { get; }
            public DeleteItemKind Kind { get; }
            public string Name { get; }
            public int OtherSheetCount { get; }
        }

        /// <summary>
        /// A dialog built entirely in code. All four kind boxes start checked, so confirming
        /// without changes deletes every listed item.
        /// </summary>
        private sealed class DeleteConfirmationWindow : Window
        {
            private readonly DeletePreview _preview;
            private readonly CheckBox _viewsCheckBox;
            private readonly CheckBox _schedulesCheckBox;
            private readonly CheckBox _legendsCheckBox;
            private readonly CheckBox _draftingViewsCheckBox;
            private readonly TextBlock _summaryText;
            private readonly TextBlock _warningText;
            private readonly TextBox _sheetsTextBox;

            public DeleteConfirmationWindow(string title, DeletePreview preview)
            {
                _preview = preview;
                Title = title;
                Width = 720;
                Height = 540;
                MinWidth = 620;
                MinHeight = 460;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.CanResize;
                Background = Brushes.White;

                var root = new DockPanel
                {
                    Margin = new Thickness(16)
                };

                var buttonsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0)
                };
                DockPanel.SetDock(buttonsPanel, Dock.Bottom);

                Button okButton = new Button
                {
                    Content = "OK",
                    Width = 90,
                    Height = 28,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsDefault = true
                };
                // Options are captured at click time. Setting DialogResult closes the window; the
                // cancel button's IsCancel closes it with a false result.
                okButton.Click += (_, __) =>
                {
                    Options = CurrentOptions;
                    DialogResult = true;
                };

                Button cancelButton = new Button
                {
                    Content = "Отмена",
                    Width = 90,
                    Height = 28,
                    IsCancel = true
                };

                buttonsPanel.Children.Add(okButton);
                buttonsPanel.Children.Add(cancelButton);
                root.Children.Add(buttonsPanel);

                var content = new StackPanel
                {
                    Orientation = Orientation.Vertical
                };
                root.Children.Add(content);

                content.Children.Add(new TextBlock
                {
                    Text = "Удалить выбранные листы?",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 8)
                });

                // Empty here; its text is assigned by UpdatePreview.
                _summaryText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                content.Children.Add(_summaryText);

                var optionsPanel = new UniformGrid
                {
                    Columns = 2,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                // CreateCheckBox reads _preview, so _preview must be assigned before these calls.
                // Each label shows the total unique items of its kind, fixed at creation and
                // independent of the other boxes.
                _viewsCheckBox = CreateCheckBox("Виды", DeleteItemKind.View);
                _schedulesCheckBox = CreateCheckBox("Спецификации", DeleteItemKind.Schedule);
                _legendsCheckBox = CreateCheckBox("Легенды", DeleteItemKind.Legend);
                _draftingViewsCheckBox = CreateCheckBox("Чертёжные виды", DeleteItemKind.DraftingView);

                optionsPanel.Children.Add(_viewsCheckBox);
                optionsPanel.Children.Add(_schedulesCheckBox);
                optionsPanel.Children.Add(_legendsCheckBox);
                optionsPanel.Children.Add(_draftingViewsCheckBox);
                content.Children.Add(optionsPanel);

                _warningText = new TextBlock
                {
                    Foreground = Brushes.DarkRed,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                content.Children.Add(_warningText);

                _sheetsTextBox = new TextBox
                {
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.NoWrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    BorderThickness = new Thickness(1),
                    MinHeight = 260
                };
                content.Children.Add(_sheetsTextBox);

                Content = root;
                // IsChecked is set in each box's initializer before its handlers are attached, so
                // no refresh fires until this explicit call, when every control field is assigned.
                UpdatePreview();
            }

            public DeleteOptions Options { get; private set; }

            /// <summary>
            /// Builds a new snapshot from the boxes on every read; an indeterminate or null state
            /// counts as unchecked.
            /// </summary>
            private DeleteOptions CurrentOptions => new DeleteOptions(
                _viewsCheckBox.IsChecked == true,
                _schedulesCheckBox.IsChecked == true,
                _legendsCheckBox.IsChecked == true,
                _draftingViewsCheckBox.IsChecked == true);

            private CheckBox CreateCheckBox(string label, DeleteItemKind kind)
            {
                int count = _preview.UniqueItems.Count(item => item.Kind == kind);
                var checkBox = new CheckBox
                {
                    Content = $"{label} ({count})",
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 16, 6)
                };
                checkBox.Checked += (_, __) => UpdatePreview();
                checkBox.Unchecked += (_, __) => UpdatePreview();

                return checkBox;
            }

            /// <summary>
            /// Rebuilds the summary, the warning and the sheet list from the in-memory preview each
            /// time a box is toggled.
            /// </summary>
            private void UpdatePreview()
            {
                DeleteOptions options = CurrentOptions;
                int selectedItemCount = CountSelectedItems(_preview, options);
                // Only items of included kinds that also sit on unselected sheets are warned
                // about; unchecking a kind removes its items from the warning.
                int externalCount = _preview.UniqueItems.Count(item =>
                    options.Includes(item.Kind) && item.OtherSheetCount > 0);

                _summaryText.Text =
                    $"Листов к удалению: {_preview.Sheets.Count}\n" +
                    $"Дополнительно будет удалено из модели: {selectedItemCount} элементов.";

                // An empty string clears the warning once no included item is shared with other
                // sheets.
                _warningText.Text = externalCount > 0
                    ? $"Внимание: {externalCount} выбранных элементов также размещены на других листах. Они будут удалены из проекта полностью."
                    : string.Empty;

                _sheetsTextBox.Text = BuildSheetsText(options);
            }

            /// <summary>
            /// Writes one line per sheet, up to the cap, showing its counts under the current
            /// options, followed by an overflow line when sheets were left out.
            /// </summary>
            private string BuildSheetsText(DeleteOptions options)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("Листы:");

                foreach (SheetPreviewRow row in _preview.Sheets.Take(MaxPreviewSheetLines))
                {
                    builder.AppendLine($"- {row.SheetTitle}: {FormatItemCounts(row.Items, options)}");
                }

                if (_preview.Sheets.Count > MaxPreviewSheetLines)
                {
                    builder.AppendLine($"... и еще {_preview.Sheets.Count - MaxPreviewSheetLines} листов.");
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// The set of sheet keys on which one item is placed, gathered across every sheet in the
        /// document during the preview scan.
        /// </summary>
        private sealed class PlacementInfo
        {
            public PlacementInfo(ElementId itemId)
            {
                ItemId = itemId;
                SheetKeys = new HashSet<long>();
            }

            public ElementId ItemId { get; }
            public HashSet<long> SheetKeys { get; }
        }
    }
}
