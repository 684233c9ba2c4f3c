/*
 * Builds the dashboard's shift calendar grid in code and supplies the value converters its cells
 * bind to. When a DashboardViewModel becomes the DataContext, the view reloads active holiday
 * dates, subscribes to the view model's property changes and rebuilds every column. Each later
 * CalendarRows change repeats that reload and rebuild. Every day cell is built from element
 * factories bound to Days[index] of its row, and one shared context menu, opened by left or right
 * click, sends staff id, date and shift type id to ChangeShiftCommand. The converters turn colour
 * codes, fulfilment status, shortfall flags and lock state into frozen brushes held in static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using FineShift.UI.ViewModels;

namespace FineShift.UI.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Active holiday dates, read only while colouring day headers. LoadHolidays replaces the
        /// whole set before each column build, so it reflects the database as of the latest
        /// rebuild.
        /// </summary>
        private HashSet<DateTime> _holidayDates = new();

        public DashboardView()
        {
            InitializeComponent();
            // Columns are created in code because their number depends on the view model's
            // DayHeaders and SummaryHeaders.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old view model stops its CalendarRows changes from rebuilding
            // this view after it has been replaced.
            if (e.OldValue is DashboardViewModel oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is DashboardViewModel newVm)
            {
                // Holidays must be loaded before BuildCalendarColumns, because header colouring
                // reads _holidayDates during the build.
                LoadHolidays();
                newVm.PropertyChanged += OnViewModelPropertyChanged;
                BuildCalendarColumns(newVm);
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only a CalendarRows change triggers a rebuild. A change to DayHeaders, SelectedYear
            // or SelectedMonth alone leaves the existing columns in place.
            if (sender is DashboardViewModel vm && args.PropertyName == nameof(DashboardViewModel.CalendarRows))
            {
                LoadHolidays();
                BuildCalendarColumns(vm);
            }
        }

        private void LoadHolidays()
        {
            // Filters to active holidays, projects to their dates and materialises a set. Each
            // call queries the database through the shared App.DbContext.
            _holidayDates = App.DbContext.Holidays
                .Where(h => h.IsActive)
                .Select(h => h.Date)
                .ToHashSet();
        }

        /// <summary>
        /// Clears and recreates every column in this order: two fixed read-only text columns, one
        /// template column per DayHeaders entry, then one text column per SummaryHeaders entry. The
        /// menu handlers capture vm, so a menu from an earlier build keeps acting on the view model
        /// it was built for.
        /// </summary>
        private void BuildCalendarColumns(DashboardViewModel vm)
        {
            CalendarGrid.Columns.Clear();

            // 職員名・役割列
            CalendarGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "職員名",
                Binding = new Binding("StaffName"),
                Width = 100,
                IsReadOnly = true
            });
            CalendarGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "役割",
                Binding = new Binding("StaffRoles"),
                Width = 55,
                IsReadOnly = true
            });

            // シフト選択用コンテキストメニューを作成
            var contextMenu = new ContextMenu();
            // メニュー表示直前に、対象行が集計行の場合は閉じるよう制御
            contextMenu.Opened += (s, ev) => 
            {
                // ロック中であればメニューを表示しない
                if (vm.SelectedHistory != null && vm.SelectedHistory.IsLocked)
                {
                    // Closing the menu inside Opened blocks right-click editing while the selected
                    // history is locked. A right click does not pass through the left-click lock
                    // check further down.
                    if (s is ContextMenu cm) cm.IsOpen = false;
                    return;
                }

                // All day cells share one menu, so the clicked cell is found through
                // PlacementTarget, whose Tag is bound to that cell's DayCellItem.
                var border = (s as ContextMenu)?.PlacementTarget as Border;
                // Setting the menu's DataContext to the cell is how the MenuItem click handlers,
                // which read their own inherited DataContext, learn which cell was chosen. If Tag
                // is not a DayCellItem, the menu opens and keeps whatever DataContext it already
                // had.
                if (border?.Tag is DayCellItem cellItem)
                {
                    // Finds the owning row by scanning every row's Days for this cell instance.
                    // The cost grows with rows times days.
                    var targetRow = vm.CalendarRows.FirstOrDefault(row => row.Days.Contains(cellItem));
                    
                    // A cell that belongs to no current row, or to a summary row, gets no menu.
                    if (targetRow == null || targetRow.IsSummaryRow)
                    {
                        if (s is ContextMenu cm1) cm1.IsOpen = false;
                    }
                    else
                    {
                        (s as ContextMenu)!.DataContext = cellItem;
                    }
                }
            };
            // This entry passes shift type id 0, which is how the menu asks ChangeShiftCommand to
            // clear the cell.
            var noneItem = new MenuItem { Header = "（未定・クリア）" };
            noneItem.Click += (s, ev) =>
            {
                // The item inherits its DataContext from the menu, which the Opened handler has
                // just set to the clicked cell.
                var cellItem = (s as MenuItem)?.DataContext as DayCellItem;
                if (cellItem != null)
                {
                    // The summary-row rule is checked again at click time, independently of the
                    // Opened handler.
                    var targetRow = vm.CalendarRows.FirstOrDefault(row => row.Days.Contains(cellItem));
                    if (targetRow != null && !targetRow.IsSummaryRow)
                    {
                        // Parameter layout shared with the shift entries below: staff id, the
                        // cell's date and a shift type id, boxed in an object array. For staff 12
                        // this is {12, date, 0}.
                        var param = new object[] { targetRow.StaffId, cellItem.Date, 0 };
                        // The command is executed only if CanExecute accepts the same array. A
                        // refusal is reported both in a dialog and in StatusMessage.
                        if (vm.ChangeShiftCommand.CanExecute(param))
                        {
                            vm.ChangeShiftCommand.Execute(param);
                        }
                        else
                        {
                            ModernDialog.ShowWarning("デバッグ情報", $"❌ エラー: ChangeShiftCommand.CanExecute が false を返しました", "閉じる");
                            vm.StatusMessage = $"❌ エラー: ChangeShiftCommand.CanExecute が false を返しました";
                        }
                    }
                    else
                    {
                        ModernDialog.ShowWarning("デバッグ情報", $"❌ エラー: 対象の行が見つかりません。cellItem={cellItem.Date}", "閉じる");
                        vm.StatusMessage = $"❌ エラー: 対象の行が見つかりません";
                    }
                }
                else
                {
                    ModernDialog.ShowWarning("デバッグ情報", $"❌ エラー: セルデータが見つかりません。DataContext={(s as MenuItem)?.DataContext?.GetType()?.Name}", "閉じる");
                    vm.StatusMessage = $"❌ エラー: セルデータが見つかりません";
                }
            };
            contextMenu.Items.Add(noneItem);
            contextMenu.Items.Add(new Separator());

            // Compared as text because AllowedDepartmentIds holds comma-separated ids. For
            // department 3, "1,3" matches, while "13" does not, since whole entries are compared
            // after splitting.
            var depIdStr = vm.SelectedDepartmentId.ToString();
            // All shift types are loaded without change tracking. The department filter and the
            // ordering below then run in memory on that list.
            var allShifts = App.DbContext.ShiftTypes.AsNoTracking().ToList();
            // A null or empty AllowedDepartmentIds makes a shift available to every department.
            // The resulting items are ordered by SortOrder, with ties broken by Id.
            foreach (var st in allShifts.Where(st => 
                string.IsNullOrEmpty(st.AllowedDepartmentIds) || 
                st.AllowedDepartmentIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Contains(depIdStr))
                .OrderBy(st => st.SortOrder).ThenBy(st => st.Id)
                .ToList())
            {
                // Item colours come from the shift type's own codes, falling back to fixed
                // defaults when a code is null.
                var item = new MenuItem
                {
                    Header = st.Name,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(st.ColorCode ?? "#FFFFFFFF")),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(st.TextColorCode ?? "#FF000000")),
                    Margin = new Thickness(0, 1, 0, 1)
                };
                // Copies the id into a local captured by this iteration's handler, so each menu
                // item sends its own shift type.
                int stId = st.Id;
                item.Click += (s, ev) =>
                {
                    // Same flow as the clear entry: cell from the inherited DataContext, then row
                    // lookup, then the CanExecute check before executing.
                    var cellItem = (s as MenuItem)?.DataContext as DayCellItem;
                    if (cellItem != null)
                    {
                        var targetRow = vm.CalendarRows.FirstOrDefault(row => row.Days.Contains(cellItem));
                        if (targetRow != null && !targetRow.IsSummaryRow)
                        {
                            // Same parameter shape as the clear entry, with this item's shift type
                            // id in place of 0.
                            var param = new object[] { targetRow.StaffId, cellItem.Date, stId };
                            if (vm.ChangeShiftCommand.CanExecute(param))
                            {
                                vm.ChangeShiftCommand.Execute(param);
                            }
                            else
                            {
                                ModernDialog.ShowWarning("デバッグ情報", $"❌ エラー: ChangeShiftCommand.CanExecute が false を返しました", "閉じる");
                                vm.StatusMessage = $"❌ エラー: ChangeShiftCommand.CanExecute が false を返しました";
                            }
                        }
                        else
                        {
                            ModernDialog.ShowWarning("デバッグ情報", $"❌ エラー: 対象の行が見つかりません。cellItem={cellItem.Date}", "閉じる");
                            vm.StatusMessage = $"❌ エラー: 対象の行が見つかりません";
                        }
                    }
                    else
                    {
                        ModernDialog.ShowWarning("デバッグ情報", $"❌ エラー: セルデータが見つかりません。DataContext={(s as MenuItem)?.DataContext?.GetType()?.Name}", "閉じる");
                        vm.StatusMessage = $"❌ エラー: セルデータが見つかりません";
                    }
                };
                contextMenu.Items.Add(item);
            }

            // 日付列（コンテキストメニューはロック時非表示）
            for (int i = 0; i < vm.DayHeaders.Count; i++)
            {
                // The index is copied so that the binding paths and handlers built in this
                // iteration keep this column's position.
                int dayIndex = i;
                var header = vm.DayHeaders[i];
                // Headers are read as a day number and a weekday separated by a newline. parts[0]
                // supplies the day used to build the date for colouring.
                var parts = header.Split('\n');
                
                var headerBrush = Brushes.Black;
                if (vm.DayHeaders.Count > 0)
                {
                    try
                    {
                        // A first part that is not a valid day of the selected month throws into
                        // the empty catch and leaves the header black. For example, header "31" in
                        // a 30-day month makes the DateTime constructor throw.
                        int day = int.Parse(parts[0]);
                        var date = new DateTime(vm.SelectedYear, vm.SelectedMonth, day);
                        // Holidays and Sundays share one colour and Saturdays get another. A
                        // holiday that falls on a Saturday takes the holiday colour, because that
                        // test comes first.
                        if (_holidayDates.Any(h => h.Date == date.Date) || date.DayOfWeek == DayOfWeek.Sunday)
                        {
                            headerBrush = new SolidColorBrush(Color.FromRgb(229, 57, 53)); // Red 600
                        }
                        else if (date.DayOfWeek == DayOfWeek.Saturday)
                        {
                            headerBrush = new SolidColorBrush(Color.FromRgb(30, 136, 229)); // Blue 600
                        }
                    }
                    catch {}
                }

                var headerPanel = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center };
                // Split always returns at least one element, so a header without a newline shows
                // in full on the first line and leaves the weekday line empty.
                var dayText = new TextBlock { Text = parts.Length > 0 ? parts[0] : header, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = headerBrush };
                var wdText = new TextBlock { Text = parts.Length > 1 ? parts[1] : "", HorizontalAlignment = HorizontalAlignment.Center, FontSize = 10, Foreground = headerBrush };
                headerPanel.Children.Add(dayText);
                headerPanel.Children.Add(wdText);

                var col = new DataGridTemplateColumn
                {
                    Header = headerPanel,
                    Width = 35
                };

                // The template is assembled from factories so binding paths can embed dayIndex.
                // Each cell's DataContext is the whole row, and Days[dayIndex] selects this
                // column's day.
                var dataTemplate = new DataTemplate();

                // 外枠Border（セルのタグに DayCellItem をバインド）
                var outerBorderFactory = new FrameworkElementFactory(typeof(Border));
                outerBorderFactory.SetValue(Border.MarginProperty, new Thickness(1));
                outerBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
                // The outer border colour reflects the day's fulfilment status through
                // FulfillmentToOuterBrushConverter. A status it does not handle gives a
                // transparent border.
                outerBorderFactory.SetBinding(Border.BorderBrushProperty, new Binding($"Days[{dayIndex}].FulfillmentStatus") { Converter = new FulfillmentToOuterBrushConverter() });
                outerBorderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(2));
                // Tag carries the cell's DayCellItem, which the shared menu's Opened handler reads
                // through PlacementTarget.
                outerBorderFactory.SetBinding(FrameworkElement.TagProperty, new Binding($"Days[{dayIndex}]"));

                // コンテキストメニューを割り当て
                outerBorderFactory.SetValue(FrameworkElement.ContextMenuProperty, contextMenu);

                // 左クリック時にコンテキストメニューを開く（ロック時は開かない）
                outerBorderFactory.AddHandler(Border.MouseLeftButtonUpEvent, new System.Windows.Input.MouseButtonEventHandler((s, ev) =>
                {
                    // ロック中は左クリックで何もしない
                    if (vm.SelectedHistory != null && vm.SelectedHistory.IsLocked)
                    {
                        return;
                    }
                    
                    if (s is Border b && b.ContextMenu != null)
                    {
                        // PlacementTarget is set by hand because Opened needs it to find the cell
                        // when the menu is opened through IsOpen. Marking the event handled stops
                        // further routing of this click.
                        b.ContextMenu.PlacementTarget = b;
                        b.ContextMenu.IsOpen = true;
                        ev.Handled = true;
                    }
                }));

                // 内枠Border（背景色）
                var innerBorderFactory = new FrameworkElementFactory(typeof(Border));
                innerBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                // The background comes from the day's ColorCode. A null, empty or unparsable code
                // gets the converter's default brush.
                innerBorderFactory.SetBinding(Border.BackgroundProperty, new Binding($"Days[{dayIndex}].ColorCode") { Converter = new ColorCodeToBrushConverter() });

                // Grid（オーバーレイ含む）
                var gridFactory = new FrameworkElementFactory(typeof(Grid));
                
                // オーバーレイ用Border
                var overlayBorderFactory = new FrameworkElementFactory(typeof(Border));
                overlayBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                // The overlay tints the cell when IsDemandShortfall is true and is transparent
                // otherwise.
                overlayBorderFactory.SetBinding(Border.BackgroundProperty, new Binding($"Days[{dayIndex}].IsDemandShortfall") { Converter = new DemandShortfallToOverlayConverter() });

                // 勤務記号TextBlock
                var textFactory = new FrameworkElementFactory(typeof(TextBlock));
                textFactory.SetBinding(TextBlock.TextProperty, new Binding($"Days[{dayIndex}].Abbreviation"));
                textFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                textFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
                textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
                // FallbackValue applies only when the binding path cannot be resolved. A null or
                // bad code still goes through the converter and gets its default brush.
                textFactory.SetBinding(TextBlock.ForegroundProperty, new Binding($"Days[{dayIndex}].TextColorCode") { Converter = new ColorCodeToBrushConverter(), FallbackValue = Brushes.White });

                // 希望不足バッジTextBlock（右上）
                var hopeTextFactory = new FrameworkElementFactory(typeof(TextBlock));
                hopeTextFactory.SetBinding(TextBlock.TextProperty, new Binding($"Days[{dayIndex}].HopeText"));
                hopeTextFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
                hopeTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
                hopeTextFactory.SetValue(TextBlock.FontSizeProperty, 7.0);
                hopeTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
                hopeTextFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 2, 0));
                // The badge text colour follows the same fulfilment status as the outer border,
                // but through its own converter.
                hopeTextFactory.SetBinding(TextBlock.ForegroundProperty, new Binding($"Days[{dayIndex}].FulfillmentStatus") { Converter = new FulfillmentToBadgeForegroundConverter() });

                // Append order sets drawing order in the Grid: the overlay at the bottom, the
                // abbreviation above it and the badge on top.
                gridFactory.AppendChild(overlayBorderFactory);
                gridFactory.AppendChild(textFactory);
                gridFactory.AppendChild(hopeTextFactory);
                
                innerBorderFactory.AppendChild(gridFactory);

                outerBorderFactory.AppendChild(innerBorderFactory);
                dataTemplate.VisualTree = outerBorderFactory;

                col.CellTemplate = dataTemplate;
                CalendarGrid.Columns.Add(col);
            }

            // 合計列
            for (int i = 0; i < vm.SummaryHeaders.Count; i++)
            {
                // Binds by position: SummaryHeaders[i] titles the column and each row's
                // SummaryCounts[i].Count fills it, so the two lists must line up index by index.
                CalendarGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = vm.SummaryHeaders[i],
                    Binding = new Binding($"SummaryCounts[{i}].Count"),
                    Width = 50,
                    IsReadOnly = true,
                    ElementStyle = new Style(typeof(TextBlock))
                    {
                        Setters =
                        {
                            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                            new Setter(TextBlock.FontWeightProperty, FontWeights.Bold)
                        }
                    }
                });
            }
        }
    }

    // カラーコード→ブラシ変換コンバーター
    public class ColorCodeToBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Frozen brushes cannot be modified, so one instance can be shared by every cell that
        /// binds to this converter.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// A static cache shared by all instances of the converter. Keys ignore case, so "#aabbcc"
        /// and "#AABBCC" resolve to the same entry.
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> _brushCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly SolidColorBrush _defaultBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(96, 125, 139));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-string, null or empty values skip parsing and receive the default brush.
            if (value is string hex && !string.IsNullOrEmpty(hex))
            {
                // ブラシをキャッシュして再利用
                if (_brushCache.TryGetValue(hex, out var cached))
                    return cached;

                try
                {
                    var brush = CreateFrozenBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                    // Only codes that parse are cached. A code that fails is parsed again on every
                    // call and gets the default brush each time.
                    _brushCache[hex] = brush;
                    return brush;
                }
                catch { }
            }
            return _defaultBrush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public class FulfillmentToOuterBrushConverter : System.Windows.Data.IValueConverter
    {
        // ブラシを静的キャッシュして毎回の new を削減
        private static readonly SolidColorBrush _fulfilledBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
        private static readonly SolidColorBrush _criticalBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
        private static readonly SolidColorBrush _warnBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));

        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, non-status values and unlisted enum values all map to a transparent border.
            if (value is HopeFulfillmentStatus status)
            {
                return status switch
                {
                    HopeFulfillmentStatus.Fulfilled => _fulfilledBrush,
                    HopeFulfillmentStatus.UnfulfilledRequired => _criticalBrush,
                    HopeFulfillmentStatus.UnfulfilledOptional => _warnBrush,
                    _ => Brushes.Transparent
                };
            }
            return Brushes.Transparent;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public class FulfillmentToBadgeForegroundConverter : System.Windows.Data.IValueConverter
    {
        private static readonly SolidColorBrush _criticalFgBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 200, 200));
        private static readonly SolidColorBrush _warnFgBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 240, 150));

        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is HopeFulfillmentStatus status)
            {
                // Unlike the outer border, which uses a colour of its own here, the badge text for
                // Fulfilled is white.
                return status switch
                {
                    HopeFulfillmentStatus.Fulfilled => Brushes.White,
                    HopeFulfillmentStatus.UnfulfilledRequired => _criticalFgBrush,
                    HopeFulfillmentStatus.UnfulfilledOptional => _warnFgBrush,
                    _ => Brushes.Transparent
                };
            }
            return Brushes.Transparent;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public class DemandShortfallToOverlayConverter : System.Windows.Data.IValueConverter
    {
        // 人員不足日のセルに重ねる半透明の赤
        private static readonly Brush _shortfallBrush = (Brush)new SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 244, 67, 54)).GetAsFrozen();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true produces the overlay. False, null or any other value gives
            // transparent.
            return value is true ? _shortfallBrush : Brushes.Transparent;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }

    public class BoolToLockedBrushConverter : System.Windows.Data.IValueConverter
    {
        // ロック時（IsLocked=true）は淡赤色、解除時（IsLocked=false）は淡緑色。
        private static readonly SolidColorBrush _lockedBgBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 235, 238));
        private static readonly SolidColorBrush _unlockedBgBrush = CreateFrozenBrush(System.Windows.Media.Color.FromRgb(232, 245, 233));

        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isLocked)
            {
                // Non-bool values, including null, give transparent rather than either background.
                return !isLocked ? _unlockedBgBrush : _lockedBgBrush;
            }
            return Brushes.Transparent;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
